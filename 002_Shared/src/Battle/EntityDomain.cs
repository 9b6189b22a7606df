/*
 * Holds the shared battle entity model: data records built from components, wrappers over those
 * records, and two layers of repositories that store them by id. A unit's or dispatch's data is a
 * record derived from EntityData; its constructor builds the component objects and seeds them from
 * static creation data. SetComponentEventListener then routes each wired component's change
 * callback to the listener's RefreshComponent. EntityRepositorySource keeps the raw data records,
 * and EntityRepository keeps the wrappers and builds them over records it finds in or adds to its
 * source. Removal runs through the wrappers first and only optionally reaches the source, so data
 * can outlive its wrapper.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Geom2d;
using Shared.Pool;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class EntityDomain
        {
            #region Components
            /// <summary>
            /// A do-nothing time component for entities that take no part in timing: time stays at
            /// zero, every span is the empty zero span, and advancing or finalizing a chunk changes
            /// nothing.
            /// </summary>
            protected class VoidEntityTimeComponent : VoidComponent<IEntityData>, IEntityTimeComponent
            {
                public VoidEntityTimeComponent()
                {
                }

                #region IEntityTimeComponent logic
                public Time Time { get { return Time.Zero; } }
                /// <summary>
                /// Ignores the requested advance, so Time reads zero however many ticks pass.
                /// </summary>
                public void Advance(Time time) { }

                // other
                public TimeSpan MovePossibleTime { get { return TimeSpan.ZeroFromZero; } }
                public TimeSpan CurTimeChunk { get { return TimeSpan.ZeroFromZero; } }
                public void FinalizeChunk() { }
                #endregion IEntityTimeComponent logic
            }

            /// <summary>
            /// Keeps a unit's rune description and its set of active rune indices, and answers
            /// whether a given rune index is active.
            /// </summary>
            protected class RuneSetComponent : BaseComponent<UnitData>, IRuneSetComponent
            {
                /// <summary>
                /// Rune description of the unit's type; stays null until InitActiveRunes finds a
                /// description, so the lookups below return null or false until then.
                /// </summary>
                private IUnitRunesData mUnitRunesDesc;
                /// <summary>
                /// Pairs of rune index and rune tag, built once in InitActiveRunes and handed out
                /// as is by GetIdByNameCollection.
                /// </summary>
                private ReadOnlyCollection<KeyValuePair<int, string>> mIdByNameCollection;

                public RuneSetComponent(UnitData owner)
                    : base(owner)
                {
                }

                /// <summary>
                /// Active rune indices as raw bytes, one per active rune; left null when the
                /// creation data lists none, and serialized as is into the unit create message.
                /// </summary>
                public Byte[] ActiveRunesData { get; private set; }

                /// <summary>
                /// Looks up the unit's description by its description id, takes its rune list,
                /// copies the active rune bytes and builds the index-to-tag collection; it returns
                /// early, leaving every field unchanged, when the data or the description is null.
                /// </summary>
                public void InitActiveRunes(IUnitDataProviderStatic unitData, IWorld world)
                {
                    if (unitData == null)
                        return;

                    var unitDesc = world.Descriptions.GetUnitDescription(unitData.DescriptionId);

                    if (unitDesc == null)
                        return;

                    mUnitRunesDesc = unitDesc.UnitRunes;

                    // A null or empty array leaves ActiveRunesData null, which IsRuneEnabled reads
                    // as "no rune active".
                    if (unitData.ActiveRunes != null && unitData.ActiveRunes.Length > 0)
                    {
                        ActiveRunesData = unitData.ActiveRunes;
                    }

                    // The list index is the rune id, so a description with two runes yields the
                    // pairs (0, first tag) and (1, second tag), in description order.
                    var dupKeys = new List<KeyValuePair<int, string>>();

                    for (int i = 0; i < mUnitRunesDesc.Runes.Count; i++)
                    {
                        var runeTag = mUnitRunesDesc.Runes[i];
                        dupKeys.Add(new KeyValuePair<int, string>(i, runeTag.Tag));
                    }

                    mIdByNameCollection = new ReadOnlyCollection<KeyValuePair<int, string>>(dupKeys);
                }

                /// <summary>
                /// Returns the description entry at index runeId, or null when no descriptions are
                /// loaded or the index falls outside the list.
                /// </summary>
                private IUnitRuneItem GetRuneDesc(int runeId)
                {
                    if (mUnitRunesDesc != null && mUnitRunesDesc.Runes != null)
                    {
                        // Both bounds are checked: with three runes, ids 0 to 2 pass, while -1 or
                        // 3 fire the debug assert and return null.
                        if (runeId < 0 || runeId >= mUnitRunesDesc.Runes.Count)
                        {
                            DBG.Diagnostics.Assert(false, "Incorrect rune index: {0}", runeId);
                            return null;
                        }

                        return mUnitRunesDesc.Runes[runeId];
                    }

                    return null;
                }

                /// <summary>
                /// A rune counts as enabled only if its index names a described rune and that index
                /// also appears among the active bytes.
                /// </summary>
                public bool IsRuneEnabled(int runeId)
                {
                    var runeDesc = GetRuneDesc(runeId);

                    if (runeDesc == null)
                        return false;

                    // check if is enabled
                    if (ActiveRunesData == null)
                        return false;

                    // Linear scan over the active bytes. Because each entry is a byte, only ids 0
                    // to 255 can ever match; with active data {2, 5}, id 5 returns true and id 3
                    // returns false.
                    for (int count = ActiveRunesData.Length, i = 0; i != count; ++i)
                    {
                        if (runeId == ActiveRunesData[i])
                            return true;
                    }
                    return false;
                }

                /// <summary>
                /// Returns null when InitActiveRunes never reached the point of building the
                /// collection.
                /// </summary>
                public System.Collections.ObjectModel.ReadOnlyCollection<KeyValuePair<int, string>> GetIdByNameCollection()
                {
                    return mIdByNameCollection;
                }
            }
            #endregion Components

            #region Domain data/wrapper
            /// <summary>
            /// Data record of a dispatch. It carries an effect id and two endpoints, and its
            /// position is driven by a progress value.
            /// </summary>
            protected class DispatchData : EntityData, IDispatchData
            {
                /// <summary>
                /// Typed copies of the owners; the property setters below also write them into the
                /// base class so both views stay equal.
                /// </summary>
                private IDispatch mTrustedOwner;
                private IDispatch mUntrusedOwner;
                private readonly Common.ResourceID mEffectId;
                private readonly UniversalTarget mFrom;
                private readonly UniversalTarget mTo;

                // components
                protected DispatchPositionComponent mPosition;
                protected DispatchProgressComponent mProgress;

                public DispatchData(ID<IEntity> id, Time creationTime, IDispatchDataProviderStatic dispatchData, IWorld world)
                    : base(id, creationTime, world, EntityType.Dispatch)
                {
                    // Progress must exist before the position component, which takes it as a
                    // constructor argument along with the entity time.
                    mProgress = new DispatchProgressComponent(this, 0.0f);
                    mPosition = new DispatchPositionComponent(this, mEntityTime, mProgress, world);

                    // Without static data the role stays at the invalid role set by the base
                    // constructor, and the effect id and both endpoints keep their defaults.
                    if (dispatchData != null)
                    {
                        mEntityRole.Role = world.Topology.GetEnviromentRole();
                        mEffectId = dispatchData.EffectId;
                        mFrom = dispatchData.From;
                        mTo = dispatchData.To;
                    }
                }

                #region components
                public DispatchPositionComponent PositionComponent { get { return mPosition; } }
                public DispatchProgressComponent ProgressComponent { get { return mProgress; } }
                #endregion

                /// <summary>
                /// Setting the typed owner also sets the base IEntity owner, so code holding this
                /// record through EntityData sees the same object.
                /// </summary>
                public IDispatch TrustedOwner
                {
                    get { return mTrustedOwner; }
                    set { mTrustedOwner = value; base.TrustedOwner = value; }
                }

                public IDispatch UntrustedOwner
                {
                    get { return mUntrusedOwner; }
                    set { mUntrusedOwner = value; base.UntrustedOwner = value; }
                }

                /// <summary>
                /// Wires the core component through the base, then the dispatch's own position and
                /// progress components, all to the listener's RefreshComponent.
                /// </summary>
                public override void SetComponentEventListener(IEntityEventListener eventListener)
                {
                    base.SetComponentEventListener(eventListener);

                    mPosition.SetOnChangeCallback(eventListener.RefreshComponent);
                    mProgress.SetOnChangeCallback(eventListener.RefreshComponent);
                }

                public Vector Position { get { return mPosition.Position; } }
                public Vector Direction { get { return mPosition.MoveDirection; } }
                public Common.ResourceID EffectId { get { return mEffectId; } }
                public UniversalTarget From { get { return mFrom; } }
                public UniversalTarget To { get { return mTo; } }

                /// <summary>
                /// Creation message carries the id, the current entity time, the effect and both
                /// endpoints; progress travels separately and is applied through InitDynamicData.
                /// </summary>
                public override LogicMessage SerializeStaticData()
                {
                    return LogicMessages.DispatchCreateMessage.Construct(this.Id, this.TimeComponent.Time, mEffectId, mFrom, mTo);
                }

                /// <summary>
                /// Applies the dynamic part of creation data, currently only the progress value; a
                /// null argument fires the assert and changes nothing.
                /// </summary>
                public void InitDynamicData(DispatchDataDynamic dispatchData)
                {
                    DBG.Diagnostics.Assert(dispatchData != null);
                    if (dispatchData != null)
                    {
                        mProgress.Progress = dispatchData.Progress;
                    }
                }

                public override string ToString()
                {
                    return String.Format("DispatchData: id = {0} from = ({1}) to = ({2}) position = {3} progress = {4}", Id, From, To, Position, ProgressComponent.Progress);
                }
            }
            #endregion Domain data/wrapper

            #region Domain data
            /// <summary>
            /// Base record of every entity: it holds the id and type, the world, and the changeable
            /// component manager, and it builds the role, time and core components every entity
            /// shares.
            /// </summary>
            protected abstract class EntityData : IEntityData
            {
                private readonly ID<IEntity> mId;
                private readonly EntityType mType;
                /// <summary>
                /// Handle of this entity in the world's movement system; UnitData sets it in
                /// InitParams, and it stays at its default value for records that never register.
                /// </summary>
                protected ID<IMovementUser> mCollisionCacheId;
                protected IEntityEventListener mEventListener;
                protected ChangeableComponentManager mComponents;
                // core components
                protected EntityCoreComponent mCoreEntity;
                protected EntityTimeComponent mEntityTime;
                protected EntityRoleComponent mEntityRole;

                /// <summary>
                /// Role starts as the invalid role and is set later by the derived constructor;
                /// time starts at the creation time passed in.
                /// </summary>
                protected EntityData(ID<IEntity> id, Time creationTime, IWorld world, EntityType entityType)
                {
                    mId = id;
                    mType = entityType;
                    World = world;
                    mComponents = new ChangeableComponentManager(this);
                    // Subscribes to data pushed into the component manager, so that received
                    // update chunks move this entity's clock forward.
                    mComponents.OnReceiveData += OnReceiveData;

                    mEntityRole = new EntityRoleComponent(this, BattleTopology.PlayerRole.InvalidRole);
                    mEntityTime = new EntityTimeComponent(this, creationTime, world);
                    mCoreEntity = new EntityCoreComponent(this);
                }

                #region components
                public ChangeableComponentManager ChangeableComponents { get { return mComponents; } }
                // core components
                public EntityCoreComponent CoreComponent { get { return mCoreEntity; } }
                public EntityTimeComponent TimeComponent { get { return mEntityTime; } }
                public EntityRoleComponent RoleComponent { get { return mEntityRole; } }
                #endregion

                public IChangeableComponentManager ChangeableComponentManager
				{
					get { return mComponents; }
				}

                protected IWorld World { get; private set; }
                public IEntity TrustedOwner { get; protected set; }
                public IEntity UntrustedOwner { get; protected set; }
                public BattleTopology.PlayerRole ControlledBy { get { return mEntityRole.Role; } }

                /// <summary>
                /// Stores the listener and wires the core component; derived records call this base
                /// first and then wire their own components.
                /// </summary>
                public virtual void SetComponentEventListener(IEntityEventListener eventListener)
                {
                    mEventListener = eventListener;
                    mCoreEntity.SetOnChangeCallback(eventListener.RefreshComponent);
                }

                /// <summary>
                /// Does no teardown work itself; it only asserts that the core component reports
                /// itself ready, which EntityRepositorySource.Remove relies on when it calls this.
                /// </summary>
                public void Destroy()
                {
                    DBG.Diagnostics.Assert(mCoreEntity.IsReadyForDestroy);
                }

                /// <summary>
                /// Any mode other than ItemChanged advances entity time by the chunk length, so a
                /// single item change never moves the clock.
                /// </summary>
                private void OnReceiveData(LogicMessages.EntityUpdateMessage.UpdateMode updateMode, DeltaTime chunkLength, byte[] data)
                {
                    if (updateMode != LogicMessages.EntityUpdateMessage.UpdateMode.ItemChanged)
                    {
                        mEntityTime.Advance(chunkLength);
                    }
                }

                #region Binary serialization

                public abstract LogicMessage SerializeStaticData();

                #endregion Binary serialization

                public ID<IEntity> Id { get { return mId; } }
                public EntityType EntityType { get { return mType; } }
                public ID<IMovementUser> CollisionCacheId { get { return mCollisionCacheId; } }
            }

            /// <summary>
            /// Data record of a unit. It builds the unit's components from static creation data and
            /// registers the unit in the world's movement system.
            /// </summary>
            protected class UnitData : EntityData, IUnitData
            {
                // components
                protected RegularPositionComponent mPosition;
                protected UnitClassTypeComponent mClassTypeData;
                protected UnitModelComponent mModelData;
                protected UnitAnimationStateComponent mAnimationState;
                protected UnitParamSetComponent mParamSet;
                protected UnitHealthComponent mHealthData;
                protected UnitSpeedComponent mSpeedData;
                protected AbilitySetComponent mAbilitySet;
                protected VisualObjectSetComponent mVisualObjectSet;
                protected RuneSetComponent mRunesData;
                protected AggroComponent mAggro;
                protected AutoattackAimComponent mAutoattackAim;
                // controls
                protected UnitControlComponent mControl;

                private IUnit mTrustedOwner;
                private IUnit mUntrusedOwner;

                public UnitData(ID<IEntity> id, Time creationTime, IUnitDataProviderStatic unitData, IWorld world)
                    : base(id, creationTime, world, EntityType.Unit)
                {
                    // Units of an Unmovable class get a position component that cannot move;
                    // everything else gets the regular one.
                    if (unitData.ClassType.Matches(UnitClassMask.Unmovable))
                        mPosition = new UnmovablePositionComponent(this, mEntityTime, world);
                    else
                        mPosition = new RegularPositionComponent(this, mEntityTime, world);

                    mClassTypeData = new UnitClassTypeComponent(this);
                    mModelData = new UnitModelComponent(this);
                    mParamSet = new UnitParamSetComponent(this, unitData);
                    mHealthData = new UnitHealthComponent(this);
                    mSpeedData = new UnitSpeedComponent(this);
                    mVisualObjectSet = new VisualObjectSetComponent(this);
                    // The animation state gets the speed component so it can read the unit's speed
                    // values.
                    mAnimationState = new UnitAnimationStateComponent(this, mSpeedData);
                    mRunesData = new RuneSetComponent(this);
                    mAggro = new AggroComponent(this);
                    mAutoattackAim = new AutoattackAimComponent(this);

                    mControl = new UnitControlComponent(this);

                    // Puts the position component into its starting state before the static setup
                    // runs; OnConstructInit later resets it again to a real position and rotation.
                    mPosition.Reset();

                    // Runs last because it needs the role, class, model and rune components
                    // created above, and it is what builds mAbilitySet.
                    StaticSetup(unitData);
                }

                #region components
                public RegularPositionComponent PositionComponent { get { return mPosition; } }
                public UnitClassTypeComponent ClassTypeComponent { get { return mClassTypeData; } }
                public UnitModelComponent ModelComponent { get { return mModelData; } }
                public UnitAnimationStateComponent AnimationStateComponent { get { return mAnimationState; } }
                public UnitParamSetComponent UnitParametersComponent { get { return mParamSet; } }
                public UnitHealthComponent HealthComponent { get { return mHealthData; } }
                public UnitSpeedComponent SpeedComponent { get { return mSpeedData; } }
                public AbilitySetComponent AbilitiesComponent { get { return mAbilitySet; } }
                public VisualObjectSetComponent VisualObjectsComponent { get { return mVisualObjectSet; } }
                public RuneSetComponent RunesComponent { get { return mRunesData; } }
                public AggroComponent Aggro { get { return mAggro; } }
                public AutoattackAimComponent AutoattackAim { get { return mAutoattackAim; } }

                public UnitControlComponent ControlComponent { get { return mControl; } }
                #endregion

                /// <summary>
                /// Same double write as in DispatchData: the typed field and the base IEntity owner
                /// always hold the same unit.
                /// </summary>
                public IUnit TrustedOwner
                {
                    get { return mTrustedOwner; }
                    set { mTrustedOwner = value; base.TrustedOwner = value; }
                }

                public IUnit UntrustedOwner
                {
                    get { return mUntrusedOwner; }
                    set { mUntrusedOwner = value; base.UntrustedOwner = value; }
                }

                /// <summary>
                /// Copies role, class, description id and runes from the static data, then builds
                /// the ability set, which receives the rune component so abilities can consult
                /// active runes.
                /// </summary>
                protected void StaticSetup(IUnitDataProviderStatic unitData)
                {
                    if (unitData != null)
                    {
                        mEntityRole.Role = unitData.Role;
                        mClassTypeData.ClassType = unitData.ClassType;
                        mModelData.DescriptionId = unitData.DescriptionId;
                        mRunesData.InitActiveRunes(unitData, World);
                    }

                    // The flag passed after the rune component is true unless the unit is a hero;
                    // it is computed before mAbilitySet exists, so SetComponentEventListener must
                    // only run after construction.
                    mAbilitySet = new AbilitySetComponent(
                        this,
                        World,
                        unitData != null ? unitData.Abilities : null,
                        mRunesData,
                        (unitData == null || !unitData.ClassType.Matches(UnitClassType.Hero)),
                        unitData.SummonersPowerId);
                }

                /// <summary>
                /// Routes the change callbacks of the unit's components to the listener, after the
                /// base has wired the core component.
                /// </summary>
                public override void SetComponentEventListener(IEntityEventListener eventListener)
                {
                    base.SetComponentEventListener(eventListener);

                    mPosition.SetOnChangeCallback(eventListener.RefreshComponent);
                    mClassTypeData.SetOnChangeCallback(eventListener.RefreshComponent);
                    mModelData.SetOnChangeCallback(eventListener.RefreshComponent);
                    mAnimationState.SetOnChangeCallback(eventListener.RefreshComponent);
                    mParamSet.SetOnChangeCallback(eventListener.RefreshComponent);
                    mHealthData.SetOnChangeCallback(eventListener.RefreshComponent);
                    mSpeedData.SetOnChangeCallback(eventListener.RefreshComponent);
                    mVisualObjectSet.SetOnChangeCallback(eventListener.RefreshComponent);
                    mAbilitySet.SetOnChangeCallback(eventListener.RefreshComponent);
                    mAggro.SetOnChangeCallback(eventListener.RefreshComponent);
                    mAutoattackAim.SetOnChangeCallback(eventListener.RefreshComponent);
                }

                public Vector Position { get { return mPosition.Position; } }
                public Vector Direction { get { return mPosition.MoveDirection; } }
                public bool IsAlive { get { return mHealthData.IsAlive; } }
                public BattleTopology.PlayerRole Role { get { return mEntityRole.Role; } }
                public UnitClassValue ClassType { get { return mClassTypeData.ClassType; } }
                public Int16 DescriptionId { get { return mModelData.DescriptionId; } }
                public Int16 SkinId { get { return 0; } }
                public UnitAnimState State { get { return mAnimationState.CurState_OBSOLETE; } }
                public string AnimationName { get { return mAnimationState.AnimationName; } }
                public float AnimationSpeed { get { return mAnimationState.Speed; } }
                public float Size { get { return mModelData.Size; } }
                public float VisibilityRadius { get { return mModelData.VisibilityRadius; } }
                public int Health { get { return mHealthData.Health; } }
                public int MaxHealth { get { return mHealthData.MaxHealth; } }
                public float Speed { get { return mSpeedData.Speed; } }
                public float AttackSpeed { get { return mSpeedData.AttackSpeed; } }
                public IAbilitySet AbilitySet { get { return mAbilitySet.Set; } }
                public IUnitParams UnitParams { get { return mParamSet; } }

                public bool CanBeTargetFor(BattleTopology.PlayerRole role) { return mParamSet.CanBeTargetFor(role); }
                public bool IsControlledBy(BattleTopology.PlayerRole role) { return ControlledBy == role; }

                /// <summary>
                /// Part of the current world tick that lies at or after the unit's own time; the
                /// unit is idle from where its clock stands up to the tick end.
                /// </summary>
                public TimeSpan CurrentIdlePeriod
                {
                    get
                    {
                        Time unittime = mEntityTime.Time;

                        // Example: tick 10 to 20 and unit time 14 gives 14 to 20; unit time 6 is
                        // clamped to 10, giving 10 to 20; unit time 20 or later gives Empty.
                        if (unittime < World.TickEnd)
                        {
                            var calctime = Time.Max(unittime, World.TickStart);
                            return new TimeSpan(calctime, World.TickEnd);
                        }

                        return TimeSpan.Empty;
                    }
                }

                /// <summary>
                /// Creation message carries the id, the current time, role, class, description id,
                /// skin id, the ability set data, the raw active rune bytes and the summoner's
                /// power id.
                /// </summary>
                public override LogicMessage SerializeStaticData()
                {
                    return LogicMessages.UnitCreateMessage.Construct(Id, TimeComponent.Time, Role, ClassType, DescriptionId, SkinId/*stub*/, mAbilitySet.Set.AbilitiySetData, mRunesData.ActiveRunesData, mAbilitySet.Set.SummonersPowerId);
                }

                /// <summary>
                /// Applies dynamic creation data: it resets position and rotation first, so
                /// InitParams registers the movement user at the new position rather than the old
                /// one.
                /// </summary>
                public void OnConstructInit(UnitDataDynamic unitData)
                {
                    DBG.Diagnostics.Assert(unitData != null);
                    if (unitData != null)
                    {
                        mPosition.Reset(unitData.Position, unitData.Rotation);
                        InitParams(unitData.UnitParams);
                    }
                }

                /// <summary>
                /// Sets model id, logic size and visibility radius, then re-registers the unit with
                /// the movement system using its team, that size and its current position.
                /// </summary>
                public void InitParams(IInitUnitParams unitParams)
                {
                    mModelData.DescriptionId = unitParams.DescriptionId;
                    mModelData.Size = unitParams.UnitLogicSize;
                    mModelData.VisibilityRadius = unitParams.VisibilityRadius;

                    // Removing the previous registration first keeps one movement user per unit
                    // when parameters are applied more than once.
                    if (mCollisionCacheId.IsValid)
                    {
                        World.Movement.RemoveUser(mCollisionCacheId);
                    }

                    // The returned handle replaces the old one and is what CollisionCacheId
                    // reports.
                    mCollisionCacheId = World.Movement.AddUser(Role.TeamId, unitParams.UnitLogicSize, mPosition.Position);
                }

                public bool IsInBush { get { return UnitParams.IsInBush; } }
            }
            #endregion Domain data

            /// <summary>
            /// Base wrapper that exposes an EntityData record through the entity interface; derived
            /// wrappers supply ticking, world type, destroy readiness and spatial data.
            /// </summary>
            protected abstract class EntityWrapper : IEntityImpl
            {
                private EntityData mData;

                protected EntityWrapper(EntityData data)
                {
                    mData = data;
                }

                public IEntityData Data { get { return mData; } }

                public abstract bool IsReadyToDestroy { get; }
                protected virtual void OnCreated() { }
                protected virtual void OnDestroying() { }

                public abstract void Tick();

                /// <summary>
                /// Forwards an update chunk to the record's component manager, the same manager
                /// whose OnReceiveData event the record subscribes to in its constructor.
                /// </summary>
                public void PushData(LogicMessages.EntityUpdateMessage.UpdateMode updateMode, DeltaTime chunkLength, byte[] data)
                {
                    mData.ChangeableComponents.PushData(updateMode, chunkLength, data);
                }

                public abstract WorldType InWorld { get; }

                /// <summary>
                /// Runs the OnDestroying hook; EntityRepository.DoRemove calls this before raising
                /// OnBeforeRemove and before Destroy.
                /// </summary>
                public void PrepareForDestroy()
                {
                    OnDestroying();
                }

                public void Destroy()
                {
                }

                public ID<IEntity> Id { get { return mData.Id; } }
                public EntityType EntityType { get { return mData.EntityType; } }
                public ID<IMovementUser> CollisionCacheId { get { return mData.CollisionCacheId; } }

                #region components
                public IEntityCoreComponent CoreComponent { get { return mData.CoreComponent; } }
                public IEntityTimeComponent TimeComponent { get { return mData.TimeComponent; } }
                public IEntityRoleComponent RoleComponent { get { return mData.RoleComponent; } }
                public IChangeableComponentManager ChangeableComponents { get { return mData.ChangeableComponents; } }
                #endregion

                #region spatial properties
                public abstract Vector Position { get; }
                public abstract Vector Direction { get; }
                public abstract IInterpolatedPosition Interpolation { get; }
                #endregion
            }

            /// <summary>
            /// Keeps raw data records in both a list and an id map, with add and remove events;
            /// EntityRepository keeps its wrappers in a separate collection built over this one.
            /// </summary>
            protected abstract class EntityRepositorySource<ITEntityData, TEntityData> : IEntityRepositorySource<ITEntityData>
                where ITEntityData : IEntityData
                where TEntityData : EntityData, ITEntityData
            {
                /// <summary>
                /// Holds the same records as mMap; every change below updates both together.
                /// </summary>
                private readonly List<TEntityData> mEntities = new List<TEntityData>();
                private readonly Dictionary<ID<IEntity>, TEntityData> mMap = new Dictionary<ID<IEntity>, TEntityData>();

                protected EntityRepositorySource()
                {
                }

                ITEntityData IEntityRepositorySource<ITEntityData>.FindData(ID<IEntity> id)
                {
                    return FindData(id);
                }

                /// <summary>
                /// An invalid id or an unknown id does nothing; otherwise listeners are told first,
                /// then the record's Destroy assertion runs, then the record leaves both
                /// collections.
                /// </summary>
                public void Remove(ID<IEntity> id)
                {
                    if (id.IsValid)
                    {
                        TEntityData entity;

                        if (mMap.TryGetValue(id, out entity))
                        {
                            if (OnBeforeRemove != null)
                            {
                                OnBeforeRemove(entity);
                            }

                            entity.Destroy();

                            mEntities.Remove(entity);
                            mMap.Remove(id);
                        }
                    }
                }

                /// <summary>
                /// Drops every record, telling OnBeforeRemove of each; the battle is over, so
                /// they are not asked to be ready for destruction.
                /// </summary>
                public void ClearAll()
                {
                    if (OnBeforeRemove != null)
                    {
                        // Iterates a copy, so a handler can touch the repository without breaking
                        // the enumeration.
                        foreach (var entity in mEntities.ToArray())
                        {
                            OnBeforeRemove(entity);
                        }
                    }
                    mEntities.Clear();
                    mMap.Clear();
                }

                /// <summary>
                /// Stores the record under its id and tells OnAdded; the id must not be present.
                /// </summary>
                public void Add(TEntityData entity)
                {
                    mEntities.Add(entity);
                    mMap.Add(entity.Id, entity);
                    if (OnAdded != null)
                    {
                        OnAdded(entity);
                    }
                }

                /// <summary>
                /// Returns null for an unknown id rather than throwing.
                /// </summary>
                public TEntityData FindData(ID<IEntity> id)
                {
                    TEntityData result = null;
                    mMap.TryGetValue(id, out result);
                    return result;
                }

                public event System.Action<ITEntityData> OnAdded;
                public event System.Action<ITEntityData> OnBeforeRemove;
            }

            /// <summary>
            /// Keeps the wrapper objects for one kind of entity, building each over a data record
            /// taken from or added to its source, and keeps an interface list, an implementation
            /// list and an id map in step.
            /// </summary>
            protected abstract class EntityRepository<ITEntity, ITEntityData, TEntity, TEntityImpl> 
                : IEntityRepository, IEntityEnumerator<TEntityImpl>
                where ITEntity : IEntity
                where ITEntityData : IEntityData
                where TEntity : EntityData, ITEntityData
                where TEntityImpl : IEntityImpl, ITEntity
            {
                private EntityRepositorySource<ITEntityData, TEntity> mBaseRepository;
                private List<ITEntity> mEntities = new List<ITEntity>();
                /// <summary>
                /// Read-only view over mEntities; it follows later changes to that list without
                /// being rebuilt.
                /// </summary>
                protected ReadOnlyCollection<ITEntity> mEntitiesView;
                private List<TEntityImpl> mEntitiesImpl = new List<TEntityImpl>();
                protected ReadOnlyCollection<TEntityImpl> mEntitiesViewImpl;
                private Dictionary<ID<IEntity>, TEntityImpl> mMap = new Dictionary<ID<IEntity>, TEntityImpl>();

                /// <summary>
                /// Both read-only views are created once here and stay valid for the repository's
                /// lifetime.
                /// </summary>
                public EntityRepository(EntityRepositorySource<ITEntityData, TEntity> source)
                {
                    mBaseRepository = source;
                    mEntitiesView = new ReadOnlyCollection<ITEntity>(mEntities);
                    mEntitiesViewImpl = new ReadOnlyCollection<TEntityImpl>(mEntitiesImpl);
                }

                protected abstract TEntity ConstructBaseEntity(ID<IEntity> id);
                protected abstract TEntityImpl ConstructEntityImpl(TEntity baseEntity);

                /// <summary>
                /// Returns the default value, null for reference types, when no wrapper has this
                /// id.
                /// </summary>
                public TEntityImpl Find(ID<IEntity> id)
                {
                    TEntityImpl result = default(TEntityImpl);
                    mMap.TryGetValue(id, out result);
                    return result;
                }

                public ReadOnlyCollection<TEntityImpl> All { get { return mEntitiesViewImpl; } }

                /// <summary>
                /// Removes every wrapper without touching the source, so the data records stay in
                /// the source.
                /// </summary>
                public void ClearAll()
                {
                    // Ids are collected into a pooled list first, because DoRemove reorders and
                    // shrinks mEntitiesImpl and would upset an index loop over it.
                    var eraseList = Lists<ID<IEntity>>.Allocate();
                    for (int i = 0; i < mEntitiesImpl.Count; ++i)
                    {
                        eraseList.Add(mEntitiesImpl[i].Id);
                    }
                    for (int i = 0; i < eraseList.Count; ++i)
                    {
                        DoRemove(eraseList[i], false);
                    }
                    Lists<ID<IEntity>>.Free(ref eraseList);
                }

                /// <summary>
                /// Removes only wrappers that report themselves ready to destroy; removeSource
                /// decides whether their data records leave the source too.
                /// </summary>
                public void ClearDestroyed(bool removeSource)
                {
                    var eraseList = Lists<ID<IEntity>>.Allocate();
                    for (int i = 0; i < mEntitiesImpl.Count; ++i)
                    {
                        if (mEntitiesImpl[i].IsReadyToDestroy)
                            eraseList.Add(mEntitiesImpl[i].Id);
                    }
                    for (int i = 0; i < eraseList.Count; ++i)
                    {
                        DoRemove(eraseList[i], removeSource);
                    }
                    Lists<ID<IEntity>>.Free(ref eraseList);
                }

                public event System.Action<TEntityImpl> OnAdded;
                public event System.Action<TEntityImpl> OnBeforeRemove;

                public bool Remove(ID<IEntity> id, bool removeSource)
                {
                    return DoRemove(id, removeSource) != null;
                }

                /// <summary>
                /// Returns the removed wrapper, or the default when the id was not in the map.
                /// </summary>
                protected TEntityImpl DoRemove(ID<IEntity> id, bool removeSource)
                {
                    TEntityImpl removedEntity = default(TEntityImpl);

                    // The map entry goes first, then a linear search finds the same wrapper in the
                    // lists.
                    if (mMap.Remove(id))
                    {
                        for (int i = 0; i < mEntitiesImpl.Count; ++i)
                        {
                            if (mEntitiesImpl[i].Id == id)
                            {
                                removedEntity = mEntitiesImpl[i];

                                // Order matters: the OnDestroying hook runs, then listeners see
                                // the wrapper while it is still in the lists, and only then is
                                // Destroy called and the wrapper unlinked.
                                removedEntity.PrepareForDestroy();
                                if (OnBeforeRemove != null)
                                {
                                    OnBeforeRemove(removedEntity);
                                }
                                removedEntity.Destroy();

                                // Swap-remove: the last element fills the gap, keeping removal
                                // constant time but not order; removing A from [A, B, C] leaves
                                // [C, B]. Both lists are changed at the same index, so they stay
                                // parallel.
                                mEntitiesImpl[i] = mEntitiesImpl[mEntitiesImpl.Count - 1];
                                mEntitiesImpl.RemoveAt(mEntitiesImpl.Count - 1);

                                mEntities[i] = mEntities[mEntities.Count - 1];
                                mEntities.RemoveAt(mEntities.Count - 1);

                                // The source removal raises the source's own OnBeforeRemove and
                                // runs the data record's Destroy assertion.
                                if (removeSource)
                                {
                                    mBaseRepository.Remove(removedEntity.Id);
                                }

                                break;
                            }
                        }

                        DBG.Diagnostics.Assert(removedEntity != null);
                    }

                    return removedEntity;
                }

                /// <summary>
                /// Builds a wrapper for the id, reusing the data record already in the source or
                /// else constructing one and adding it there; returns the default when no record
                /// can be had.
                /// </summary>
                protected TEntityImpl DoConstruct(ID<IEntity> id)
                {
                    TEntity newEntityData = mBaseRepository.FindData(id);

                    // Adding a freshly built record here raises the source's OnAdded before the
                    // wrapper exists.
                    if (newEntityData == null)
                    {
                        newEntityData = ConstructBaseEntity(id);
                        if (newEntityData != null)
                        {
                            mBaseRepository.Add(newEntityData);
                        }
                    }

                    TEntityImpl newEntity = default(TEntityImpl);

                    if (newEntityData != null)
                    {
                        newEntity = ConstructEntityImpl(newEntityData);

                        mEntities.Add(newEntity);
                        mEntitiesImpl.Add(newEntity);
                        // Dictionary.Add throws if a wrapper with this id is already stored, so
                        // each id may be constructed only once while present.
                        mMap.Add(id, newEntity);
                    }

                    // OnAdded is raised only once the wrapper is in all three collections.
                    if (newEntity != null)
                    {
                        if (OnAdded != null)
                        {
                            OnAdded(newEntity);
                        }
                    }

                    return newEntity;
                }

                /// <summary>
                /// Adds an already built wrapper and its record; unlike DoConstruct it raises no
                /// OnAdded here, and a record already in the source makes the source's Add throw on
                /// the duplicate id.
                /// </summary>
                protected bool DoAppend(TEntityImpl entity)
                {
                    DBG.Diagnostics.Assert(entity != null && entity.Data != null);
                    if (entity != null && entity.Data != null)
                    {
                        mBaseRepository.Add(entity.Data as TEntity);
                        mEntities.Add(entity);
                        mEntitiesImpl.Add(entity);
                        mMap.Add(entity.Id, entity);
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// Number of wrappers held; records left in the source after removal are not
                /// counted.
                /// </summary>
                public int Count()
                {
                    return mEntitiesImpl.Count;
                }
            }

            protected partial class UnitRepositorySource : EntityRepositorySource<IUnitData, UnitData>, IUnitRepositorySource
            {
                public UnitRepositorySource()
                {
                }
            }

            /// <summary>
            /// Base wrapper for dispatches; it reads position, endpoints and progress from the
            /// DispatchData record and leaves the progress speed to derived types.
            /// </summary>
            protected abstract class DispatchWrapper : EntityWrapper, IBaseDispatchImpl
            {
                private readonly DispatchData mData;

                public abstract float ProgressSpeed { get; }

                /// <summary>
                /// Effect resource data, built on first access of EffectData.
                /// </summary>
                private DispatchResData mEffectData;

                protected DispatchWrapper(DispatchData data)
                    : base(data)
                {
                    mData = data;
                }

                public DispatchData Data { get { return mData; } }

                public BattleTopology.PlayerRole Role 
                {
                    get
                    {
                        DBG.Diagnostics.Assert(false, "Not implemented");
                        return BattleTopology.PlayerRole.InvalidRole;
                    }
                }

                public override Vector Position { get { return mData.Position; } }
                public override Vector Direction { get { return mData.Direction; } }
                public Common.ResourceID EffectId { get { return mData.EffectId; } }
                public IDispatchResData EffectData
                {
                    get
                    {
                        // Built through the resource factory from the effect id and cached; if the
                        // build yields null, the next access tries again.
                        if (mEffectData == null)
                        {
                            mEffectData = Common.ResourceFactory.Instance.Build<Common.DispatchResData>(EffectId);    
                        }

                        return mEffectData;
                    }
                }
                public UniversalTarget From { get { return mData.From; } }
                public UniversalTarget To { get { return mData.To; } }
                /// <summary>
                /// Virtual so a derived wrapper can report progress other than the record's stored
                /// value.
                /// </summary>
                public virtual float Progress { get { return mData.ProgressComponent.Progress; } }
                public IPositionComponent PositionComponent { get { return mData.PositionComponent; } }
                public IDispatchProgressComponent ProgressComponent { get { return mData.ProgressComponent; } }
            }
        }
    }
}
