/*
 * Server-side battle code keeps several kinds of bookkeeping here. A collector batches logic
 * geometry into add, update and remove notices for a presenter. A per-role list tracks
 * controllable heroes with a current selection and a change event. Visual objects (effects and UI
 * markers) handle timeout, forced destroy and resource release, and damage modifiers are summed or
 * multiplied per hit. Statistics events are appended to a manager, which at once calls each
 * event's Process against the world, so hero and team summaries are updated as events arrive; kill
 * events also send a blueprint.
 */
namespace Shared.Battle {
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Linq;


    using Ionic.Zlib;
    using Shared.Battle.Blueprints;

    public partial class Trusted : Common {
        /// collects logic information, for this purposes serializes and directs it on client
        protected class TrustedLogicInfoCollector : IDSource<ILogicInfo>, ITrustedLogicInfoCollector, ITrustedLogicInformer {
            /// <summary>
            /// Geometry requested through the Get...Geometry methods is only queued in the pending
            /// list; nothing reaches the presenter until PushCollectedData runs, and the presenter
            /// is fetched from the proxy on every access instead of being stored.
            /// </summary>
            public TrustedLogicInfoCollector(ILogicInfoPresenterProxy lipProxy)
            {
                mLIP_Proxy = lipProxy;
            }

            /// <summary>
            /// Only read through the LIV property.
            /// </summary>
            private readonly ILogicInfoPresenterProxy mLIP_Proxy;

            // List of new added LogicInfoVisualizers
            private List<TrustedLogicInfoData> mNew = new List<TrustedLogicInfoData>();

            // List of LogicInfoVisualizers
            private List<TrustedLogicInfoData> mInfo = new List<TrustedLogicInfoData>();

            /// <summary>
            /// Pre-incremented in GenNewId, so the first id handed out is 1 and 0 is never issued
            /// by this source.
            /// </summary>
            private Int32 mIdForNextLogicInfo = 0;

            int IDSource<ILogicInfo>.GenNewId() {
                return ++mIdForNextLogicInfo;
            }

            /// <summary>
            /// Linear search over the items already pushed; the match is only flagged through
            /// ReadyToDie here, while removal from the list and from the presenter happens in
            /// PushCollectedData for items whose IsAlive is false.
            /// </summary>
            void ITrustedLogicInfoCollector.FreeLogicInfo(ID<ILogicInfo> id) {
                for (int cnt = mInfo.Count, idx = 0; idx < cnt; idx++) {
                    TrustedLogicInfoData li = mInfo[idx];
                    if(li.Id == id) {
                        li.ReadyToDie();
                        break;
                    }
                }
            }

            /// <summary>
            /// Order matters: pending items are announced with Add before they are merged, so the
            /// update loop that follows sees only items pushed earlier and a new item is never both
            /// added and updated in one push. Dead items are pruned after the merge, so an item
            /// that is already not alive when first pushed is added and then removed in the same
            /// call.
            /// </summary>
            void ITrustedLogicInformer.PushCollectedData() {
                for (int cnt = mNew.Count, idx = 0; idx < cnt; idx++) {
                    TrustedLogicInfoData infoData = mNew[idx];
                    LIV.AddLogicVisualizer(infoData);
                    // Clearing the flag after the add means any change made before the first push
                    // travels with the add itself and is not sent again as an update.
                    infoData.ClearChanged();
                }

                int amount = mInfo.Count;
                for (int li = 0; li < amount; li++) {
                    TrustedLogicInfoData infoData = mInfo[li];
                    if (infoData.IsChanged) {
                        LIV.UpdateLogicVisualizer(infoData);
                        infoData.ClearChanged();
                    }
                }

                mInfo.AddRange(mNew);
                mNew.Clear();

                // The count is read again because the merge above grew the list.
                amount = mInfo.Count;
                for (int ii = 0; ii < amount; ii++)
                {
                    TrustedLogicInfoData infoData = mInfo[ii];
                    if (!infoData.IsAlive) {
                        LIV.RemoveLogicVisualizer(infoData.Id);
                        // RemoveAt shifts the later items down one slot, so both the index and the
                        // bound are decremented to recheck the same slot; e.g. with 4 items and
                        // index 1 dead, the item that was at 2 is checked next at index 1 and the
                        // loop ends after index 2.
                        mInfo.RemoveAt(ii);
                        --ii;
                        --amount;
                    }
                }
            }

            /// <summary>
            /// Each call creates a fresh geometry that draws its own id from this collector and
            /// queues it as new; the caller keeps the returned reference, and changes flagged
            /// through IsChanged are sent as updates on later pushes.
            /// </summary>
            Trusted.ITrustedRectLogicGeometry ITrustedLogicInfoCollector.GetRectGeometry(ID<ILogicInfo> ownerId)
            {
                var newRectLogic = new TrustedRectLogic(idSource: this, ownerId: ownerId);
                mNew.Add(newRectLogic);
                return newRectLogic;
            }

            Trusted.ITrustedCircleLogicGeometry ITrustedLogicInfoCollector.GetCircleGeometry(ID<ILogicInfo> ownerId) {
                var newCircleLogic = new TrustedCircleLogic(idSource: this, ownerId: ownerId);
                mNew.Add(newCircleLogic);
                return newCircleLogic;
            }

