/*
 * Builds server-side units and runs their life cycle: spawning, per-tick movement and time, death,
 * revival and polymorph. UnitRepository.Construct stores the creation context in fields and then
 * calls DoConstruct; its two overrides read those fields to build the UnitData and the UnitImpl,
 * and then run OnConstructInit. The UnitImpl constructor creates one component per concern,
 * registers the parameter providers with the LogicSet and hooks health, position and size events.
 * Death and revival are applied as logic impacts whose IDs the unit keeps. A revive delay is
 * finished in Tick, and every step is reported to the event notifier.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using Geom2d;

namespace Shared
{
    namespace Battle
    {
        public partial class Trusted
        {
            protected partial class EntityDomainImpl : Common.EntityDomain
            {
                /// <summary>
                /// ! only for trusted !
                /// </summary>
                public interface IUnitEventNotifier
                {
                    /// <summary>
                    /// Callbacks UnitImpl sends to its owner: on creation, on each death (with
                    /// whether the spawner timer caused it), and on revival.
                    /// </summary>
                    void OnCreated(IUnitImpl unit);
                    void OnDie(IUnitImpl unit, bool byTimer);
                    void OnRevived(IUnitImpl unit);
                }

                #region Unit Repository

                protected class UnitRepository :
                    EntityRepository<IUnit, IUnitData, UnitData, IUnitImpl>,
                    IEntityEnumerator<IUnit>, Trusted.IUnitRepository
                {
                    private readonly IServerWorld mWorld;
                    private readonly IUnitEventNotifier mNotifier;
                    /// <summary>
                    /// Creation context. Construct fills these fields just before DoConstruct, and
                    /// the two overrides below read them, so they must be set first. They keep the
                    /// last unit's data between calls.
                    /// </summary>
                    private Time mContextCreationTime;
                    private IUnitDataProviderStatic mContextStaticData;
                    private Common.UnitDataDynamic mDynamicData;
                    private IUnitSpawner mContextSpawner;
                    private ISpawnOwner mContextOwner;

                    public UnitRepository(IServerWorld world, IUnitEventNotifier eventNotifier, EntityRepositorySource<IUnitData, UnitData> baseRepository)
                        : base(baseRepository)
                    {
                        mWorld = world;
                        mNotifier = eventNotifier;
                    }

                    /// <summary>
                    /// Exposes the base repository's read-only view of the entities under the
                    /// enumerator interface.
                    /// </summary>
                    ReadOnlyCollection<IUnit> IEntityEnumerator<IUnit>.All { get { return mEntitiesView; } }
                    IUnit IEntityEnumerator<IUnit>.Find(ID<IEntity> id) { return Find(id); }

                    public IUnitImpl Construct(IUnitDataProviderStatic staticData, Common.UnitDataDynamic dynamicData, IUnitSpawner spawner, ISpawnOwner owner)
                    {
                        mContextCreationTime = mWorld.TickStart;
                        mContextStaticData = staticData;
                        mDynamicData = dynamicData;
                        mContextSpawner = spawner;
                        mContextOwner = owner;

                        // The new entity ID is made from the world, and the unit is built from the
                        // context fields set above.
                        return DoConstruct(new ID<IEntity>(mWorld));
                    }


                    protected override UnitData ConstructBaseEntity(ID<IEntity> id)
                    {
                        return new UnitData(id, mContextCreationTime, mContextStaticData, mWorld);
                    }

                    protected override IUnitImpl ConstructEntityImpl(UnitData baseEntity)
                    {
                        var unit = new UnitImpl(baseEntity, mWorld, mNotifier, mContextSpawner, mContextOwner);
                        // Runs after the UnitImpl constructor has returned, so the OnCreated
                        // listeners notified in that constructor see the unit before its level,
                        // tag and RPG parameters are set.
                        unit.OnConstructInit(mDynamicData);

                        return unit;
                    }


                    #region Interfaces

                    public IEntityEnumerator<IUnit> Interfaces { get { return this; } }

                    /// <summary>
                    /// The explicit interface events forward add and remove to the base
                    /// repository's OnAdded and OnBeforeRemove events.
                    /// </summary>
                    event Action<IUnitImpl> IUnitRepository.OnAdded
                    {
                        add { OnAdded += value; }
                        remove { OnAdded -= value; }
                    }

                    event Action<IUnitImpl> IUnitRepository.OnBeforeRemove
                    {
                        add { OnBeforeRemove += value; }
                        remove { OnBeforeRemove -= value; }
                    }

                    #endregion
                }
                #endregion

                /// <summary>
                /// Server-side unit. It owns one component per concern and, through the LogicSet,
                /// turns death, revival and invulnerability into impacts.
                /// </summary>
                protected sealed class UnitImpl : UnitWrapper, Common.IDynamicData, Common.IBaseUnitImpl, IUnitProvider, IUnitImpl
                {
                    #region fields

                    public string SkinName { get; private set; }
                    public IUnitSpawner Spawner { get; private set; }

                    /// <summary>
                    /// Squared threshold below which a move or force counts as none, about 1e-5
                    /// units in length.
                    /// </summary>
                    private const float MinMoveMagnitudeSqr = 9.9999994e-11f;

                    /// <summary>
                    /// IDs of the impacts this unit applied to itself. Invalid means none is
                    /// active, and IsActive checks the death and revive IDs.
                    /// </summary>
                    private ID<LogicImpact> mDeathImpactId = ID<LogicImpact>.Invalid;
                    private ID<LogicImpact> mReviveImpactId = ID<LogicImpact>.Invalid;
                    private ID<LogicImpact> mInvulnerableImpactId = ID<LogicImpact>.Invalid;
                    /// <summary>
                    /// Delay between revival and full activity, copied from UnitParams in
                    /// OnConstructInit. Zero revives at once.
                    /// </summary>
                    private DeltaTime mReviveTimeout = DeltaTime.Zero;
                    private Time mReviveTime = Time.Zero;

                    private readonly TrustedEntityExistenceComponent mTrustedExistence;
                    public TrustedEntityExistenceComponent Existence { get { return mTrustedExistence; } }


                    private readonly TrustedSynchronizerComponent mTrustedSynchronizer;
                    public TrustedSynchronizerComponent Synchronizer { get { return mTrustedSynchronizer; } }

                    private readonly TrustedUnitPositionComponent mTrustedUnitPosition;
                    private readonly TrustedVisualObjectSetComponent mTrustedFxObjectSet;

                    private readonly TrustedUnitParamSetComponent mTrustedParamSet;

                    private readonly TrustedUnitDefenseComponent mTrustedDefenseData;

                    private readonly TrustedUnitSpeedComponent mTrustedSpeedData;

                    private readonly TrustedUnitAttackComponent mTrustedAttackData;

                    private readonly TrustedUnitAbilityComponent mTrustedAbilityData;

                    private readonly TrustedSpawnerControllerComponent mTrustedSpawnerController;

                    private readonly TrustedUnitTagComponent mTrustedUnitTag;

                    private readonly TrustedAbilitySetComponent mTrustedAbilitySetData;

                    private readonly TrustedStrategyComponent mTrustedStrategy;
                    private readonly TruistedAutoattackAimComponent mTrustedAutoattackAim;

                    #endregion

                    public UnitImpl(UnitData baseUnitData, IServerWorld world, IUnitEventNotifier eventNotifier,
                        IUnitSpawner spawner, ISpawnOwner spawnOwner)
                        : base(baseUnitData)
                    {
                        {
                            var desc = world.Descriptions.GetUnitDescription(baseUnitData.DescriptionId);
                            // Falls back to the skin name "Default" when the description ID is not
                            // found.
                            SkinName = desc != null ? desc.SkinName(baseUnitData.SkinId) : "Default";
                        }

                        
                        // Set before any component is built, so components created below find the
                        // owner already on the data.
                        baseUnitData.TrustedOwner = this;
                        var data = this.Data;
                        

                        // Units start as respawnable. KillMe can change this before death handling
                        // reads it.
                        mRespawnable = true;
                        mWorld = world;
                        Spawner = spawner;

                        // A spawner controller exists only for units with a spawn owner.
                        // TrustedSpawnerController returns null otherwise, and Tick and
                        // OnConstructInit check for that.
                        if (spawnOwner != null)
                        {
                            mTrustedSpawnerController = new TrustedSpawnerControllerComponent(Data, mWorld, spawnOwner);
                            mTrustedSpawnerController.OnDieByTimer += OnDieByTimer;
                        }

                        mTrustedUnitTag = new TrustedUnitTagComponent(data);


                        mTrustedExistence = new TrustedEntityExistenceComponent(data.CoreComponent);

                        mTrustedSynchronizer = new TrustedUnitSynchronizerComponent(this, data.ChangeableComponents, world);
                        mTrustedUnitPosition = new TrustedUnitPositionComponent(data, data.PositionComponent, data.ModelComponent, mWorld);
                        mTrustedFxObjectSet = new TrustedVisualObjectSetComponent(data, data.VisualObjectsComponent);

                        mLogicSet = new LogicSet(this, mWorld);

                        mTrustedParamSet = new TrustedUnitParamSetComponent(data.UnitParametersComponent, data.AnimationStateComponent, data.SpeedComponent, mWorld, this);
                        mTrustedDefenseData = new TrustedUnitDefenseComponent(data.HealthComponent, mLogicSet, data.UnitParametersComponent, mWorld);
                        mTrustedSpeedData = new TrustedUnitSpeedComponent(data.SpeedComponent);
                        mTrustedAttackData = new TrustedUnitAttackComponent(this, world);
                        mTrustedAbilityData = new TrustedUnitAbilityComponent(this);
                        mTrustedAbilitySetData = new TrustedAbilitySetComponent(this, data.AbilitiesComponent, mTrustedSpeedData, mTrustedAbilityData, mWorld);

                        mTrustedStrategy = new TrustedStrategyComponent(this);
                        mTrustedAutoattackAim = new TruistedAutoattackAimComponent(this, Data.AutoattackAim, Data.AbilitiesComponent, mWorld);

                        // Only these seven components give unit parameters to the LogicSet. The
                        // tag, FX set and autoattack aim are not registered.
                        mLogicSet.AddUnitParamsFromProvider(mTrustedParamSet);
                        mLogicSet.AddUnitParamsFromProvider(mTrustedDefenseData);
                        mLogicSet.AddUnitParamsFromProvider(mTrustedSpeedData);
                        mLogicSet.AddUnitParamsFromProvider(mTrustedAttackData);
                        mLogicSet.AddUnitParamsFromProvider(mTrustedAbilityData);
                        mLogicSet.AddUnitParamsFromProvider(mTrustedAbilitySetData);
                        mLogicSet.AddUnitParamsFromProvider(mTrustedStrategy);

                        // Health drives death and revival: OnDieReviveByHealth is the common path
                        // into OnDie and OnRevive.
                        data.HealthComponent.OnDieRevive += OnDieReviveByHealth;
                        mEventNotifier = eventNotifier;

                        // Collision geometry starts at the current size. The two handlers below
                        // keep its position and size in step with the data.
                        mGeometry = mWorld.GeometrySelectorCore.CreateObject(Data.Size, this);

                        data.PositionComponent.PositionChanged += ChnagePosition;
                        data.ModelComponent.SizeChanged += ChangeSize;

                        // Called last, so the resource is acquired and listeners are notified only
                        // after every component exists.
                        OnCreated();
                    }

                    /// <summary>
                    /// Returns the same instance rather than a copy.
                    /// </summary>
                    Common.IDynamicData Common.IDynamicData.Clone() { return this; }


                    #region interface TO SYNCER

                    Trusted.ITrustedSynchronizerComponent IUnitImpl.Synchronizer { get { return mTrustedSynchronizer; } }
                    Trusted.ITrustedEntityExistenceComponent IUnitImpl.Existence { get { return mTrustedExistence; } }

                    #endregion

                    ID<IEntity> IUnitProvider.UnitId { get { return Id; } }
                    IUnitImpl IUnitProvider.Unit { get { return this; } }

                    #region Trusted Interface

                    public ITrustedUnitParams TrustedUnitParams { get { return mTrustedParamSet; } }

                    public ITrustedUnitDefense TrustedUnitDefense { get { return mTrustedDefenseData; } }

                    public ITrustedUnitSpeed TrustedUnitSpeed { get { return mTrustedSpeedData; } }

                    public ITrustedUnitAttack TrustedUnitAttack { get { return mTrustedAttackData; } }

                    public ITrustedUnitAbility TrustedUnitAbility { get { return mTrustedAbilityData; } }

                    public ITrustedSpawnerController TrustedSpawnerController { get { return mTrustedSpawnerController; } }

                    public ITrustedUnitTag TrustedUnitTag { get { return mTrustedUnitTag; } }

                    public ITrustedAbilitySet TrustedAbilitySet { get { return mTrustedAbilitySetData; } }

                    public ITrustedStrategyComponent TrustedStrategy { get { return mTrustedStrategy; } }

                    public IUnitLogicSet LogicSet
                    {
                        get { return mLogicSet; }
                    }

                    /// <summary>
                    /// The trusted unit is itself the IUnit, so the untrusted view is this object.
                    /// </summary>
                    public IUnit UnitUntrusted { get { return this; } }

                    #endregion

                    private readonly LogicSet mLogicSet;

                    private readonly IServerWorld mWorld;
                    private readonly IUnitEventNotifier mEventNotifier;

                    private bool mRespawnable;

                    private CircleObject<IUnitImpl> mGeometry;

                    private Common.ResourcesUsageCollector.IResourceRef mUnitResource;

                    private int mLevel;

                    private PolymorphState mPolymorphState;

                    /// <summary>
                    /// Records a polymorph: the description to restore, the one applied, and the
                    /// death animation to use meanwhile.
                    /// </summary>
                    private class PolymorphState
                    {
                        public readonly byte DeathAnimId = AnimationHelper.ID_DEATH;
                        public readonly short DescriptionID = -1;
                        public readonly short PrevDescriptionID = -1;

                        public PolymorphState(short prevDescriptionID, short descriptionID, byte deathAnim)
                        {
                            PrevDescriptionID = prevDescriptionID;
                            DescriptionID = descriptionID;
                            // A deathAnim of 0 keeps the default ID_DEATH.
                            if (deathAnim != 0)
                            {
                                DeathAnimId = deathAnim;
                            }
                        }
                    }

                    public int Level { get { return mLevel; } }
                    /// <summary>
                    /// A unit is only active when it is alive and neither a death impact nor a
                    /// pending revive impact is in place, so it stays inactive for the whole revive
                    /// timeout.
                    /// </summary>
                    public bool IsActive { get { return IsAlive && !mDeathImpactId.IsValid && !mReviveImpactId.IsValid; } }
                    public override WorldType InWorld { get { return WorldType.Trusted; } }

                    private void ChnagePosition(Vector position)
                    {
                        mGeometry.Position = position;
                    }

                    private void ChangeSize(float size)
                    {
                        mGeometry.Size = size;
                    }

                    protected override void OnCreated()
                    {
                        // Keeps a usage reference for this description tagged "SPAWN".
                        // OnDestroying releases it.
                        mUnitResource = mWorld.ResourcesUsageCollector.ResourceUnit(DescriptionId).AcquireBy(DescriptionId, "SPAWN");

                        base.OnCreated();
                        mEventNotifier.OnCreated(this);
                    }

                    protected override void OnDestroying()
                    {
                        // The steps undo construction: release the resource, unhook position
                        // updates, destroy the geometry and mark the core as destroyed. Then the
                        // strategy is freed and all impacts are removed before the base teardown.
                        mUnitResource.Release();
                        mUnitResource = null;

                        Data.PositionComponent.PositionChanged -= ChnagePosition;

                        mGeometry.Destroy();

                        Data.CoreComponent.MarkAsDestroyed();

                        mTrustedStrategy.Free();
                        mLogicSet.RemoveAllImpacts();
                        base.OnDestroying();
                    }

                    public override IInterpolatedPosition Interpolation { get { return null; } }
                    public override bool IsReadyToDestroy { get { return Existence.IsReadyToDestroy; } }

                    #region Ticks

                    public override void Tick()
                    {
                        // Finishes a delayed revival. Example: revived at t=10 with a 3 s timeout,
                        // mReviveTime is 13, and the first tick starting at 13 or later removes
                        // the impact and calls FinallyRevived.
                        if (mReviveImpactId.IsValid &&
                            mWorld.TickStart >= mReviveTime)
                        {
                            mLogicSet.RemoveImpact(mReviveImpactId);
                            mReviveImpactId = ID<LogicImpact>.Invalid;
                            mReviveTime = Time.Zero;
                            FinallyRevived();
                        }

                        // Read before the force move below, so the idle animation choice reflects
                        // movement requested before this tick.
                        var isMoving = Data.PositionComponent.HasMovements;

                        var owner = Data.ControlledBy;
                        var clientDB = mWorld.ClientDB;
                        // A connected owner's unit follows that client's last tick end. Otherwise
                        // it follows the world's tick end.
                        var clientTime = clientDB.IsConnected(owner) ? clientDB.GetLastTickEnd(owner) : mWorld.TickEnd;

                        // Moves the unit by forces alone up to the client time. After that the
                        // time component is advanced, and only ever forward.
                        TryMoveByForceTillTime(clientTime);

                        if (clientTime > Data.TimeComponent.Time)
                        {
                            Data.TimeComponent.Advance(clientTime);
                        }

                        // Abilities and autoattack aim are ticked on every tick, alive or dead.
                        // The spawner controller is ticked only for living units that have one.
                        mTrustedAbilitySetData.Tick();
                        mTrustedAutoattackAim.Tick();

                        if (!isMoving)
                        {
                            Data.AnimationStateComponent.TrySetIdle();
                        }

                        if (mTrustedSpawnerController != null && IsAlive)
                        {
                            mTrustedSpawnerController.Tick();
                        }

                        mTrustedFxObjectSet.Tick();
                    }

                    private bool TryMoveByForceTillTime(Time clientTime)
                    {
                        if (IsAlive)
                        {
                            // Covers only the gap from the unit's own time to clientTime. Move
                            // with a zero delta applies only active forces.
                            var timeDt = clientTime - Data.TimeComponent.Time;
                            if (timeDt > DeltaTime.Zero)
                            {
                                return Move(new TimeSpan(Data.TimeComponent.Time, clientTime), Vector.Zero);
                            }
                        }
                        return false;
                    }

                    #endregion

                    #region Operations

                    public void Terminate(byte deathAnimId)
                    {
                        // OnDie runs before KillMe, so the given death animation is the one
                        // applied. KillMe then empties health with the current respawn flag.
                        OnDie(false, deathAnimId);
                        KillMe(mRespawnable);
                    }

                    #region Callbacks

                    /// <summary>
                    /// Death by the spawner timer uses the second death animation and reports byTimer
                    /// as true to the notifier.
                    /// </summary>
                    private void OnDieByTimer()
                    {
                        // byTimer reaches the notifier through the donePassiveAbilities parameter.
                        OnDie(true, AnimationHelper.ID_DEATH2);
                        KillMe(mRespawnable);
                    }

                    private void OnDieReviveByHealth(bool isAlive)
                    {
                        if (isAlive)
                        {
                            OnRevive();
                        }
                        else
                        {
                            // While polymorphed, the polymorph's death animation replaces the
                            // default one.
                            OnDie(false, mPolymorphState != null ? mPolymorphState.DeathAnimId : AnimationHelper.ID_DEATH);
                        }
                    }

                    private void OnRevive()
                    {
                        // Removes the death impact before announcing the revival. Then either
                        // starts the revive delay or revives fully at once. Only heroes produce a
                        // respawn statistics event.
                        mTrustedStrategy.OnRevive();
                        mTrustedParamSet.OnRevive();

                        if (mDeathImpactId.IsValid)
                        {
                            mLogicSet.RemoveImpact(mDeathImpactId);
                            mDeathImpactId = ID<LogicImpact>.Invalid;
                        }

                        Data.ClassTypeComponent.UnitRevived();

                        mEventNotifier.OnRevived(this);

                        if (mReviveTimeout > DeltaTime.Zero)
                        {
                            mReviveTime = mWorld.TickStart + mReviveTimeout;
                            // Tick removes this impact once TickStart reaches mReviveTime.
                            mReviveImpactId = mLogicSet.TryApplyImpact(ReviveImpact.Construct(this, mWorld.TickStart, mReviveTimeout));
                        }
                        else
                        {
                            FinallyRevived();
                        }

                        // Statistics event OnRespawned
                        if (ClassType.Matches(UnitClassType.Hero))
                        {
                            var respavnEvent = new Statistics.RespawnEvent(Id, Role, ClassType, mWorld.TickStart);
                            mWorld.StatEvents.AddEvent(respavnEvent);
                        }
                    }

                    private void FinallyRevived()
                    {
                        mLogicSet.Revive();
                    }

                    private void OnDie(bool donePassiveAbilities, byte deathAnimId)
                    {
                        // The guard stops a second death from repeating the work, for example when
                        // Terminate calls OnDie and KillMe then drains the health.
                        if (!ClassType.IsAlive)
                        {
                            // already died
                            return;
                        }

                        mTrustedStrategy.OnDie();
                        // Clears aggro: radius 0, no visible units or targets, and an invalid
                        // current target.
                        Data.Aggro.UpdateData(0, null, null, ID<IEntity>.Invalid);
                        mEventNotifier.OnDie(this, donePassiveAbilities);

                        mTrustedFxObjectSet.RemoveAllEffects();

                        bool deathWaitShow = false;
                        mDeathImpactId = mLogicSet.TryApplyImpact(DeathImpact.Construct(this, deathAnimId, deathWaitShow));

                        // A non-respawnable unit is always marked for destruction. A respawnable
                        // one is marked only if the spawner refuses its corpse.
                        bool deletedNow = true;

                        if (mRespawnable)
                        {
                            deletedNow = !Spawner.PushCorpse(this);
                        }

                        if (deletedNow)
                        {
                            Existence.MarkForDestroy();
                        }

                        Data.ClassTypeComponent.UnitDied();
                    }

                    #endregion

                    public void MarkInvulnerable(bool mark)
                    {
                        // Unmarking removes whatever ID is stored and resets it. Marking stores
                        // the ID returned by TryApplyImpact.
                        if (!mark)
                        {
                            mLogicSet.RemoveImpact(mInvulnerableImpactId);
                            mInvulnerableImpactId = ID<LogicImpact>.Invalid;
                        }
                        else
                        {
                            mInvulnerableImpactId = mLogicSet.TryApplyImpact(InvulnerabilityImpact.Construct(Id, this));
                        }
                    }

                    public LogicMessage SerializeStaticData()
                    {
                        return Data.SerializeStaticData();
                    }

                    public void UpdateAggroData(float radius, IEnumerable<ID<IEntity>> newVisibleUnits, IEnumerable<ID<IEntity>> newPossibleTargets, ID<IEntity> newCurrentTarget)
                    {
                        Data.Aggro.UpdateData(radius, newVisibleUnits, newPossibleTargets, newCurrentTarget);
                    }

                    public void KillMe(bool respawn)
                    {
                        // Drains health by exactly its current value through ChangeHPRaw. Death
                        // then follows through the health die/revive callback.
                        mRespawnable = respawn;
                        mTrustedDefenseData.ChangeHPRaw(-mTrustedDefenseData.Core.Health);
                    }

                    /// <param name="time">timing of move. </param>
                    /// <param name="delta">Movement request. Allow zero Vector</param>
                    /// <returns>false if movement is impossible in this tick.</returns>
                    public bool Move(TimeSpan time, Vector delta)
                    {
                        // Rejects a span outside the window in which the time component allows
                        // movement. Nothing moves and false is returned.
                        var movePossibleTime = Data.TimeComponent.MovePossibleTime;
                        if (!movePossibleTime.Contains(time))
                        {
                            return false;
                        }

                        var forceDelta = Vector.Zero;
                        // Forces count only when the speed component has some and the unit's
                        // parameters allow forced movement.
                        if (mTrustedSpeedData.HasActiveForces && UnitParametersComponent.CanForceMove)
                        {
                            forceDelta = mTrustedSpeedData.GetForceDelta(mWorld, time.Length, Position);
                        }

                        var moveMagnitudeSqr = delta.Magnitude2();
                        var forceMagnitudeSqr = forceDelta.Magnitude2();

                        // Clamps the requested step to Speed times the span, comparing squares to
                        // avoid a square root. Example: Speed 5 over 0.1 s gives a limit of 0.5
                        // (squared 0.25); a delta of (0.6, 0.8) has squared length 1, so it
                        // becomes (0.3, 0.4).
                        if (moveMagnitudeSqr > MinMoveMagnitudeSqr)
                        {
                            // local MaxSpeed limit:
                            var moveMaxSpeed = (float)(Data.Speed * time.Length.Seconds);
                            // for optimization use no-roated speedLimit for squared speedLimit
                            var moveMaxSpeedSquared = moveMaxSpeed * moveMaxSpeed;

                            if (moveMagnitudeSqr > moveMaxSpeedSquared)
                            {
                                delta = delta.Normalized() * moveMaxSpeed;
                                moveMagnitudeSqr = moveMaxSpeedSquared;
                            }
                        }

                        if (moveMagnitudeSqr > MinMoveMagnitudeSqr || forceMagnitudeSqr > MinMoveMagnitudeSqr)
                        {
                            if (moveMagnitudeSqr > MinMoveMagnitudeSqr)
                            {
                                // The run animation follows only the requested movement, never
                                // forces alone.
                                Data.AnimationStateComponent.TrySetRun(Data.SpeedComponent.SpeedUp);
                            }

                            var deltaFinal = delta;
                            if (forceMagnitudeSqr > MinMoveMagnitudeSqr)
                            {
                                deltaFinal += forceDelta;
                            }

                            // If the request and the force cancel out, nothing moves, yet true is
                            // still returned.
                            if (deltaFinal.Magnitude2() > MinMoveMagnitudeSqr)
                            {
                                // Faces the requested direction when there is one. Otherwise it
                                // keeps the current move direction, so forces do not turn the
                                // unit.
                                var direction = new Rotation(moveMagnitudeSqr > MinMoveMagnitudeSqr ? delta : mTrustedUnitPosition.Core.MoveDirection);
                                mTrustedUnitPosition.MoveToDirection(time, deltaFinal, direction);
                            }
                            return true;
                        }

                        return false;
                    }

                    /// <param name="normalizedDirection">Normalize in radius [0; 1( </param>
                    /// <returns>false if rotation is impossible in this tick.</returns>
                    public bool Rotate(Geom2d.Vector normalizedDirection)
                    {
                        mTrustedUnitPosition.RotateToDirection(new Geom2d.Rotation(normalizedDirection));

                        // Always succeeds. The direction is applied as given.
                        return true;
                    }

                    /// <returns>false if forced move is impossible in this tick.</returns>
                    public bool ForcedMove(TimeSpan time, Vector delta, UnitMoveType moveType, bool dontRotate, bool noSlide)
                    {
                        // A negligible delta, or a move type not handled below, returns true
                        // without moving.
                        if (delta.Magnitude2() > MinMoveMagnitudeSqr)
                        {
                            // dontRotate keeps the current facing. Otherwise the unit faces along
                            // the delta.
                            var direction = new Rotation(dontRotate ? Direction : delta);
                            

                            if (moveType == UnitMoveType.TeleportBlink)
                            {
                                return mTrustedUnitPosition.TeleportToPosition(time, Position + delta, direction);
                            }
                            else if (moveType == UnitMoveType.DashPushPull)
                            {
                                // Dash, push and pull go through collision-aware placement, and
                                // noSlide is passed on. Jump and knockback ignore collisions.
                                return mTrustedUnitPosition.SetPosition(time, Position + delta, direction, noSlide);
                            }
                            else if (moveType == UnitMoveType.Jump || moveType == UnitMoveType.Knockback)
                            {
                                return mTrustedUnitPosition.SetPositionIgnoreCollisions(time, Position + delta, direction);
                            }
                        }

                        return true;
                    }

                    #endregion

                    #region Pushes

                    public bool AddEffect(VisualObject visualObject)
                    {
                        return mTrustedFxObjectSet.AddEffect(visualObject);
                    }

                    #endregion

                    #region Construct

                    public void OnConstructInit(Common.UnitDataDynamic unitData)
                    {
                        Data.OnConstructInit(unitData);

                        // The null check stays after the assert, so a null unitData skips level,
                        // tag and RPG setup but still raises the creation event.
                        DBG.Diagnostics.Assert(unitData != null);
                        if (unitData != null)
                        {
                            mLevel = unitData.Level;
                            mReviveTimeout = unitData.UnitParams.ReviveTimeout;
                            mTrustedUnitTag.Tag = unitData.Tag;

                            InitRpgParams(unitData.RpgParams, true);
                        }

                        // The event names the spawn owner when the unit has one, and the unit
                        // itself otherwise.
                        mWorld.EventManager.Rise(new Events.CreationEvent(Id, mTrustedSpawnerController != null && mTrustedSpawnerController.Owner != null ? mTrustedSpawnerController.SpawnOwnerId : Id, Level));
                    }

                    private void InitRpgParams(Common.IInitRPGParams rpgParams, bool firstInit)
                    {
                        // Scales defense, attack and parameters by the team's progress for the
                        // unit's role. firstInit is only passed to defense.
                        var teamStat = mWorld.StatSummary.GetSummaryTeam(Role);
                        mTrustedDefenseData.Init(rpgParams, Level, teamStat.TeamProgress, firstInit);
                        mTrustedSpeedData.Init(rpgParams);
                        mTrustedAttackData.Init(rpgParams, Level, teamStat.TeamProgress);
                        mTrustedParamSet.Init(rpgParams, Level, teamStat.TeamProgress);
                    }

                    public void UpdateTeamProgress(int teamProgress)
                    {
                        // Updates the same three components that receive team progress in
                        // InitRpgParams. Speed takes no team progress.
                        mTrustedDefenseData.UpdateTeamProgress(teamProgress);
                        mTrustedParamSet.UpdateTeamProgress(teamProgress);
                        mTrustedAttackData.UpdateTeamProgress(teamProgress);
                    }

                    public Common.IStrategy StrategyForSmartAI { get { return mTrustedStrategy.ActiveStrategy; } }

                    public string Tag { get { return mTrustedUnitTag.Tag; } }


                    public void ApplyPolymorhp(short descID, byte deathAnim, bool lockUseAbilities)
                    {
                        var deks = mWorld.Descriptions.GetUnitDescription(descID);
                        if (deks != null)
                        {
                            // Any earlier polymorph is undone first, so the new state records the
                            // DescriptionId in effect after that restore. An unknown descID
                            // changes nothing.
                            ClearPolymorhp();
                            mPolymorphState = new PolymorphState(DescriptionId, descID, deathAnim);

                            Data.InitParams(deks);
                            InitRpgParams(deks, true);

                            TrustedUnitAbility.Lock(lockUseAbilities);
                        }
                        
                    }

                    public void ClearPolymorhp()
                    {
                        if (mPolymorphState != null)
                        {
                            // Restoring reinitialises with firstInit false. Abilities are unlocked
                            // and the state is cleared even if the earlier description is missing.
                            var deks = mWorld.Descriptions.GetUnitDescription(mPolymorphState.PrevDescriptionID);
                            if (deks != null)
                            {
                                Data.InitParams(deks);
                                InitRpgParams(deks, false);
                            }

                            TrustedUnitAbility.Lock(false);
                            mPolymorphState = null;
                        }
                    }

                    #endregion

                    Time Trusted.IUnitImpl.LastMoveTime { get { return LastMoveTime; } }
                }
            }
        }
    }
}
