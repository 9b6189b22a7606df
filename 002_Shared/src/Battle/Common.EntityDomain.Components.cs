/*
 * Implements the serializable state components of entities, units and dispatches. Each component
 * keeps its fields private and calls SetChanged only when a value actually changes, which marks it
 * for sending. A single ReadWrite method both writes and reads its fields in a fixed order,
 * telling the two apart by isReader. Some components also raise events, either when a setter
 * changes a value or when a read brings one in. The receiving side therefore sees the same
 * transitions as the side that set them.
 */
using System;
using System.Collections.Generic;
using Shared.BinarySerializer;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		partial class EntityDomain
		{
			/// <summary>
			/// Whether the entity is done with and may be removed on both sides.
			/// </summary>
			protected class EntityCoreComponent : ChangeableComponent<IEntityCoreComponent, IEntityData>, IEntityCoreComponent
			{
				private bool mIsReadyForDestroy;

				public EntityCoreComponent(IEntityData owner) : base(owner)
				{ }

				public bool IsReadyForDestroy { get { return mIsReadyForDestroy; } }

				public void MarkAsDestroyed()
				{
					// Idempotent: a second call neither flips the flag nor marks the component
					// changed again.
					if (!mIsReadyForDestroy)
					{
						mIsReadyForDestroy = true;
						SetChanged();
					}
				}

				protected override void ReadWrite(IBinarySerializer serializer)
				{
					serializer.Add(ref mIsReadyForDestroy);
				}
			}

			/// <summary>
			/// The description a unit is drawn from, and its body and sight sizes.
			/// </summary>
			protected class UnitModelComponent : ChangeableComponent<IUnitModelComponent, IUnitData>, IUnitModelComponent
			{
				private short mDescriptionId;
				private float mSize;
				private float mVisibilityRadius;

				public UnitModelComponent(IUnitData owner) : base(owner)
				{ }

				/// <summary>
				/// Raised with the new size when it changes.
				/// </summary>
				public event Action<float> SizeChanged;

				public short DescriptionId
				{
					get { return mDescriptionId; }
					set { if (mDescriptionId != value) { mDescriptionId = value; SetChanged(); } }
				}

				public float Size
				{
					get { return mSize; }
					set
					{
						if (mSize != value)
						{
							mSize = value;
							SetChanged();
							// The event fires only after the field and the change mark are
							// updated, so handlers read the new size.
							if (SizeChanged != null) SizeChanged(value);
						}
					}
				}

				public float VisibilityRadius
				{
					get { return mVisibilityRadius; }
					set { if (mVisibilityRadius != value) { mVisibilityRadius = value; SetChanged(); } }
				}

				protected override void ReadWrite(IBinarySerializer serializer)
				{
					serializer.Add(ref mDescriptionId);
					// On a read the size goes through the property, so a differing received value
					// fires SizeChanged; on a write the local only carries mSize out.
					float size = mSize;
					serializer.Add(ref size);
					if (serializer.isReader()) Size = size;
					serializer.Add(ref mVisibilityRadius);
				}
			}

			/// <summary>
			/// Health and shield of a unit; dying and reviving is told to OnDieRevive (true when
			/// the unit comes back to life).
			/// </summary>
			protected class UnitHealthComponent : ChangeableComponent<IUnitHealthComponent, IUnitData>, IUnitHealthComponent
			{
				private int mHealth;
				private int mMaxHealth;
				private int mShield;
				/// <summary>
				/// Starts alive although health is 0, so a fresh unit does not report a death; the
				/// first real health change settles the flag.
				/// </summary>
				private bool mIsAlive = true;

				public UnitHealthComponent(IUnitData owner) : base(owner)
				{ }

				public event Action<bool> OnDieRevive;

				public bool IsAlive { get { return mIsAlive; } }

				/// <summary>
				/// Kept within 0..MaxHealth; reaching 0 kills the unit, rising above 0 from dead
				/// revives it. A unit being set up (health still 0) is neither.
				/// </summary>
				public int Health
				{
					get { return mHealth; }
					set
					{
						// Clamped to 0..MaxHealth. With MaxHealth 100, a value of 150 gives 100
						// and -20 gives 0. With MaxHealth still 0, any value gives 0, so the
						// maximum must be set before the health.
						int health = Math.Max(0, Math.Min(value, mMaxHealth));
						if (health != mHealth)
						{
							mHealth = health;
							SetChanged();
							UpdateAlive();
						}
					}
				}

				public int MaxHealth
				{
					get { return mMaxHealth; }
					set
					{
						if (mMaxHealth != value)
						{
							mMaxHealth = value;
							// Lowering the maximum clips health directly. For example, health 100
							// with the new maximum 80 gives 80. This path does not run
							// UpdateAlive.
							if (mHealth > mMaxHealth) mHealth = mMaxHealth;
							SetChanged();
						}
					}
				}

				public int Shield
				{
					get { return mShield; }
					set { if (mShield != value) { mShield = value; SetChanged(); } }
				}

				private void UpdateAlive()
				{
					// Alive means health above 0. OnDieRevive fires only on a change: false when
					// health drops to 0, true when it rises from 0.
					bool isAlive = mHealth > 0;
					if (isAlive != mIsAlive)
					{
						mIsAlive = isAlive;
						if (OnDieRevive != null) OnDieRevive(isAlive);
					}
				}

				protected override void ReadWrite(IBinarySerializer serializer)
				{
					// The maximum is sent before the health. On a read, health is stored directly
					// without the clamp, and UpdateAlive then raises die or revive on the
					// receiving side as well.
					serializer.Add(ref mMaxHealth);
					serializer.Add(ref mShield);
					int health = mHealth;
					serializer.Add(ref health);
					if (serializer.isReader())
					{
						mHealth = health;
						UpdateAlive();
					}
				}
			}

			/// <summary>
			/// The target picked for auto-attack.
			/// </summary>
			protected class AutoattackAimComponent : ChangeableComponent<IAutoattackAimComponent, IUnitData>, IAutoattackAimComponent
			{
				/// <summary>
				/// Invalid means no auto-attack target has been picked.
				/// </summary>
				private ID<IEntity> mAutoTarget = ID<IEntity>.Invalid;

				public AutoattackAimComponent(IUnitData owner) : base(owner)
				{ }

				public ID<IEntity> AutoTarget
				{
					get { return mAutoTarget; }
					set { if (mAutoTarget != value) { mAutoTarget = value; SetChanged(); } }
				}

				protected override void ReadWrite(IBinarySerializer serializer)
				{
					serializer.Add(ref mAutoTarget);
				}
			}

			/// <summary>
			/// Which side drives the unit: the trusted logic (a strategy) or a client.
			/// </summary>
			protected class UnitControlComponent : ChangeableComponent<IUnitControlComponent, IUnitData>, IUnitControlComponent
			{
				private WorldType mControlledBy = WorldType.Untrusted;

				public UnitControlComponent(IUnitData owner) : base(owner)
				{ }

				public WorldType ControlledBy
				{
					get { return mControlledBy; }
					set { if (mControlledBy != value) { mControlledBy = value; SetChanged(); } }
				}

				protected override void ReadWrite(IBinarySerializer serializer)
				{
					// The enum travels as one byte; on a write the cast back leaves the field
					// unchanged.
					byte controlledBy = (byte)mControlledBy;
					serializer.Add(ref controlledBy);
					mControlledBy = (WorldType)controlledBy;
				}
			}

			/// <summary>
			/// The animation a unit plays. A strong animation (a cast, an attack, a stun) holds
			/// until it is relaxed; the Try methods then leave it alone.
			/// </summary>
			protected class UnitAnimationStateComponent : ChangeableComponent<IUnitAnimationStateComponent, IUnitData>, IUnitAnimationStateComponent
			{
				private readonly UnitSpeedComponent mSpeedComponent;
				/// <summary>
				/// A new unit starts idle at normal speed and not in a strong animation.
				/// </summary>
				private byte mAnimation = AnimationHelper.ID_IDLE;
				private float mSpeed = 1.0f;
				private Time mStrongAnimationStartTime;
				private bool mIsStrong;

				public UnitAnimationStateComponent(IUnitData owner, UnitSpeedComponent speedComponent) : base(owner)
				{
					mSpeedComponent = speedComponent;
				}

				public byte Animation { get { return mAnimation; } }
				public string AnimationName { get { return AnimationHelper.GetAnimation(mAnimation); } }
				public float Speed { get { return mSpeed; } }
				public Time StrongAnimationStartTime { get { return mStrongAnimationStartTime; } }

				public UnitAnimState CurState_OBSOLETE
				{
					get
					{
						// Both death ids map to Dead, and any id not listed counts as a custom
						// animation.
						switch (mAnimation)
						{
							case AnimationHelper.ID_IDLE: return UnitAnimState.Idle;
							case AnimationHelper.ID_RUN: return UnitAnimState.Runing;
							case AnimationHelper.ID_DEATH:
							case AnimationHelper.ID_DEATH2: return UnitAnimState.Dead;
							case AnimationHelper.ID_REVIVE: return UnitAnimState.Revive;
							default: return UnitAnimState.InCustomAnimation;
						}
					}
				}

				public void Idle()
				{
					Set(AnimationHelper.ID_IDLE, 1.0f);
				}

				public void Run(float speed)
				{
					Set(AnimationHelper.ID_RUN, speed);
				}

				/// <summary>
				/// Both Try methods are ignored while a strong animation holds; Idle and Run always
				/// apply.
				/// </summary>
				public void TrySetIdle()
				{
					if (!mIsStrong) Idle();
				}

				public void TrySetRun(float speed)
				{
					if (!mIsStrong) Run(speed);
				}

				/// <summary>
				/// Animation 0 ends the strong animation and goes back to idle.
				/// </summary>
				public void SetStrongAnimation(byte animId, float speed, Time startTime)
				{
					if (animId == AnimationHelper.ID_NONE)
					{
						RelaxAnimation();
						return;
					}
					mIsStrong = true;
					mStrongAnimationStartTime = startTime;
					Set(animId, speed);
					// The start time is part of the sent state, so the component is marked changed
					// even when Set found the same id and speed. Restarting the same strong
					// animation is therefore still sent.
					SetChanged();
				}

				public void RelaxAnimation()
				{
					mIsStrong = false;
					Idle();
				}

				private void Set(byte animId, float speed)
				{
					// Changing either the id or the speed counts as a change.
					if (mAnimation != animId || mSpeed != speed)
					{
						mAnimation = animId;
						mSpeed = speed;
						SetChanged();
					}
				}

				protected override void ReadWrite(IBinarySerializer serializer)
				{
					// Only the id, speed and start time are in the stream; whether the animation
					// is strong is kept locally.
					serializer.Add(ref mAnimation);
					serializer.Add(ref mSpeed);
					serializer.Add(ref mStrongAnimationStartTime);
				}
			}

			/// <summary>
			/// The restrictions, states and sight of a unit (see IUnitParams). VisibilityState
			/// holds a bit for each team that sees the unit, and bit 7 when it stands in a bush.
			/// </summary>
			protected class UnitParamSetComponent : ChangeableComponent<IUnitParamSetComponent, IUnitData>, IUnitParamSetComponent, IUnitParams
			{
				/// <summary>
				/// Bits 0..6 of the visibility state are team bits; bit 7 marks standing in a bush.
				/// </summary>
				private const uint IN_BUSH_BIT = 1U << 7;

				private uint mUnitFlags;
				private uint mVisibilityState;
				private byte mCastingType;
				private Time mSelfMoveReadiness;
				private Time mCastingTillTime;
				private Time mNoCastTillTime;
				private Time mNoAttackTillTime;
				private Time mInTheSkyTillTime;
				private int mMaxHealth;
				private float mAttackSpeed;
				private float mSpeed;
				private float mSize;

				public UnitParamSetComponent(IUnitData owner, IUnitDataProviderStatic unitData) : base(owner)
				{
				}

				/// <summary>
				/// The enum order gives each flag its bit, from NoSelfMove at bit 0 up to
				/// VisibleInBush at bit 14. mUnitFlags is sent as raw bits, so reordering the enum
				/// changes what both sides read.
				/// </summary>
				private enum Flag
				{
					NoSelfMove, NoForceMove, NoAttack, NoCast, Untargetable, Unaffectable, Invulnerable, Freeze,
					Hidden, CatchLetalDamage, InTheSkyVisual, Silence, Blind, Uncontrollable, VisibleInBush,
				}

				private bool Get(Flag flag) { return (mUnitFlags & (1U << (int)flag)) != 0; }

				private void Set(Flag flag, bool value)
				{
					// Example: flags 0b101 with Set(NoAttack, false) clear bit 2, giving 0b001.
					// Setting a flag that is already in place marks nothing.
					uint flags = value ? mUnitFlags | (1U << (int)flag) : mUnitFlags & ~(1U << (int)flag);
					if (flags != mUnitFlags) { mUnitFlags = flags; SetChanged(); }
				}

				/// <summary>
				/// Shared by the time properties: the component is marked changed only when the
				/// stored time differs.
				/// </summary>
				private void Set(ref Time field, Time value)
				{
					if (field != value) { field = value; SetChanged(); }
				}

				public uint UnitFlags { get { return mUnitFlags; } }

				public uint VisibilityState
				{
					get { return mVisibilityState; }
					set { if (mVisibilityState != value) { mVisibilityState = value; SetChanged(); } }
				}

				public bool NoSelfMove { get { return Get(Flag.NoSelfMove); } set { Set(Flag.NoSelfMove, value); } }
				public bool NoForceMove { get { return Get(Flag.NoForceMove); } set { Set(Flag.NoForceMove, value); } }
				public bool NoAttack { get { return Get(Flag.NoAttack); } set { Set(Flag.NoAttack, value); } }
				public bool NoCast { get { return Get(Flag.NoCast); } set { Set(Flag.NoCast, value); } }
				public bool Untargetable { get { return Get(Flag.Untargetable); } set { Set(Flag.Untargetable, value); } }
				public bool Unaffectable { get { return Get(Flag.Unaffectable); } set { Set(Flag.Unaffectable, value); } }
				public bool Invulnerable { get { return Get(Flag.Invulnerable); } set { Set(Flag.Invulnerable, value); } }
				public bool Freeze { get { return Get(Flag.Freeze); } set { Set(Flag.Freeze, value); } }
				public bool Hidden { get { return Get(Flag.Hidden); } set { Set(Flag.Hidden, value); } }
				public bool CatchLetalDamage { get { return Get(Flag.CatchLetalDamage); } set { Set(Flag.CatchLetalDamage, value); } }
				public bool InTheSkyVisual { get { return Get(Flag.InTheSkyVisual); } set { Set(Flag.InTheSkyVisual, value); } }
				public bool Silence { get { return Get(Flag.Silence); } set { Set(Flag.Silence, value); } }
				public bool Blind { get { return Get(Flag.Blind); } set { Set(Flag.Blind, value); } }
				public bool Uncontrollable { get { return Get(Flag.Uncontrollable); } set { Set(Flag.Uncontrollable, value); } }
				public bool VisibleInBush { get { return Get(Flag.VisibleInBush); } set { Set(Flag.VisibleInBush, value); } }

				/// <summary>
				/// Till the time given to SetToTheSky; Time.Zero brings the unit down.
				/// </summary>
				public bool InTheSky { get { return mInTheSkyTillTime > Time.Zero; } }

				public void SetToTheSky(Time tillTime)
				{
					Set(ref mInTheSkyTillTime, tillTime);
				}

				public AbilityCastType CastingType
				{
					get { return (AbilityCastType)mCastingType; }
					set { if (mCastingType != (byte)value) { mCastingType = (byte)value; SetChanged(); } }
				}

				/// <summary>
				/// Any cast type other than None counts as casting.
				/// </summary>
				public bool Casting { get { return CastingType != AbilityCastType.None; } }

				/// <summary>
				/// Freeze blocks both kinds of movement, whatever the NoSelfMove and NoForceMove
				/// flags say.
				/// </summary>
				public bool CanSelfMove { get { return !NoSelfMove && !Freeze; } }
				public bool CanForceMove { get { return !NoForceMove && !Freeze; } }

				public bool IsVisible(BattleTopology.PlayerRole role)
				{
					// Only team ids 0..6 are checked, so the bush bit never reads as a team. With
					// state 0b100, team 2 sees the unit, while team 7 or a negative id never does.
					return role.TeamId >= 0 && role.TeamId < 7 && (mVisibilityState & (1U << role.TeamId)) != 0;
				}

				/// <summary>
				/// Seen by some team other than the excluded role's.
				/// </summary>
				public bool IsVisibleExceptFor(BattleTopology.PlayerRole excludeRole)
				{
					// Example: state 0b1000_0011 with team 0 excluded drops the bush bit and bit
					// 0, leaving 0b10, so the result is true.
					uint teams = mVisibilityState & ~IN_BUSH_BIT;
					if (excludeRole.TeamId >= 0 && excludeRole.TeamId < 7)
						teams &= ~(1U << excludeRole.TeamId);
					return teams != 0;
				}

				public bool IsInBush { get { return (mVisibilityState & IN_BUSH_BIT) != 0; } }

				/// <summary>
				/// A unit can be aimed at by a role that sees it, unless it is untargetable.
				/// </summary>
				public bool CanBeTargetFor(BattleTopology.PlayerRole role)
				{
					return !Untargetable && IsVisible(role);
				}

				public Time SelfMoveReadiness { get { return mSelfMoveReadiness; } set { Set(ref mSelfMoveReadiness, value); } }
				public Time CastingTillTime { get { return mCastingTillTime; } set { Set(ref mCastingTillTime, value); } }
				public Time NoCastTillTime { get { return mNoCastTillTime; } set { Set(ref mNoCastTillTime, value); } }
				public Time NoAttackTillTime { get { return mNoAttackTillTime; } set { Set(ref mNoAttackTillTime, value); } }
				public Time InTheSkyTillTime { get { return mInTheSkyTillTime; } }

				/// <summary>
				/// Ends the cast mode once its time is over; true when it did.
				/// </summary>
				public bool ReleaseCastModeByTime(Time time)
				{
					// Cast mode ends once the time reaches CastingTillTime; the None assignment
					// marks the change.
					if (Casting && time >= mCastingTillTime)
					{
						CastingType = AbilityCastType.None;
						return true;
					}
					return false;
				}

				/// <summary>
				/// Each check needs both its flag clear and the time past its gate. Silence blocks
				/// casting as well as NoCast does, and CanMoveByTime also honours Freeze.
				/// </summary>
				public bool CanAttackByTime(Time time) { return !NoAttack && time >= mNoAttackTillTime; }
				public bool CanCastByTime(Time time) { return !NoCast && !Silence && time >= mNoCastTillTime; }
				public bool CanMoveByTime(Time time) { return CanSelfMove && time >= mSelfMoveReadiness; }

				public int MaxHealth { get { return mMaxHealth; } set { if (mMaxHealth != value) { mMaxHealth = value; SetChanged(); } } }
				public float AttackSpeed { get { return mAttackSpeed; } set { if (mAttackSpeed != value) { mAttackSpeed = value; SetChanged(); } } }
				public float Speed { get { return mSpeed; } set { if (mSpeed != value) { mSpeed = value; SetChanged(); } } }
				public float Size { get { return mSize; } set { if (mSize != value) { mSize = value; SetChanged(); } } }

				protected override void ReadWrite(IBinarySerializer serializer)
				{
					// The write and read order must match on both sides; adding a field means
					// adding it at the same place in each.
					serializer.Add(ref mUnitFlags);
					serializer.Add(ref mVisibilityState);
					serializer.Add(ref mCastingType);
					serializer.Add(ref mSelfMoveReadiness);
					serializer.Add(ref mCastingTillTime);
					serializer.Add(ref mNoCastTillTime);
					serializer.Add(ref mNoAttackTillTime);
					serializer.Add(ref mInTheSkyTillTime);
					serializer.Add(ref mMaxHealth);
					serializer.Add(ref mAttackSpeed);
					serializer.Add(ref mSpeed);
					serializer.Add(ref mSize);
				}
			}

			/// <summary>
			/// How far a dispatch has gone along its path (0..1), and how far it went this tick.
			/// </summary>
			protected class DispatchProgressComponent : ChangeableComponent<IDispatchProgressComponent, IDispatchData>, IDispatchProgressComponent
			{
				private float mProgress;
				private float mProgressDelta;

				public DispatchProgressComponent(IDispatchData owner, float progress) : base(owner)
				{
					mProgress = progress;
				}

				public float Progress
				{
					get { return mProgress; }
					set
					{
						if (mProgress != value)
						{
							// The delta is updated only when the progress changes, so setting the
							// same value keeps the previous tick's delta.
							mProgressDelta = value - mProgress;
							mProgress = value;
							SetChanged();
						}
					}
				}

				public float ProgressDelta { get { return mProgressDelta; } }

				/// <summary>
				/// The progress at the part t (0..1) of the last tick.
				/// </summary>
				public float GetProgress(float t)
				{
					// Example: progress 0.6 with delta 0.2 gives 0.4 at t = 0, 0.45 at t = 0.25
					// and 0.6 at t = 1.
					return mProgress - mProgressDelta * (1.0f - t);
				}

				protected override void ReadWrite(IBinarySerializer serializer)
				{
					serializer.Add(ref mProgress);
					serializer.Add(ref mProgressDelta);
				}
			}

			/// <summary>
			/// The place of a dispatch, moved along its trajectory like a unit's.
			/// </summary>
			protected class DispatchPositionComponent : RegularPositionComponent, IDispatchPositionComponent
			{
				private readonly DispatchProgressComponent mProgress;

				public DispatchPositionComponent(IDispatchData owner, IEntityTimeComponent entityTime, DispatchProgressComponent progress, IWorld world)
					: base(owner, entityTime, world)
				{
					mProgress = progress;
				}

				/// <summary>
				/// The base Owner is cast to IDispatchData, which holds because the constructor
				/// only accepts dispatch data.
				/// </summary>
				IDispatchData IComponent<IDispatchData>.Owner { get { return (IDispatchData)Owner; } }
			}

			partial class UnitSpeedComponent
			{
				private float mSpeed;
				private float mAttackSpeed;

				public UnitSpeedComponent(IUnitData owner) : base(owner)
				{ }

				protected override void ReadWrite(IBinarySerializer serializer)
				{
					// The speed is sent before the attack speed.
					serializer.Add(ref mSpeed);
					serializer.Add(ref mAttackSpeed);
				}
			}

			partial class AggroComponent
			{
				public float Radius { get { return radius; } }
				public HashSet<ID<IEntity>> VisibleUnits { get { return visibleUnits; } }
				public HashSet<ID<IEntity>> PossibleTargets { get { return possibleTargets; } }
				public ID<IEntity> CurrentTarget { get { return currentTarget; } }

				/// <summary>
				/// Takes the sets the trusted side computed this tick; null sets are empty (a dead unit).
				/// </summary>
				public void UpdateData(float newRadius, IEnumerable<ID<IEntity>> newVisibleUnits, IEnumerable<ID<IEntity>> newPossibleTargets, ID<IEntity> newCurrentTarget)
				{
					radius = newRadius;
					// New sets are built from the inputs, so the caller's collections are not
					// shared. The component is marked changed on every call, even when nothing
					// differs.
					visibleUnits = newVisibleUnits == null ? new HashSet<ID<IEntity>>() : new HashSet<ID<IEntity>>(newVisibleUnits);
					possibleTargets = newPossibleTargets == null ? new HashSet<ID<IEntity>>() : new HashSet<ID<IEntity>>(newPossibleTargets);
					currentTarget = newCurrentTarget;
					SetChanged();
				}

				protected override void ReadWrite(IBinarySerializer serializer)
				{
					serializer.Add(ref radius);
					ReadWriteSet(serializer, ref visibleUnits);
					ReadWriteSet(serializer, ref possibleTargets);
					serializer.Add(ref currentTarget);
				}

				private static void ReadWriteSet(IBinarySerializer serializer, ref HashSet<ID<IEntity>> set)
				{
					// On a write the set is copied out as an array in its enumeration order. On a
					// read, a null array becomes an empty set.
					ID<IEntity>[] ids = serializer.isReader() ? null : new List<ID<IEntity>>(set).ToArray();
					serializer.Add(ref ids);
					if (serializer.isReader())
						set = new HashSet<ID<IEntity>>(ids ?? new ID<IEntity>[0]);
				}
			}
		}
	}
}