            Trusted.ITrustedCircleSectorLogicGeometry ITrustedLogicInfoCollector.GetCircleSectorGeometry(ID<ILogicInfo> ownerId) {
                var newCircleSectorLogic = new TrustedCircleSectorLogic(idSource: this, ownerId: ownerId);
                mNew.Add(newCircleSectorLogic);
                return newCircleSectorLogic;
            }

            private ILogicInfoPresenter LIV {
                get { return mLIP_Proxy.Presenter; } 
            }
        }

        /// <summary>
        /// Keeps the heroes of one player role in registration order; mIdx is the slot of the
        /// current hero, and every change of selection raises OnActiveHeroChanged with the role,
        /// the previous hero and the new current hero.
        /// </summary>
        protected class ControllableHeroes : IControllableHeroes {
            readonly BattleTopology.PlayerRole mRole;

            public ControllableHeroes(BattleTopology.PlayerRole role) {
                mRole = role;
            }

            /// <summary>
            /// -1 means no hero is selected; in that state CurrentHero returns null and
            /// CurrentHeroId returns the invalid id.
            /// </summary>
            int mIdx = -1;
            readonly List<IUnitImpl> mHeroes = new List<IUnitImpl>();
            public event Action<BattleTopology.PlayerRole, IUnitImpl, IUnitImpl> OnActiveHeroChanged;

            /// <summary>
            /// The first registered hero becomes current at slot 0 and is reported with null as the
            /// previous hero; later registrations keep the selection but still raise the event,
            /// with the current hero passed as both previous and current. A unit that is not a hero
            /// triggers an assertion and is not added.
            /// </summary>
            public void Registrate(IUnitImpl hero) {
                if(hero.ClassType.Matches(UnitClassType.Hero)) {
                    DBG.Diagnostics.Assert(!mHeroes.Contains(hero));
                    mHeroes.Add(hero);
                    if(mIdx == -1) {
                        SetCurrentId(id: 0);
                    } else {
                        OnStateChange(mHeroes[mIdx]);
                    }
                } else
                    DBG.Diagnostics.Assert(false);
            }

            public int CurrentId { get { return mIdx; } }

            public IUnitImpl CurrentHero { get { return mIdx >= 0 ? mHeroes[mIdx] : null; } }

            public ID<IEntity> CurrentHeroId { get { return mIdx >= 0 ? mHeroes[mIdx].Id : ID<IEntity>.Invalid; } }

            public IEnumerable<IUnitImpl> Enumerate() { return mHeroes; }

            /// <summary>
            /// The array is a snapshot in slot order, so index i is the slot number that
            /// AssumeControl(int) expects.
            /// </summary>
            public ID<IEntity>[] ListControllableUnits() {
                ID<IEntity>[] rv = new ID<IEntity>[mHeroes.Count];
                for(int idx = 0; idx < mHeroes.Count; ++idx)
                    rv[idx] = mHeroes[idx].Id;
                return rv;
            }

            /// <summary>
            /// Returns false when there are no heroes or when the slot is already current; an
            /// out-of-range slot asserts and falls back to slot 0, e.g. slot 5 with 3 heroes
            /// selects slot 0.
            /// </summary>
            public bool AssumeControl(int slotId) {
                if(mHeroes.Count == 0)
                    return false;

                if (slotId < 0 || slotId >= mHeroes.Count) {
                    DBG.Diagnostics.Assert(false);
                    return SetCurrentId(0);
                }

                return SetCurrentId(slotId);
            }

            /// <summary>
            /// Heroes are matched by reference; an unregistered hero leaves the selection alone and
            /// returns false, as does a hero that is already current.
            /// </summary>
            public bool AssumeControl(IUnitImpl hero) {
                for(int i = 0, N = mHeroes.Count; i < N; i++) {
                    if(mHeroes[i] == hero)
                        return SetCurrentId(i);
                }
                return false;
            }

