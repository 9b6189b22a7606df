using System;
using System.Collections.Generic;
using Shared.BinarySerializer;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		/// <summary>
		/// What an entity of the world is.
		/// </summary>
		protected enum EntityType : byte
		{
			Unit,
			Dispatch,
		}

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
				private bool mIsAlive = true;

				public UnitHealthComponent(IUnitData owner) : base(owner)
				{ }

				public event Action<bool> OnDieRevive;

				public bool IsAlive { get { return mIsAlive; } }

				/// <summary>
				/// Kept within 0..MaxHealth; reaching 0 kills the unit, rising above 0 from dead
				/// revives it.
				/// </summary>
				public int Health
				{
					get { return mHealth; }
					set
					{
						int health = Math.Max(0, Math.Min(value, mMaxHealth));
						if (health != mHealth)
						{
							mHealth = health;
							SetChanged();
						}
						UpdateAlive();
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
					bool isAlive = mHealth > 0;
					if (isAlive != mIsAlive)
					{
						mIsAlive = isAlive;
						if (OnDieRevive != null) OnDieRevive(isAlive);
					}
				}

				protected override void ReadWrite(IBinarySerializer serializer)
				{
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
					byte controlledBy = (byte)mControlledBy;
					serializer.Add(ref controlledBy);
					mControlledBy = (WorldType)controlledBy;
				}
			}

			partial class UnitSpeedComponent
			{
				private float mSpeed;
				private float mAttackSpeed;

				public UnitSpeedComponent(IUnitData owner) : base(owner)
				{ }

				protected override void ReadWrite(IBinarySerializer serializer)
				{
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
				/// Takes the sets the trusted side computed this tick.
				/// </summary>
				public void Update(float newRadius, IEnumerable<ID<IEntity>> newVisibleUnits, IEnumerable<ID<IEntity>> newPossibleTargets, ID<IEntity> newCurrentTarget)
				{
					radius = newRadius;
					visibleUnits = new HashSet<ID<IEntity>>(newVisibleUnits);
					possibleTargets = new HashSet<ID<IEntity>>(newPossibleTargets);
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
					ID<IEntity>[] ids = serializer.isReader() ? null : new List<ID<IEntity>>(set).ToArray();
					serializer.Add(ref ids);
					if (serializer.isReader())
						set = new HashSet<ID<IEntity>>(ids ?? new ID<IEntity>[0]);
				}
			}
		}
	}
}
