/*
 * Defines the battle entity data layer: repositories that create unit and dispatch records, a
 * wrapper that exposes a unit record through the unit interface, component base classes, immutable
 * static and dynamic entity snapshots, a movement implementation that never blocks, and the
 * visual-object data exchanged through binary serialization. Repositories build a UnitData or
 * DispatchData from static provider data once per entity id. Visual objects are created either
 * from explicit values (Construct) or from a serializer (ConstructRaw). In the second case the
 * virtual ReadWrite chain runs base first, so the id, then owner and resource, then subclass
 * fields are read in a fixed order. UI objects turn their state into UIUpdateData and apply an
 * incoming update only when its live-till time or count differs.
 */
using System;
using Debug = UnityEngine.Debug;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		////////////
		protected partial class EntityDomain
		{
			protected partial class UnitRepositorySource :
				EntityRepositorySource<IUnitData, UnitData>,
				IEntityRepositorySource<IUnitData>,
				IUnitRepositorySource
			{
				/// <summary>
				/// Creates and registers a unit record only when no record with this id exists yet.
				/// On a duplicate id the existing record is kept, and the call ends in a failed
				/// diagnostic assert instead of replacing it.
				/// </summary>
				public void Construct(ID<IEntity> id, IUnitDataProviderStatic data, Time creationTime, IWorld world)
				{
					if (FindData(id) == null)
					{
						var unitData = new UnitData(id, creationTime, data, world);
						Add(unitData);
					}
					else
					{
						// Reached only for a duplicate id, so Add is never called twice for the
						// same entity.
						DBG.Diagnostics.Assert(false, "UnitData {0} allredy exist", id);
					}
				}
			}

			////////////
			protected class DispatchRepositorySource :
				EntityRepositorySource<IDispatchData, DispatchData>,
				IEntityRepositorySource<IDispatchData>, IDispatchRepositorySource
			{
				/// <summary>
				/// Same create-once rule as the unit repository: a dispatch record is built from
				/// the static provider data and added only if FindData finds nothing for the id.
				/// </summary>
				public void Construct(ID<IEntity> id, IDispatchDataProviderStatic data, Time creationTime, IWorld world)
				{
					if (FindData(id) == null)
					{
						var dispatchData = new DispatchData(id, creationTime, data, world);
						Add(dispatchData);
					}
					else
					{
						DBG.Diagnostics.Assert(false, "DispatchData {0} allredy exist", id);
					}
				}
			}

			////////////
			protected abstract class UnitWrapper : EntityWrapper, IBaseUnitImpl
			{
				/// <summary>
				/// Kept as the concrete UnitData, alongside the base class's copy, so every
				/// property below can forward to the unit record without casting.
				/// </summary>
				private UnitData mData;

				protected UnitWrapper(UnitData data) : base(data) { mData = data; }

				public UnitData Data { get { return mData; } }

				// <<< IUnit
				public BattleTopology.PlayerRole Role
				{
					get { return mData.Role; }
				}

				public float VisibilityRadius { get { return mData.VisibilityRadius; } }
				/// <summary>
				/// Last move time is the time held by the record's time component, not a separate
				/// field.
				/// </summary>
				public Time LastMoveTime { get { return mData.TimeComponent.Time; } }

				public override Geom2d.Vector Position
				{
					get { return mData.Position; }
				}

				public override Geom2d.Vector Direction
				{
					get { return mData.Direction; }
				}

				/// <summary>
				/// A unit counts as alive only if both the record's own flag and its class type
				/// report alive. Either one being false makes the wrapper report dead.
				/// </summary>
				public bool IsAlive { get { return mData.IsAlive && ClassType.IsAlive; } }

				public UnitClassValue ClassType
				{
					get { return mData.ClassType; }
				}

				public short DescriptionId
				{
					get { return mData.DescriptionId; }
				}

				// очередное состояние юнита
				public UnitAnimState State { get { return mData.State; } }

				// анимация, соответсвующая последнему состоянию юнита
				public string AnimationName { get { return mData.AnimationName; } }

				public float AnimationSpeed { get { return mData.AnimationSpeed; } }

				// Состояние юнита
				public int MaxHealth { get { return mData.MaxHealth; } }

				public int Health { get { return mData.Health; } }
				public float Speed { get { return mData.Speed; } }

				public float AttackSpeed { get { return mData.AttackSpeed; } }
				public float Size { get { return mData.Size; } }

				public IAbilitySet AbilitySet { get { return mData.AbilitySet; } }

				public IUnitParams UnitParams { get { return mData.UnitParams; } }

				/// <summary>
				/// Returns the same object as RunesComponent below, typed as the active-runes view.
				/// </summary>
				public Shared.Battle.IActiveRunes ActiveRunes { get { return mData.RunesComponent; } }

				public Shared.Battle.Components.IAggroComponent Aggro { get { return mData.Aggro; } }

				public TimeSpan CurrentIdlePeriod { get { return mData.CurrentIdlePeriod; } }

				public bool CanBeTargetFor(BattleTopology.PlayerRole role)
				{
					return mData.CanBeTargetFor(role);
				}

				public bool IsInBush { get { return mData.IsInBush; } }

				/// <summary>
				/// Compares against ControlledBy, which is read separately from Role. A unit's side
				/// and its controller are checked independently.
				/// </summary>
				public bool IsControlledBy(BattleTopology.PlayerRole role)
				{
					return mData.ControlledBy == role;
				}

				public IPositionComponent PositionComponent { get { return mData.PositionComponent; } }
				public IUnitClassTypeComponent ClassTypeComponent { get { return mData.ClassTypeComponent; } }
				public IUnitModelComponent ModelComponent { get { return mData.ModelComponent; } }
				public IUnitAnimationStateComponent AnimationStateComponent { get { return mData.AnimationStateComponent; } }
				public IUnitParamSetComponent UnitParametersComponent { get { return mData.UnitParametersComponent; } }
				public IUnitHealthComponent HealthComponent { get { return mData.HealthComponent; } }
				public IUnitSpeedComponent SpeedComponent { get { return mData.SpeedComponent; } }
				public IAbilitySetComponent AbilitiesComponent { get { return mData.AbilitiesComponent; } }
				public IVisualObjectSetComponent VisualObjectsComponent { get { return mData.VisualObjectsComponent; } }
				public IRuneSetComponent RunesComponent { get { return mData.RunesComponent; } }
				public IUnitControlComponent ControlComponent { get { return mData.ControlComponent; } }
				// >>> IUnit
			}
		}

		////////////
		protected abstract class ComponentWrapper<TComponent, TOwner> : IComponent<TOwner>
			where TComponent : IChangeableComponent
			where TOwner : IEntityData
		{
			/// <summary>
			/// Entity record that owns this component, exposed through Owner.
			/// </summary>
			private readonly TOwner mOwner;
			/// <summary>
			/// Underlying changeable component that this wrapper decorates. OnChanged reports
			/// external edits to it.
			/// </summary>
			private readonly TComponent mCore;

			protected ComponentWrapper(TOwner owner, TComponent core)
			{
				mOwner = owner;
				mCore = core;
			}

			public TComponent Core { get { return mCore; } }

			/// <summary>
			/// Tells the core component that its data was changed from outside by calling
			/// ExternalChange on it.
			/// </summary>
			protected void OnChanged()
			{
				var component = mCore;
				component.ExternalChange();
			}

			#region IComponent<TOwner> implementation
			public TOwner Owner { get { return mOwner; } }
			#endregion
		}

		////////////
		protected class BaseComponent<IOwner> : IComponent<IOwner>
			where IOwner : IEntityData
		{
			private readonly IOwner mOwner;
			public BaseComponent(IOwner owner)
			{
				mOwner = owner;
			}

			#region IComponent<TOwner> implementation
			public IOwner Owner { get { return mOwner; } }
			#endregion
		}

		////////////
		protected class VoidComponent<IOwner> : IComponent<IOwner>
			where IOwner : IEntityData
		{
			#region IComponent<TOwner> implementation

			public IOwner Owner
			{
				// Has no owner: returns the type's default, which is null when IOwner is a
				// reference type.
				get { return default(IOwner); }
			}
			#endregion
		}

		////////////
		protected abstract class EntityDataDynamic
		{
			private readonly Geom2d.Vector mPosition;
			private readonly Geom2d.Rotation mRotation;

			/// <summary>
			/// Leaves position and rotation at their default values.
			/// </summary>
			protected EntityDataDynamic() { }

			protected EntityDataDynamic(Geom2d.Vector position, Geom2d.Rotation rotation)
			{
				mPosition = position;
				mRotation = rotation;
			}

			public Geom2d.Vector Position
			{
				get { return mPosition; }
			}

			public Geom2d.Rotation Rotation
			{
				get { return mRotation; }
			}
		}

		/// <summary>
		/// Dynamic snapshot of a dispatch: the inherited position and rotation plus a progress
		/// value. All fields are read-only after construction.
		/// </summary>
		protected class DispatchDataDynamic : EntityDataDynamic
		{
			private readonly float mProgress;

			/// <summary>
			/// Parameterless form leaves progress at 0 and position and rotation at their defaults.
			/// </summary>
			public DispatchDataDynamic() { }

			public DispatchDataDynamic(Geom2d.Vector position, Geom2d.Rotation rotation, float progress)
				: base(position, rotation)
			{
				mProgress = progress;
			}

			public float Progress
			{
				get { return mProgress; }
			}
		}

		/// <summary>
		/// Dynamic snapshot used to place a unit: position, rotation, initial unit and RPG
		/// parameters, level and tag, all fixed after construction.
		/// </summary>
		protected class UnitDataDynamic : EntityDataDynamic
		{
			private readonly IInitUnitParams mUnitParams;
			private readonly IInitRPGParams mRpgParams;
			private readonly string mTag;
			private readonly int mLevel;

			/// <summary>
			/// Parameterless form leaves the parameter references and tag null and the level 0.
			/// </summary>
			public UnitDataDynamic() { }

			public UnitDataDynamic(Geom2d.Vector position, Geom2d.Rotation rotation,
			                       IInitUnitParams unitParams, IInitRPGParams prgParams,
			                       int level, string tag)
				: base(position, rotation)
			{
				mUnitParams = unitParams;
				mRpgParams = prgParams;
				mLevel = level;
				mTag = tag;
			}

			public IInitUnitParams UnitParams
			{
				get { return mUnitParams; }
			}

			public IInitRPGParams RpgParams
			{
				get { return mRpgParams; }
			}

			public int Level
			{
				get { return mLevel; }
			}

			public string Tag
			{
				get { return mTag; }
			}
		}

		protected class DispatchDataStatic : IDispatchDataProviderStatic
		{
			private ResourceID mEffectId;
			private UniversalTarget mFrom;
			private UniversalTarget mTo;

			public DispatchDataStatic() { }

			public DispatchDataStatic(ResourceID effectId, UniversalTarget from, UniversalTarget to)
			{
				mEffectId = effectId;
				mFrom = from;
				mTo = to;
			}

			/// ResourceId эфекта отгрузки.
			public ResourceID EffectId { get { return mEffectId; } }

			/// From Точка отправления отгрузки.
			public UniversalTarget From { get { return mFrom; } }

			/// То Точка приземления отгрузки.
			public UniversalTarget To { get { return mTo; } }

			#region IBinarySerializable implementation

			/// <summary>
			/// Writes the effect id, then the from target, then the to target. Any reader must
			/// consume them in this same order.
			/// </summary>
			public bool Serialize(BinarySerializer.IBinarySerializer saver)
			{
				saver.Add(ref mEffectId);
				mFrom.Serialize(saver);
				mTo.Serialize(saver);
				return true;
			}

			#endregion
		}

		////////////
		protected class UnitDataStatic : IUnitDataProviderStatic
		{
			private BattleTopology.PlayerRole mRole;
			private UnitClassValue mUnitClassType;
			private short mDescriptionId;
			private short mSkinId;
			private AbilitySetData mAbilities;
			private byte[] mActiveRunes;
			private short mSummonersPowerId;

			public UnitDataStatic() { }

			public UnitDataStatic(BattleTopology.PlayerRole role, UnitClassValue unitClassType, 
			                      short descriptionId, short skinId, IAbilitySetData abilities,
			                      byte[] runes, short summonersPowerId)
			{
				mRole = role;
				mUnitClassType = unitClassType;
				mDescriptionId = descriptionId;
				mSkinId = skinId;
				// Stored as the concrete AbilitySetData so it can be passed by ref to the
				// serializer. Any other IAbilitySetData implementation makes this explicit cast
				// throw. A null value passes through unchanged.
				mAbilities = (AbilitySetData)abilities;
				mActiveRunes = runes;
				mSummonersPowerId = summonersPowerId;
			}

			public BattleTopology.PlayerRole Role { get { return mRole; } }
			public UnitClassValue ClassType { get { return mUnitClassType; } }
			public short DescriptionId { get { return mDescriptionId; } }
			public short SkinId { get { return mSkinId; } }
			public IAbilitySetData Abilities { get { return mAbilities; } }
			public byte[] ActiveRunes { get { return mActiveRunes; } }
			public short SummonersPowerId { get { return mSummonersPowerId; } }

			#region IBinarySerializable implementation

			/// <summary>
			/// Field order here is the wire format: role, class type, description id, skin id,
			/// abilities, runes, summoners power id.
			/// </summary>
			public bool Serialize(BinarySerializer.IBinarySerializer saver)
			{
				// The class value goes through the serializer as a byte-range int. The cast to
				// byte keeps only the low 8 bits of the underlying value.
				int classType = (byte)mUnitClassType.Value;

				saver.Add(ref mRole);
				saver.Add(ref classType);
				saver.Add(ref mDescriptionId);
				saver.Add(ref mSkinId);
				saver.Add(ref mAbilities);
				saver.Add(ref mActiveRunes);
				saver.Add(ref mSummonersPowerId);

				// Rebuilds the class value from the int after Add. Because Add takes the int by
				// ref, a serializer that reads will have replaced it with the stored byte, so this
				// line turns that byte back into a UnitClassValue.
				mUnitClassType = new UnitClassValue((UnitClassType)(byte)classType);

				return true;
			}

			#endregion
		}

		//////////// 

		/** Компонент хранит данные, стабильные на всчем протяжении жизни юнита. */
		protected interface IUnitBaseComponentCore : IChangeableComponent
		{
			byte[] ActiveRunes { get; }
		}

		////////////
		public class FakeMovement : IMovement
		{
			public ID<IMovementUser> AddUser(int teamID, float radius, Geom2d.Vector position)
			{
				return ID<IMovementUser>.DeserializeFrom(-1);
			}

			public void RemoveUser(ID<IMovementUser> id)
			{
			}

			public void ForcedMove(ID<IMovementUser> id, Geom2d.Vector newPosition)
			{
			}

			public Geom2d.Vector Move(ID<IMovementUser> id, Geom2d.Vector newPosition, out bool hasCollision)
			{
				hasCollision = false;
				return newPosition;
			}

			public Geom2d.Vector MoveNoSlide(ID<IMovementUser> id, Geom2d.Vector newPosition, out bool hasCollision)
			{
				hasCollision = false;
				return newPosition;
			}

			public Geom2d.Vector Teleport(ID<IMovementUser> id, Geom2d.Vector newPosition, out bool cantTeleport)
			{
				cantTeleport = false;
				return newPosition;
			}

			/// <summary>
			/// Always reports success and returns the queried point unchanged.
			/// </summary>
			public Geom2d.Vector ClosestPassablePoint(int teamID, float radius, Geom2d.Vector position, out bool found)
			{
				found = true;
				return position;
			}

			public Geom2d.Vector ClosestPassablePointToPointNearUser(ID<IMovementUser> id, Geom2d.Vector newPosition, float maxDistance)
			{
				return newPosition;
			}

			public Geom2d.Vector LocalAvoidance(ID<IMovementUser> id, float lookDistance, Geom2d.Vector newPosition)
			{
				return newPosition;
			}

			public bool IsInBush(ID<IMovementUser> id, out int bushID)
			{
				bushID = -1;
				return false;
			}

			public int AreaID(ID<IMovementUser> id)
			{
				return -1;
			}

			public void SetAreaPassability(int teamID, int areaId, bool value)
			{
			}

			public void SetAreaPassabilityMask(int areaId, int value, int mask)
			{
			}

			public bool IsPointPassable(int teamID, float radius, Geom2d.Vector position)
			{
				return true;
			}
		}

		////////////
		/// Для отображения
		////////////
		protected class FxObjectData : VisualObjectData, IFxObject
		{
			private float mDirectionToCaster;
			private FxObjectResData mEffectResourceData;

			public FxObjectData(){}

			public float DirectionToCaster { get { return mDirectionToCaster; } }

			public IFxObjectResData EffectData
			{
				get
				{
					if (mEffectResourceData == null)
					{
						// Built lazily from ResourceId on the first read and cached, so later
						// reads reuse the same resource data object.
						mEffectResourceData = ResourceFactory.Instance.Build<FxObjectResData>(ResourceId);
					}
					return mEffectResourceData;
				}
			}

			/// <summary>
			/// Sets the type, id, owner and resource through the base, then stores the direction to
			/// the caster, which only Fx objects carry.
			/// </summary>
			public static FxObjectData Construct(ID<IVisualObject> id, ID<IEntity> ownerId, ResourceID resourceId,
			                                     float directionToCaster)
			{
				var owner = new FxObjectData();
				owner.ConstructInternal(VisualType.Fx, id, ownerId, resourceId);
				owner.mDirectionToCaster = directionToCaster;
				return owner;
			}

			/// <summary>
			/// Type is fixed to Fx here, because the type is not part of the serialized data. The
			/// overridden ReadWrite then reads id, owner, resource and direction in that order.
			/// </summary>
			public static FxObjectData ConstructRaw(BinarySerializer.IBinarySerializer serializer)
			{
				var owner = new FxObjectData();
				owner.ConstructRaw(VisualType.Fx, serializer);
				return owner;
			}

			/// <summary>
			/// Base fields first, then the direction. This order must match between writer and
			/// reader.
			/// </summary>
			public override void ReadWrite(BinarySerializer.IBinarySerializer serializer)
			{
				base.ReadWrite(serializer);
				serializer.Add(ref mDirectionToCaster);
			}
		}

		/********/

		protected class UIObjectData : VisualObjectData, IUIObject
		{
			private Common.UIObjectResData mEffectResourceData;
			/// <summary>
			/// Defaults for an object built without Construct: unknown effect type, never expires,
			/// and a count of 1 out of 1.
			/// </summary>
			private UIEffectType mEffectType = UIEffectType.Unknown;
			private Time mLiveTillTime = Time.Infinity;
			private byte mCount = 1;
			private byte mMaxCount = 1;

			public UIObjectData(){}

			public UIEffectType EffectType { get { return mEffectType; } }

			public IUIObjectResData EffectData
			{
				get
				{
					if (mEffectResourceData == null)
					{
						// Same lazy, cached resource build as the Fx object, using the UI resource
						// type.
						mEffectResourceData = ResourceFactory.Instance.Build<UIObjectResData>(ResourceId);
					}
					return mEffectResourceData;
				}
			}

			public Time LiveTillTime { get { return mLiveTillTime; } }

			public byte Count { get { return mCount; } }
			public byte MaxCount { get { return mMaxCount; } }

			public static UIObjectData Construct(ID<IVisualObject> id, ID<IEntity> ownerId, ResourceID resourceId, 
			                                     UIEffectType effectType, byte count, byte maxCount, Time ttl)
			{
				var owner = new UIObjectData();
				owner.ConstructInternal(VisualType.UI, id, ownerId, resourceId);
				owner.mEffectType = effectType;
				owner.mLiveTillTime = ttl;
				owner.mCount = count;
				owner.mMaxCount = maxCount;
				return owner;
			}

			public static UIObjectData ConstructRaw(BinarySerializer.IBinarySerializer serializer)
			{
				var owner = new UIObjectData();
				owner.ConstructRaw(VisualType.UI, serializer);
				return owner;
			}

			public override void ReadWrite(BinarySerializer.IBinarySerializer serializer)
			{
				base.ReadWrite(serializer);
				// The effect type goes through the serializer as a byte. After Add it is converted
				// back, so a reading serializer's value replaces the field.
				var eftype = (byte)mEffectType;
				serializer.Add(ref eftype);
				mEffectType = (UIEffectType)eftype;
				serializer.Add(ref mLiveTillTime);
				// Count and MaxCount are both serialized, but only Count also travels in update
				// data.
				serializer.Add(ref mCount);
				serializer.Add(ref mMaxCount);
			}

			/// <summary>
			/// Applies an update only when Differ sees a change. It copies the live-till time and
			/// count, and the base call then sets the changed flag. Effect type and MaxCount are
			/// never altered by updates.
			/// </summary>
			public override void Update(IVisualObjectUpdate update)
			{
				if (Differ(update))
				{
					var objectUpdate = update as IUIObjectUpdate;
					mLiveTillTime = objectUpdate.LiveTillTime;
					mCount = objectUpdate.Count;
					base.Update(update);
				}
			}

			/// <summary>
			/// Produces the update payload from the id, live-till time and count, the same two
			/// values that Differ compares.
			/// </summary>
			public override VisualObjectUpdateData CreateUpdateData()
			{
				return UIUpdateData.Construct(mId, mLiveTillTime, mCount);
			}

			/// <summary>
			/// Two UI objects differ only if their live-till time or count differ. For example,
			/// counts 2 and 3 with equal times give true.
			/// </summary>
			public override bool Differ(IVisualObjectUpdate newObj)
			{
				var newObject = newObj as IUIObjectUpdate;
				return mLiveTillTime != newObject.LiveTillTime || mCount != newObject.Count;
			}
		}

		////////////
		public abstract class VisualObjectDataBase : IVisualObjectBase
		{
			protected ID<IVisualObject> mId;
			protected VisualType mType = VisualType.Unknown;

			protected VisualObjectDataBase() { }

			public VisualType ObjectType
			{
				get { return mType; }
			}

			public ID<IVisualObject> Id
			{
				get { return mId; }
			}

			/// <summary>
			/// Equality is by visual-object id only. Type and all other fields are ignored.
			/// </summary>
			public bool Equals(VisualObjectDataBase other)
			{
				if (other != null)
					return mId == other.Id;
				return false;
			}

			/// <summary>
			/// Sets the type before reading, because the type is not part of the serialized data
			/// and must come from the caller.
			/// </summary>
			protected void ConstructRaw(VisualType type, BinarySerializer.IBinarySerializer serializer)
			{
				mType = type;
				ReadWrite(serializer);
			}
			
			/// <summary>
			/// Root of the serialization chain: the id is always the first field read or written.
			/// </summary>
			public virtual void ReadWrite(BinarySerializer.IBinarySerializer serializer)
			{
				serializer.Add(ref mId);
			}

			protected void ConstructInternal(VisualType type, ID<IVisualObject> id)
			{
				mType = type;
				mId = id;
			}
		}

		////////////
		protected abstract class VisualObjectData : VisualObjectDataBase, IEquatable<VisualObjectData>,
		                                            IVisualObject
		{
			/// <summary>
			/// Owner, resource id and change flag shared by Fx and UI objects. The change flag is
			/// set by Update and cleared by the caller via ClearChanged.
			/// </summary>
			private ID<IEntity> mOwnerId;
			private ResourceID mResourceId;
			private bool mIsChanged;

			protected VisualObjectData() {}

			public ID<IEntity> Owner
			{
				get { return mOwnerId; }
			}

			public ResourceID ResourceId
			{
				get { return mResourceId; }
			}

			public void SetChanged()
			{
				mIsChanged = true;
			}

			public void ClearChanged()
			{
				mIsChanged = false;
			}

			public bool IsChanged { get { return mIsChanged; } }

			/// <summary>
			/// Sets the base type and id first, then the owner and resource fields of this level.
			/// </summary>
			protected void ConstructInternal(VisualType type, ID<IVisualObject> id,
			                                 ID<IEntity> ownerId, ResourceID resourceId)
			{
				ConstructInternal(type, id);
				mOwnerId = ownerId;
				mResourceId = resourceId;
			}

			/// <summary>
			/// Order on the wire: id from the base, then owner id, then resource id. Subclass
			/// fields follow.
			/// </summary>
			public override void ReadWrite(BinarySerializer.IBinarySerializer serializer)
			{
				base.ReadWrite(serializer);
				serializer.Add(ref mOwnerId);
				serializer.Add(ref mResourceId);
			}

			/// <summary>
			/// Base visual objects produce no update data and never report a difference, so only
			/// subclasses that override these take part in updates.
			/// </summary>
			public virtual VisualObjectUpdateData CreateUpdateData()
			{
				return null;
			}

			public virtual bool Differ(IVisualObjectUpdate newObj)	
			{ return false; }

			/// <summary>
			/// Default update does nothing but mark the object changed.
			/// </summary>
			public virtual void Update(IVisualObjectUpdate update)
			{
				SetChanged();
			}

			public bool Equals(VisualObjectData other)
			{
				if (other != null)
					return mId == other.Id;
				return false;
			}
		}

		////////////
		public abstract class VisualObjectUpdateData : VisualObjectDataBase, IEquatable<VisualObjectUpdateData>,
		                                                  IVisualObjectUpdate
		{
			protected VisualObjectUpdateData() { }
			/// <summary>
			/// Update records are also equal by id alone.
			/// </summary>
			public bool Equals(VisualObjectUpdateData other)
			{
				if (other != null)
					return mId == other.Id;
				return false;
			}
		}

		////////////
		protected class UIUpdateData : VisualObjectUpdateData, IUIObjectUpdate
		{
			private Time mLiveTillTime;
			private byte mCount;

			protected UIUpdateData() {}

			public Time LiveTillTime { get { return mLiveTillTime; } }
			public byte Count { get { return mCount; } }

			public static UIUpdateData Construct(ID<IVisualObject> id, Time ttl, byte count)
			{
				var owner = new UIUpdateData();
				owner.ConstructInternal(VisualType.UI, id);
				owner.mLiveTillTime = ttl;
				owner.mCount = count;
				return owner;
			}

			/// <summary>
			/// Starts with an invalid id and UI type. ReadWrite then reads the id, live-till time
			/// and count in that order.
			/// </summary>
			public static UIUpdateData ConstructRaw(BinarySerializer.IBinarySerializer serializer)
			{
				var updateData = new UIUpdateData();
				updateData.ConstructInternal(VisualType.UI, ID<IVisualObject>.Invalid);
				updateData.ReadWrite(serializer);
				return updateData;
			}
			public override void ReadWrite(BinarySerializer.IBinarySerializer serializer)
			{
				base.ReadWrite(serializer);
				serializer.Add(ref mLiveTillTime);
				serializer.Add(ref mCount);
			}
		}
	}
}