            /// <summary>
            /// Only the death of the current hero moves the selection. The scan starts at the next
            /// slot and wraps, e.g. with 3 heroes and slot 2 current it tries slot 0 and then slot
            /// 1. If no other hero is alive, the dead hero stays current; deaths of other heroes
            /// change nothing.
            /// </summary>
            public void InformAboutDeath(IUnitImpl hero) {
                DBG.Diagnostics.Assert(hero.Role == mRole);
                if(hero.Role == mRole && CurrentHero == hero) {
                    for(int idx=1; idx < mHeroes.Count; idx++) {
                        int scanId = (mIdx + idx) % mHeroes.Count;
                        if(mHeroes[scanId].IsAlive) {
                            SetCurrentId(scanId);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// A revived hero takes control only while the current hero is dead, which is the state
            /// InformAboutDeath leaves when it found no living hero; if the current hero is alive,
            /// a revive changes nothing.
            /// </summary>
            public void InformAboutRevive(IUnitImpl hero) {
                DBG.Diagnostics.Assert(hero.Role == mRole);
                if (hero.Role == mRole) {
                    if (CurrentHero != null && !CurrentHero.IsAlive) {
                        for (int idx = 0; idx < mHeroes.Count; idx++)
                            if (mHeroes[idx] == hero) {
                                SetCurrentId(idx);
                                return;
                            }
                    }
                }
            }

            /// <summary>
            /// Returns true only when the index actually changes; the previous hero is captured
            /// before the index is written so the event can report both.
            /// </summary>
            private bool SetCurrentId(int id) {
                DBG.Diagnostics.Assert(mHeroes.Count != 0);
                if(mHeroes.Count != 0 && id != mIdx) {
                    IUnitImpl prevUnit = CurrentHero;
                    mIdx = id;
                    OnStateChange(prevUnit);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Runs after mIdx has been updated, so CurrentHero is already the new hero.
            /// </summary>
            private void OnStateChange(IUnitImpl prevUnit) {
                if (OnActiveHeroChanged != null) {
                    OnActiveHeroChanged(mRole, prevUnit, CurrentHero);
                }
            }
        }

        /// <summary>
        /// A visual effect that destroys itself once its lifetime has passed since creation, unless
        /// it is externally controlled, in which case it lasts until a force destroy is requested
        /// through MarkForceDestroy.
        /// </summary>
        protected class FxObject : VisualObject, IFxlObjectUpdate {
            private readonly float mDirectionToCaster;
            private readonly Time mStartTime;
            private readonly DeltaTime mLifeTime = DeltaTime.Zero;

            public FxObject(IServerWorld world, ID<IVisualObject> id, ID<IEntity> owner, ResourceID resourceId, bool externalControlled, float directionToCaster, DeltaTime lifeTime, ResourcesUsageCollector.IResourceRef iResource)
                : base(VisualType.Fx, world, id, owner, resourceId, externalControlled, iResource) {
                mDirectionToCaster = directionToCaster;
                // External control makes the lifetime infinite, so the timeout check in Tick never
                // fires for such effects.
                mLifeTime = ExternalControlled ? DeltaTime.Infinity : lifeTime;
                // Without a world, the start time keeps its default value.
                if (world != null) {
                    mStartTime = world.TickStart;
                }
            }

            public override Common.VisualObjectData GetData() {
                return FxObjectData.Construct(mId, mOwner, mResourceId, mDirectionToCaster);
            }

            /// <summary>
            /// The base Tick runs first and may already destroy the object on a forced destroy,
            /// which the IsDestroyed check then respects. Example: an effect created at TickStart
            /// 100 with lifetime 30 is destroyed on the first tick whose TickStart is 130 or later.
            /// </summary>
            public override void Tick() {
                DBG.Diagnostics.Assert(!mIsDestroyed);
                base.Tick();
                if (!IsDestroyed && !ExternalControlled) {
                    DeltaTime dtTicks = World.TickStart - mStartTime;
                    if (dtTicks >= mLifeTime) {
                        Destroy();
                    }
                }
            }

            public override string ToString() {
                IUnit owner = World.FindUnit(mOwner);
                return string.Format("Fx_#{0} of type {1}. Owner: '{2}'", mId, mResourceId, owner.Id);
            }
        }

        /// <summary>
        /// A UI marker on an owner, with a count, a maximum count and an expiry time. It is always
        /// passed to the base as externally controlled and does not override Tick, so it never
        /// times out by itself; LiveTillTime is only data sent along, and the object ends through
        /// MarkForceDestroy followed by Tick.
        /// </summary>
        protected class UIObject : VisualObject, IUIObjectUpdate {
            private UIEffectType mEffectType = UIEffectType.Unknown;
            private byte mPriority = 0xFF;
            private Time mLiveTillTime = Time.Infinity;

            private byte mCount = 1;
            private byte mMaxCount = 1;
            public UIObject(IServerWorld world, ID<IVisualObject> id, ID<IEntity> owner, ResourcesUsageCollector.IResourceRef iResource, IUIActionData effectData, Time ttl, byte count, byte maxCount)
                : base(VisualType.UI, world, id, owner, effectData.EffectId, true, iResource) {
                mEffectType = effectData.EffectType;
                mPriority = effectData.Priority;
                mCount = count;
                mMaxCount = maxCount;
                mLiveTillTime = ttl;
            }

            public UIEffectType EffectType { get { return mEffectType; } }
            public byte Priority { get { return mPriority; } }

            /// <summary>
            /// The setters raise the changed flag only on a real change, so an Update with
            /// identical values leaves IsChanged untouched.
            /// </summary>
            public Time LiveTillTime {
                get { return mLiveTillTime; }
                private set {
                    if (mLiveTillTime != value) {
                        mLiveTillTime = value;
                        SetChanged();
                    }
                }
            }

            public byte Count {
                get { return mCount; }
                private set {
                    if (mCount != value) {
                        mCount = value;
                        SetChanged();
                    }
                }
            }

            public byte MaxCount {
                get { return mMaxCount; }
            }

            /// <summary>
            /// Replaces the count and the expiry; MaxCount, effect type and priority stay as set at
            /// construction.
            /// </summary>
            public void Update(byte count, Time ttl) {
                Count = count;
                LiveTillTime = ttl;
            }

            public override VisualObjectData GetData() {
                return UIObjectData.Construct(mId, mOwner, mResourceId, mEffectType, mCount, mMaxCount, mLiveTillTime);
            }

            public override string ToString() {
                IUnit owner = World.FindUnit(mOwner);
                return string.Format("UI_#{0} of type {1}. Owner: '{2}'", mId, mResourceId, owner.Id);
            }
        }

        /// <summary>
        /// Shared lifecycle for visual objects: a sticky force-destroy request, a Destroy that can
        /// run more than once but releases the resource reference only once, and a changed flag
        /// that subclasses set and callers clear.
        /// </summary>
        protected abstract class VisualObject : IVisualObjectUpdate {
            protected VisualObject(VisualType type, IServerWorld world, ID<IVisualObject> id, ID<IEntity> owner, ResourceID resourceId,
                                bool externalControlled, ResourcesUsageCollector.IResourceRef iResource) {
                mType = type;
                World = world;
                mId = id;
                mOwner = owner;
                mResourceId = resourceId;
                mExternalControlled = externalControlled;
                mResourceRef = iResource;
            }

            public VisualType ObjectType { get { return mType; } }
            public ID<IVisualObject> Id { get { return mId; } }
            public ID<IEntity> Owner { get { return mOwner; } }

            protected IServerWorld World { get; private set; }

            public bool ExternalControlled {
                get { return mExternalControlled; }
            }

            // Gets destroyed or died by timeout
            public bool IsDestroyed {
                get { return mIsDestroyed; }
            }

            /// <summary>
            /// Set by subclasses when their sent data changes; only ClearChanged resets it.
            /// </summary>
            public void SetChanged() {
                mIsChanged = true;
            }

            public void ClearChanged() {
                mIsChanged = false;
            }

            public bool IsChanged {
                get { return mIsChanged; }
            }

            // For any default-controlled effects should be a possibility to cut them off
            // by external demand
            public void MarkForceDestroy(bool includeSelfControlled) {
                if(!mForceDestroy)
                    if (includeSelfControlled || mExternalControlled)
                        mForceDestroy = true;
            }

            /// <summary>
            /// A second call does nothing, and the resource reference is released at most once and
            /// then dropped so it cannot be released again.
            /// </summary>
            protected void Destroy() {
                if (!mIsDestroyed) {
                    mIsDestroyed = true;

                    // the source reference can be now removed
                    if (mResourceRef != null) {
                        mResourceRef.Release();
                        mResourceRef = null;
                    }
                }
            }

            /// <summary>
            /// Turns false as soon as a force destroy is requested, before Tick has destroyed the
            /// object, so callers see the object as inactive one tick early.
            /// </summary>
            public bool isActive {
                get {
                    return !mForceDestroy && !mIsDestroyed;
                }
            }

            /// <summary>
            /// Matches sent data by id only; no other field is compared.
            /// </summary>
            public virtual bool Equals(VisualObjectData data) {
                return data.Id == Id;
            }

            public abstract VisualObjectData GetData();

            /// <summary>
            /// Subclasses call this first so that a pending force destroy takes effect before their
            /// own checks.
            /// </summary>
            public virtual void Tick()
            {
                if(mForceDestroy) {
                    Destroy();
                }
            }

            protected VisualType mType = VisualType.Unknown;
            protected readonly ID<IVisualObject> mId;
            protected readonly ID<IEntity> mOwner;
            protected readonly ResourceID mResourceId;
            private ResourcesUsageCollector.IResourceRef mResourceRef;
            private readonly bool mExternalControlled;

            // Is this visual instance no longer valid.
            protected Boolean mIsDestroyed = false;
            private bool mForceDestroy = false;

            private bool mIsChanged = false;
        }

        /// <summary>
        /// A damage modifier tied to the caster that applied it; the static helpers sum or multiply
        /// Value over every active entry of a unit parameter that accepts the current damage.
        /// </summary>
        protected class DamageModifyData {
            public DamageModifyData(ID<IEntity> casterId, float value, IDamageModifyParams modifyParams) {
                CasterId = casterId;
                Value = value;
                ModifyParams = modifyParams;
            }

            public ID<IEntity> CasterId { get; private set; }

            public float Value { get; private set; }

            public IDamageModifyParams ModifyParams { get; private set; }

            /// <summary>
            /// Changes the value in place and returns the same instance, so every holder of the
            /// reference sees the new value.
            /// </summary>
            public DamageModifyData SetValue(float value) {
                Value = value;
                return this;
            }

            /// <summary>
            /// The damage type must share a flag with the configured set. An attack then needs the
            /// Attack flag, anything else the Spell flag; a modifier with only Attack never applies
            /// when isAttack is false.
            /// </summary>
            public bool IsAcceptedAffection(bool isAttack, DamageModifyType damageType) {
                if ((ModifyParams.DamageType & damageType) > 0)
                    return isAttack ? (ModifyParams.Affection & AbilityAffection.Attack) > 0 : (ModifyParams.Affection & AbilityAffection.Spell) > 0;
                else
                    return false;
            }

            private float GetDamageModifyValue(bool isAttack, DamageModifyType damageType) {
                return IsAcceptedAffection(isAttack, damageType) ? Value : 0;
            }

            /// <summary>
            /// Checks run in order. First the damage type and the attack or spell affection. Then,
            /// for incoming damage with FromCasterOnly, only the caster matches and the class mask
            /// is ignored. An empty class mask matches any actor; otherwise the actor's class must
            /// match the mask. The class is looked up in the world only while actorClass is zero,
            /// and the ref parameter keeps it for the later entries of the same sum.
            /// </summary>
            private bool GetDamageModifyValue(IServerWorld world, ID<IEntity> actorId, bool isAttack, bool isIncoming, DamageModifyType damageType, ref UnitClassValue actorClass, out float value) {
                value = 0;
                if(!IsAcceptedAffection(isAttack, damageType))
                    return false;
                if (isIncoming && ModifyParams.FromCasterOnly) {
                    if (CasterId == actorId) {
                        value = Value;
                        return true;
                    }
                    else
                        return false;
                }
                if (ModifyParams.ClassMask.Value == 0) {
                    value = Value;
                    return true;
                }
                // Lazy lookup: if the actor is not found, the class stays zero and the next entry
                // repeats the lookup.
                if (actorClass.Value == 0) {
                    var actor = world.FindUnit(actorId);
                    if (actor != null)
                        actorClass = actor.ClassType;
                }

                if (actorClass.Matches(ModifyParams.ClassMask)) {
                    value = Value;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Sums Value over the accepted active entries, so no accepted entry gives 0; e.g. two
            /// accepted entries of 5 and 10 give 15.
            /// </summary>
            public static float GetAbsoluteDamageModification(IServerWorld world, ID<IEntity> actorId, bool isAttack, ref UnitClassValue actorClass, bool isIncoming, DamageModifyType damageType, IUnitParameter<DamageModifyData> parameter) {
                float sum_add = 0;
                foreach (var data in parameter.ActiveValues()) {
                    float add = 0;
                    if (data.GetDamageModifyValue(world, actorId, isAttack, isIncoming, damageType, ref actorClass, out add))
                        sum_add += add;
                }
                return sum_add;
            }

            /// <summary>
            /// With mult true the result starts at 1, so accepted values 1.2 and 0.5 give 0.6 and
            /// no accepted entry gives 1; with mult false it starts at 0, so the same values give
            /// 1.7.
            /// </summary>
            public static float GetRelativeDamageModification(IServerWorld world, ID<IEntity> casterId, bool isAttack, ref UnitClassValue actorClass, bool isIncoming, DamageModifyType damageType, IUnitParameter<DamageModifyData> parameter, bool mult) {
                float sum_mul = mult ? 1 : 0;
                foreach (var data in parameter.ActiveValues()) {
                    float add = 0;
                    if (data.GetDamageModifyValue(world, casterId, isAttack, isIncoming, damageType, ref actorClass, out add)) {
                        if (mult)
                            sum_mul *= add;
                        else
                            sum_mul += add;
                    }
                }
                return sum_mul;
            }
        }

        /// <summary>
        /// Initial data for a dispatch moving along a trajectory: the static part holds the effect
        /// and the trajectory endpoints, and the dynamic part holds the current position with a
        /// rotation taken from the tangent's angle in radians.
        /// </summary>
        protected class NewDispatchDataProvider {
            public NewDispatchDataProvider(ResourceID effectId, Trusted.Trajectory trajectory) {
                mDispatchObjectStatic = new DispatchDataStatic(effectId, trajectory.From, trajectory.To);
                mDispatchObjectDynamic = new DispatchDataDynamic(trajectory.Position, new Geom2d.Rotation(trajectory.Tangent.ToRadiansAngle), 0);
            }

            public DispatchDataStatic DispatchSData { get { return mDispatchObjectStatic; } }
            public DispatchDataDynamic DispatchDData { get { return mDispatchObjectDynamic; } }

            private readonly DispatchDataStatic mDispatchObjectStatic;
            private readonly DispatchDataDynamic mDispatchObjectDynamic;
        }

        /// <summary>
        /// Initial data for a spawned unit. Role, class, description id, skin, abilities, runes and
        /// summoner power go into the static part; position, view angle, level and tag go into the
        /// dynamic part. Role and class are read back from the static part.
        /// </summary>
        protected class NewUnitDataProvider {
            public NewUnitDataProvider(StrategyType strategy, int strategyTemplateId, Geom2d.Vector position, float viewAngle, UnitDescription description, Int16 skinId, BattleTopology.PlayerRole role, Int32 level, String tag, Byte[] runes, Int16 summonersPowerId) {
                mStrategyType = strategy;
                mStrategyTemplateId = strategyTemplateId;
                mUnitStatic = new UnitDataStatic(role, new UnitClassValue(description.ClassType),  description.DescriptionId, skinId, description.Abilities, runes, summonersPowerId);
                mUnitDynamic = new UnitDataDynamic(position, new Geom2d.Rotation(viewAngle), description, description, level, tag);
            }

            public StrategyType StrategyType { get { return mStrategyType; } }
            public BattleTopology.PlayerRole Role { get { return mUnitStatic.Role; } }
            public UnitClassValue ClassType { get { return mUnitStatic.ClassType; } }
            public IUnitDataProviderStatic UnitSData { get { return mUnitStatic; } }
            public UnitDataDynamic UnitDData { get { return mUnitDynamic; } }
            public int StrategyTemplateId { get { return mStrategyTemplateId; } }

            private readonly StrategyType mStrategyType;
            private readonly int mStrategyTemplateId;
            private readonly UnitDataStatic mUnitStatic;
            private readonly UnitDataDynamic mUnitDynamic;
        }
        protected partial class Statistics
        {
            public Statistics() { }
            // StatisticsEventManager
            public class StatisticsEventManager : Statistics.IBattleStatistics {
                public StatisticsEventManager(IServerWorld world) {
                    mWorld = world;
                }

                /// <summary>
                /// Null events are ignored; the event is stored before its Process runs.
                /// </summary>
                public void AddEvent(Statistics.StatisticEvent evt) {
                    if (evt != null) {
                        _statEvents.Add(evt);
                        evt.Process(mWorld);
                    }
                }

                /// <summary>
                /// Lazy and newest first: events older than tillTime are skipped, but the scan
                /// still covers the whole list, and EventType.Unknown matches every type.
                /// </summary>
                public IEnumerable<T> EnumerateLatestEvents<T>(Statistics.EventType eventType, Time tillTime)
                              where T : Statistics.StatisticEvent {
                    for(int i = 1; i <= _statEvents.Count; ++i) {
                        var evt = _statEvents[_statEvents.Count - i];
                        if (evt.Time < tillTime)
                            continue;
                        if(eventType == EventType.Unknown || evt.EventType == eventType)
                            yield return evt as T;
                    }
                }

                public IEnumerable<Statistics.StatisticEvent> EnumerateEvents() {
                    return _statEvents;
                }

                /// <summary>
                /// Serializes every stored event in arrival order.
                /// </summary>
                public void SerializeEvents() {
                    foreach(var evt in _statEvents) {
                        evt.Serialize();
                    }
                }
                private IServerWorld mWorld;
                private List<Statistics.StatisticEvent> _statEvents = new List<Statistics.StatisticEvent>();
            }

            // Apply Status
            public class ApplyStatusEvent : Statistics.UnitsInteractionEvent {
                public ApplyStatusEvent(ID<IEntity> ownerId, BattleTopology.PlayerRole ownerRole, UnitClassValue ownerUnitClass,
                                        ID<IEntity> targetId, BattleTopology.PlayerRole targetRole, UnitClassValue targetUnitClass,
                                        Time time)
                    : base(ownerId, ownerRole, ownerUnitClass, targetId, targetRole, targetUnitClass, time, 0) { }
                /// <summary>
                /// Records a status application with zero experience and does not override Process.
                /// </summary>
                public override Statistics.EventType EventType { get { return Statistics.EventType.ApplyStatus; } }
            }
            //Assist
            public class AssistEvent : Statistics.UnitsInteractionEvent {
                public AssistEvent(ID<IEntity> ownerId, BattleTopology.PlayerRole ownerRole, UnitClassValue ownerUnitClass,
                                   ID<IEntity> targetId, BattleTopology.PlayerRole targetRole, UnitClassValue targetUnitClass,
                                   Time time, bool isDirectAssist)
                    : base(ownerId, ownerRole, ownerUnitClass, targetId, targetRole, targetUnitClass, time, 0) {
                        IsDirectAssist = isDirectAssist;
                }

                public override Statistics.EventType EventType { get { return Statistics.EventType.Assist; } }
                public Boolean IsDirectAssist { get; private set; }

                /// <summary>
                /// Counts a hero assist only when both the assisting owner and the target are
                /// heroes and the owner has a hero summary; base processing runs first.
                /// </summary>
                public override void Process(IServerWorld world) {
                    base.Process(world);

                    // update player statistics
                    if(OwnerUnitClass.Matches(UnitClassType.Hero)) {
                        var ownerSHStat = world.StatSummary.GetSummaryHero(OwnerId);
                        if (ownerSHStat != null) {
                            if (TargetUnitClass.Matches(UnitClassType.Hero))
                                ++ownerSHStat.FragsAssistHero;
                        }
                    }
                }
            }

            // ChangeHP
            public class ChangeHPEvent : Statistics.UnitsInteractionEvent {
                /// <summary>
                /// Records the HP change and the experience with the interaction; this class does
                /// not override Process.
                /// </summary>
                public ChangeHPEvent(ID<IEntity> ownerId, BattleTopology.PlayerRole ownerRole, UnitClassValue ownerUnitClass,
                                     ID<IEntity> targetId, BattleTopology.PlayerRole targetRole, UnitClassValue targetUnitClass,
                                     Time time, int changeHPValue, int expirience, Boolean isRoshan)
                    : base(ownerId, ownerRole, ownerUnitClass, targetId, targetRole, targetUnitClass, time, expirience) {
                        ChangeHP = changeHPValue;
                        IsRoshan = isRoshan;
                }
                                     
                public override Statistics.EventType EventType { get { return Statistics.EventType.ChangeHP; } }
                public int ChangeHP { get; private set; }

                /// <summary>
                /// Only a negative change counts as damage; zero and positive values do not.
                /// </summary>
                public bool isDamage { get { return ChangeHP < 0; } }
                public Boolean IsRoshan { get; private set; }
            }

            // HeroCast
            public class HeroCastEvent : Statistics.StatisticEvent {
                /// <summary>
                /// Records which slot a hero cast from; Process is empty, so the event only serves
                /// enumeration and serialization.
                /// </summary>
                public HeroCastEvent(ID<IEntity> ownerId, BattleTopology.PlayerRole ownerRole, UnitClassValue ownerUnitClass,
                                     Time time, int slotId)
                    : base(ownerId, ownerRole, ownerUnitClass, time) {
                        SlotId = slotId;
                }

                public Int32 SlotId { get; private set; }

                public override Statistics.EventType EventType { get { return Statistics.EventType.HeroCast; } }

                public override void Process(IServerWorld world) {
                }
            }

            // Kill
            public class KillEvent : Statistics.UnitsInteractionEvent {
                public KillEvent(ID<IEntity> ownerId, BattleTopology.PlayerRole ownerRole, UnitClassValue ownerUnitClass,
                                 ID<IEntity> targetId, BattleTopology.PlayerRole targetRole, UnitClassValue targetUnitClass, 
                                 Time time, int expirience, bool isDirectKilling)
                    : base(ownerId, ownerRole, ownerUnitClass, targetId, targetRole, targetUnitClass, time, expirience) {
                        IsDirectKilling = isDirectKilling;
                }

                public override Statistics.EventType EventType { get { return Statistics.EventType.Kill; } }
                public bool IsDirectKilling { get; private set; }
                public float CoordX { get; private set; }
                public float CoordY { get; private set; }
                public bool IsRoshanKilled { get; private set; }

                /// <summary>
                /// Updates up to three places: the killer hero's frag counters by target class, the
                /// victim hero's killed-by counters by killer class, and the team frag counters for
                /// hero or Roshan kills. A neutral target counts as Roshan when its tag contains
                /// "Roshan". Hero, Roshan and tower kills also record the killer's position and
                /// send a KillUnit blueprint.
                /// </summary>
                public override void Process(IServerWorld world) {
                    base.Process(world);

                    {
                        bool roshanKIlled = false;
                        bool heroKilled = false;

                        Trusted.IUnitImpl targetUnit = null;

                        // update player statistics
                        var oucvOwnerUnitClass = OwnerUnitClass;
                        // Each class check is separate, so a target whose class matches several
                        // types bumps every matching counter.
                        if(oucvOwnerUnitClass.Matches(UnitClassType.Hero)) {
                            var ownerSHStat = world.StatSummary.GetSummaryHero(OwnerId);
                            if (ownerSHStat != null) {
                                var uvTargetUnitClass = TargetUnitClass;
                                if (uvTargetUnitClass.Matches(UnitClassType.Hero))
                                    ++ownerSHStat.FragsHero;

                                uvTargetUnitClass = TargetUnitClass;
                                if (uvTargetUnitClass.Matches(UnitClassType.Minion))
                                    ++ownerSHStat.FragsMinion;

                                uvTargetUnitClass = TargetUnitClass;
                                if (uvTargetUnitClass.Matches(UnitClassType.Tower))
                                    ++ownerSHStat.FragsBuilding;

                                uvTargetUnitClass = TargetUnitClass;
                                if (uvTargetUnitClass.Matches(UnitClassType.Neutral))
                                    ++ownerSHStat.FragsNeutral;
                            }
                        }

                        var uvgTargetUnitClass = TargetUnitClass;
                        if (uvgTargetUnitClass.Matches(UnitClassType.Hero)) {
                            heroKilled = true;

                            var targetSHStat = world.StatSummary.GetSummaryHero(mTargetId);
                            if (targetSHStat != null) {
                                var uvoOwnerUnitClass = OwnerUnitClass;
                                if (uvoOwnerUnitClass.Matches(UnitClassType.Hero))
                                    ++targetSHStat.KilledByHero;

                                uvoOwnerUnitClass = OwnerUnitClass;
                                if (uvoOwnerUnitClass.Matches(UnitClassType.Minion))
                                    ++targetSHStat.KilledByCreep;

                                uvoOwnerUnitClass = OwnerUnitClass;
                                if (uvoOwnerUnitClass.Matches(UnitClassType.Tower))
                                    ++targetSHStat.KilledByBuilding;

                                uvoOwnerUnitClass = OwnerUnitClass;
                                if (uvoOwnerUnitClass.Matches(UnitClassType.Neutral))
                                    ++targetSHStat.KilledByNeutral;
                            }
                        }

                        var uvnTargetUnitClass = TargetUnitClass;
                        if (uvnTargetUnitClass.Matches(UnitClassType.Neutral)) {
                            // The target is looked up at most once; the result is reused for the
                            // blueprint below.
                            targetUnit = targetUnit ?? world.FindUnit(TargetId);
                            roshanKIlled = targetUnit != null && targetUnit.Tag.Contains("Roshan");
                            IsRoshanKilled = roshanKIlled;
                        }

                        // The killer's own team is always credited first.
                        if (heroKilled || roshanKIlled) {
                            int ownerTId = mOwnerRole.TeamId;
                            ChangeHeroKillStat(world, roshanKIlled, heroKilled, ownerTId);

                            // When the killer's team is neither 1 nor 2, the victim's opposing
                            // team is credited as well and its summary is passed to
                            // ChangeTeamExperience. A victim on team 1 credits team 2; any other
                            // victim team credits team 1. For example, a neutral killing a team-2
                            // hero credits team 1.
                            if (ownerTId != 1 && ownerTId != 2) {
                                ownerTId = mTargetRole.TeamId == 1 ? 2 : 1;
                                var ownerTSStat = ChangeHeroKillStat(world, roshanKIlled, heroKilled, ownerTId);

                                // Change team experience
                                ChangeTeamExperience(ownerTSStat);
                            }
                        }

                        if (heroKilled || roshanKIlled || TargetUnitClass.Matches(UnitClassType.Tower)) {
                            var ownerUnit = world.FindUnit(OwnerId);
                            targetUnit = targetUnit ?? world.FindUnit(TargetId);

                            // Both units must still be found in the world; otherwise no
                            // coordinates or blueprint are produced, and CoordX and CoordY keep
                            // their defaults.
                            if (ownerUnit != null && targetUnit != null) {
                                CoordX = ownerUnit.Position.x;
                                CoordY = ownerUnit.Position.y;

                                world.SendBluePrint (KillUnit.Construct (TargetId, OwnerId, OwnerRole, TargetRole, ownerUnit.DescriptionId, targetUnit.DescriptionId, targetUnit.Tag, Time));
                            }
                        }
                    }
                }

                /// <summary>
                /// Increments the team's hero and Roshan frag counters as flagged and returns the
                /// team summary, so the caller can pass it on for experience.
                /// </summary>
                private SummaryTeamStatisticsInfo ChangeHeroKillStat(IServerWorld world, Boolean bRoshanKilled, Boolean bHeroKilled, int killerTeamId ) {
                    var tUnitStat = world.StatSummary.GetSummaryTeam(killerTeamId);
                    if (bHeroKilled)
                        ++tUnitStat.FragsHero;
                    if (bRoshanKilled)
                        ++tUnitStat.FragsRoshan;
                    return tUnitStat;
                }
            }

            // LevelUp
            public class LevelUpEvent : Statistics.StatisticEvent {
                /// <summary>
                /// A team-level event without an owner unit; Process is empty, so the event only
                /// serves enumeration and serialization.
                /// </summary>
                public LevelUpEvent(Time time, int teamId, int level) : base(time) {
                    TeamId = teamId;
                    Level = level;
                }
                public int TeamId { get; private set; }
                public int Level { get; private set; }

                public override Statistics.EventType EventType { get { return Statistics.EventType.LevelUp; } }

                public override void Process(IServerWorld world) {
                }
            }

            // Respawn
            public class RespawnEvent : Statistics.StatisticEvent {
                /// <summary>
                /// Process is empty, so a respawn is only recorded for enumeration and
                /// serialization.
                /// </summary>
                public RespawnEvent(ID<IEntity> ownerId, BattleTopology.PlayerRole ownerRole, UnitClassValue ownerUnitClass, Time time)
                    :base(ownerId, ownerRole, ownerUnitClass, time) { }
                public override Statistics.EventType EventType { get { return Statistics.EventType.Respawn; } }

                public override void Process(IServerWorld world) {
                }
            }

            // StartBattle
            public class StartBattleEvent : Statistics.StatisticEvent {
                readonly BattleTopology mTopology;
                public StartBattleEvent(Time time, BattleTopology topology) : base(time) { mTopology = topology; }

                public override Statistics.EventType EventType { get { return Statistics.EventType.StartBattle; } }

                /// <summary>
                /// Builds the team summaries from the topology; KillEvent and TimedExperienceEvent
                /// read team summaries from the same StatSummary.
                /// </summary>
                public override void Process(IServerWorld world) {
                    world.StatSummary.ConstructTeamsStatictics(mTopology);
                }
            }

            // TimedExperienceEvent
            public class TimedExperienceEvent : Statistics.ExperienceEvent {
                public TimedExperienceEvent(Time time, int experience) : base(time, experience) { }

                public override Statistics.EventType EventType { get { return Statistics.EventType.TimedExperience; } }

                /// <summary>
                /// Passes every enumerated team summary to ChangeTeamExperience, not just one team.
                /// </summary>
                public override void Process(IServerWorld world) {
                    foreach (var tUnit in world.StatSummary.EnumTeamsSummary())
                        ChangeTeamExperience(tUnit);
                }
            }

            // Experience Event
            public abstract partial class ExperienceEvent : Statistics.StatisticEvent {
                /// <summary>
                /// The protected constructor serves team-wide events that have no owner unit; the
                /// public one also records the owner.
                /// </summary>
                protected ExperienceEvent(Time time, int experience) : base(time) {
                    Experience = experience;
                }
                public ExperienceEvent(ID<IEntity> ownerId, BattleTopology.PlayerRole ownerRole, UnitClassValue ownerUnitClass, Time time, int experience)
                            :base(ownerId, ownerRole, ownerUnitClass, time) {
                    Experience = experience;
                }
            }        
        }
    }
}
