/*
 * Holds the trusted-side battle triggers, the set that ticks them, a UI object group and several
 * pooled logic impacts. Triggers are created with the world controller, started with Start, then
 * ticked by TriggerSet until they report IsDead, at which point the set drops them.
 * StatisticsKillingTrigger keeps a band list whose slot 0 is the killer and whose later slots are
 * assistants, and it counts heroes from that list. Each impact follows one lifecycle: a static
 * Construct takes an instance from ObjectPool, ConstructInternal fills it, Apply pushes the effect
 * onto the target keyed by the impact's Id, and Collect resets fields before the instance goes
 * back for reuse.
 */
using System;
using System.Collections.Generic;
using Shared;
using Shared.Battle;
using Shared.Pool;
using UnityEngine;
using Log = global::Log;

namespace Shared.Battle
{
	/// <summary>
	/// Trusted logic
	/// </summary>
	public partial class Trusted : Common
	{
        protected partial class StatisticsKillingTrigger : Trigger
        {
            /// <summary>
            /// One entry of the band list. Its role, direct flag and unit are set only through the
            /// constructor, so replacing a killer means storing a new GangMember in the slot rather
            /// than editing the old one.
            /// </summary>
            private class GangMember
            {
                public enum GangRole
                {
                    Killer,
                    Assistent
                }

                public GangMember(GangRole role, bool isDirect, IUnitImpl unit)
                {
                    Role = role;
                    IsDirect = isDirect;
                    Unit = unit;
                }

                public GangRole Role { get; private set; }
                public bool IsDirect { get; private set; }
                public IUnitImpl Unit { get; private set; }
            }

            /// <summary>
            /// Finds the first band entry whose unit has the given id. It returns true only if that
            /// entry is the Killer and was marked direct. An unknown id, or an assistant, gives
            /// false.
            /// </summary>
            private bool IsDirectAffector(ID<IEntity> id)
            {
                // Every band loop in this class uses the same shape: i holds the count and ie is
                // the running index.
                for (int i = mBand.Count, ie = 0; ie < i; ie++)
                {
                    GangMember member = mBand[ie];
                    if (member.Unit.Id == id)
                        return member.Role == GangMember.GangRole.Killer && member.IsDirect;
                }

                return false;
            }

            /// <summary>
            /// Returns true only when a new member was actually added and the band's hero count
            /// then reaches maxHeroesInTeam. A duplicate id gives false even if the band is already
            /// at the limit, so callers see the limit only once, on the add that reaches it.
            /// Example: with max 2 and one hero already in the band, adding a second hero returns
            /// true; adding that same hero again returns false.
            /// </summary>
            private bool TryAddMemberAndCheckMaxHeroCounts(int maxHeroesInTeam, ID<IEntity> ownerId, bool isDamage, bool isDirect)
            {
                if (TryAddBandMember(ownerId, isDamage, isDirect))
                {
                    if (HeroesInBandCount() >= maxHeroesInTeam)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Ignores ids already in the band and ids the world cannot resolve. For a damage
            /// contribution, when slot 0 is not a hero, the new unit takes slot 0 as a non-direct
            /// Killer and the direct argument is dropped. In every other case the unit is appended
            /// as an assistant with the given direct flag. The damage branch reads mBand[0], so the
            /// band must already hold a killer before any damage add.
            /// </summary>
            private bool TryAddBandMember(ID<IEntity> id, bool damage, bool direct)
            {
                for (int i = mBand.Count, ie = 0; ie < i; ie++)
                {
                    GangMember member = mBand[ie];
                    if (member.Unit.Id == id)
                        return false;
                }

                IUnitImpl unit = mWorld.FindUnit(id);
                if (unit == null)
                    return false;

                if (damage)
                {
                    // Example: slot 0 holds a tower and a hero now deals damage. The hero becomes
                    // the Killer with IsDirect false, and the tower is no longer in the band at
                    // all.
                    GangMember meanKiller = mBand[0];
                    if (!meanKiller.Unit.ClassType.Matches(UnitClassType.Hero))
                    {
                        mBand[0] = new GangMember(GangMember.GangRole.Killer, false, unit);
                        return true;
                    }
                }

                mBand.Add(new GangMember(GangMember.GangRole.Assistent, direct, unit));
                return true;
            }

            /// <summary>
            /// Counts every band entry, then subtracts one when the killer in slot 0 is not a hero.
            /// Assistants are counted without a class check. Example: a creep killer with two
            /// assistants gives 3 - 1 = 2. An empty band gives 0.
            /// </summary>
            private int HeroesInBandCount()
            {
                int heroes = mBand.Count;

                if (heroes > 0)
                {
                    if (!mBand[0].Unit.ClassType.Matches(UnitClassType.Hero))
                        heroes--;
                }

                return heroes;
            }

            /// <summary>
            /// Scans the units the selector returns for the hero class (the second argument is
            /// passed as given). It is true as soon as one of them is on teamId and its position
            /// falls inside the region circle.
            /// </summary>
            private bool HasAliveTeammateHeroInRegion(int teamId, Geom2d.Circle region)
            {
                UnitClassValue classValue = new UnitClassValue(UnitClassType.Hero);
                var units = mWorld.Selector.SelectUnits(classValue, true);
                foreach (var unit in units)
                {
                    var role = unit.Role;
                    if (role.TeamId == teamId && region.Intersect(unit.Position))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Walks kill statistics in the order EnumerateLatestEvents yields them and counts hero
            /// victims from checkTeamId. Non-hero kills are skipped. The first hero victim from
            /// another team ends the walk. The count is capped at mSerialKillingSequence - 1.
            /// </summary>
            private int GetSerialKillingCount(int checkTeamId)
            {
                int count = 0;

                // Example: with a sequence of 3 the cap is 2. Victims A-hero, creep, A-hero stop
                // at count 2. Victims A-hero, B-hero stop at count 1.
                int maxSerial = mSerialKillingSequence - 1;

                var statEvents = mWorld.StatEvents.EnumerateLatestEvents<Statistics.KillEvent>(Statistics.EventType.Kill, Time.Zero);
                foreach (var statEvent in statEvents)
                {
                    if (statEvent.TargetUnitClass.Matches(UnitClassType.Hero))
                    {
                        if (checkTeamId != statEvent.TargetRole.TeamId)
                        {
                            break;
                        }
                        else
                        {
                            count++;
                            if (count >= maxSerial)
                                break;
                        }
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Detects changes in each team's progress and level between ticks and sends the matching
        /// notifications.
        /// </summary>
        protected class TeamProgressTrigger : Trigger
        {
            /// <summary>
            /// Snapshot per team id, taken in Start and rewritten only after a change is detected.
            /// </summary>
            private Dictionary<int, KeyValuePair<int, int>>
                mTeamsProgress = new Dictionary<int, KeyValuePair<int, int>>(); // <progress, level>

            public TeamProgressTrigger(ITrustedWorldController world)
                : base (world)
            {
            }

            /// <summary>
            /// Records the starting progress and level of every team the statistics summary lists.
            /// Start must run before Tick, and each team may appear only once, because
            /// Dictionary.Add throws on a repeated key.
            /// </summary>
            public override bool Start()
            {
                var teams = mWorld.StatSummary.EnumTeamsSummary();
                foreach (var team in teams)
                {
                    mTeamsProgress.Add(team.TeamId, new KeyValuePair<int, int>(team.TeamProgress, team.Level));
                }

                return true;
            }

            /// <summary>
            /// Compares each team against its stored snapshot. Progress and level are checked
            /// independently, so a single tick can send both notifications. Example: stored (3, 5)
            /// and current (4, 6) notifies units and levels up heroes, then stores (4, 6).
            /// </summary>
            public override void Tick()
            {
                var teams = mWorld.StatSummary.EnumTeamsSummary();
                foreach (var team in teams)
                {
                    // The indexer throws KeyNotFoundException for a team id that Start did not
                    // record, so the set of teams is assumed fixed after Start.
                    KeyValuePair<int, int> teamInfo = mTeamsProgress[team.TeamId];

                    bool isTeamProgressChange = false;

                    if (teamInfo.Key != team.TeamProgress)
                    {
                        isTeamProgressChange = true;

                        NotifyTeamUnits(team);
                    }

                    if (teamInfo.Value != team.Level)
                    {
                        isTeamProgressChange = true;

                        NotifyHeroesLevelUp(team);
                    }

                    if (isTeamProgressChange)
                    {
                        mTeamsProgress[team.TeamId] = new KeyValuePair<int, int>(team.TeamProgress, team.Level);
                    }
                }
            }

            /// <summary>
            /// Sends the new progress value to every unit whose role is on the team. This filter
            /// does not check for alive units or for class.
            /// </summary>
            private void NotifyTeamUnits(SummaryTeamStatisticsInfo team)
            {
                var teamUnits = mWorld.Selector.SelectUnits(delegate(IUnitImpl unit)
                {
                    return unit.Role.TeamId == team.TeamId;
                });

                foreach (var teamUnit in teamUnits)
                {
                    teamUnit.UpdateTeamProgress(team.TeamProgress);
                }
            }

            /// <summary>
            /// Raises a per-hero LevelUpEvent only for alive heroes of the team. It then records a
            /// single team-level statistics event stamped with the tick start, whether or not any
            /// hero matched.
            /// </summary>
            private void NotifyHeroesLevelUp(SummaryTeamStatisticsInfo team)
            {
                IEnumerable<IUnitImpl> teamHeroes = mWorld.Selector.SelectUnits(delegate(IUnitImpl unit)
                {
                    return unit.Role.TeamId == team.TeamId && unit.IsAlive && unit.ClassType.Matches(UnitClassType.Hero);
                });

                foreach (var teamHero in teamHeroes)
                {
                    mWorld.EventManager.Rise(new Events.LevelUpEvent(teamHero.Id, team.Level));
                }

                var levelUpEvent = new Statistics.LevelUpEvent(mWorld.TickStart, team.TeamId, team.Level);
                mWorld.StatEvents.AddEvent(levelUpEvent);
            }
        }

        /// <summary>
        /// Emits a timed-experience statistics event once per elapsed TimedExperienceTimeout,
        /// measured from the tick time seen in Start.
        /// </summary>
        protected class TimedExperienceTrigger : Trigger
        {
            private Time mPrevTickTime = Time.Zero;

            public TimedExperienceTrigger(ITrustedWorldController world)
                : base(world)
            {
            }

            public override bool Start()
            {
                mPrevTickTime = mWorld.TickStart;

                return true;
            }

            /// <summary>
            /// The stored time advances by exactly one timeout on each firing, so after a long gap
            /// the missed intervals are caught up at most one per tick. Example: timeout 10, stored
            /// 0, TickStart 25 fires and stores 10; a tick at 26 fires again and stores 20. Each
            /// event carries the tick time, not the interval boundary.
            /// </summary>
            public override void Tick()
            {
                if (mWorld.TickStart >= mPrevTickTime + mWorld.MissionConstants.TimedExperienceTimeout)
                {
                    mPrevTickTime += mWorld.MissionConstants.TimedExperienceTimeout;
                    mWorld.StatEvents.AddEvent(new Statistics.TimedExperienceEvent(mWorld.TickStart, mWorld.MissionConstants.TimedExperienceValue));
                }
            }
        }
		
        /// <summary>
        /// Watches HP changes on towers and, at most once per cooldown, sends a tower ping to the
        /// tower's team when no hero of the tower's role stands near it.
        /// </summary>
        protected class TowerPingTrigger : Trigger
        {
            /// <summary>
            /// Distance to the tower body within which a hero counts as guarding it. The cooldown
            /// constant is in seconds, converted through DeltaTime.FromSeconds.
            /// </summary>
            private const float CTRL_AUTOPING_DISTANCE = 1;
            private const int CTRL_AUTOPING_COOLDOWN_TIME = 20;

            /// <summary>
            /// Tick time of the last ping actually sent, per tower id. It is created in Start, so
            /// Tick needs Start to have run first.
            /// </summary>
            private Dictionary<ID<IEntity>, Time> _lastPingTime; // <UID, value>


            public TowerPingTrigger(ITrustedWorldController world)
                : base (world)
            {
            }

            public override bool Start()
            {
                _lastPingTime = new Dictionary<ID<IEntity>, Time>();
                return true;
            }

            /// <summary>
            /// Processes every ChangeHPEvent the event manager holds this tick. Non-tower targets
            /// are ignored. A tower pings if it has never pinged or if its cooldown has fully
            /// passed.
            /// </summary>
            public override void Tick()
            {

                var changeHpEvents = mWorld.EventManager.Events<Events.ChangeHPEvent>();
                foreach (var evt in changeHpEvents)
                {
                    IUnitImpl target = mWorld.FindUnit(evt.TargetId);
                    if (target == null)
                    {
                        // An event whose target can no longer be found raises a debug assertion
                        // and is skipped, so the remaining events are still handled.
                        DBG.Diagnostics.Assert(false, "Target is null, Id: {0}", evt.TargetId);
                        continue;
                    }

                    if (target.ClassType.Matches(UnitClassType.Tower))
                    {
                        if (_lastPingTime.ContainsKey(target.Id))
                        {
                            // The comparison uses <= 0, so the ping is allowed exactly at the
                            // cooldown boundary. Example: last ping at 100 s passes again at 120 s
                            // but not at 119 s. After a ping in this tick, later HP events on the
                            // same tower fail the check because last + 20 > TickStart.
                            if ((_lastPingTime[target.Id] + DeltaTime.FromSeconds(CTRL_AUTOPING_COOLDOWN_TIME)).CompareTo(mWorld.TickStart) <= 0)
                                TryPingClient(target);
                        }
                        else
                        {
                            TryPingClient(target);
                        }
                    }
                }
            }

            // ѕопытатьс€ попинговать юзера
            private void TryPingClient(IUnitImpl tower)
            {
                // Selects heroes whose Role equals the tower's Role, using the Role type's ==
                // operator.
                IEnumerable<IUnitImpl> MOBAUnits = mWorld.Selector.SelectUnits(delegate(IUnitImpl u)
                    { return u.Role == tower.Role && u.ClassType.Matches(UnitClassType.Hero); });

                bool controlled = false;
                foreach (var unit in MOBAUnits)
                {
                    // Units that do not match UnitClassValue.UnitMask in absolute mode are ignored
                    // when looking for a guard.
                    if (!UnitClassValue.UnitMask.Matches(unit.ClassType, absolute: true))
                        continue;
                    // A single hero within CTRL_AUTOPING_DISTANCE of the tower body suppresses the
                    // ping. The loop stops at the first such hero.
                    float distance = mWorld.GeometryManager.DistanceToUnitBody(tower, unit);
                    if (distance <= CTRL_AUTOPING_DISTANCE)
                    {
                        controlled = true;
                        break;
                    }
                }

                // The cooldown timestamp is written only inside PingClient, so a suppressed ping
                // does not start a cooldown, and the next HP change re-checks for guards.
                if (!controlled)
                    PingClient(tower);
            }

            // Ќепосредственно, пингует
            private void PingClient(IUnitImpl tower)
            {
                // Stamps the tower's cooldown with the current tick time. It then sends a
                // TowerPing blueprint for the tower id to each role the topology lists for the
                // tower's team.
                var unitId = tower.Id;
                if (_lastPingTime.ContainsKey(unitId))
                {
                    _lastPingTime[unitId] = mWorld.TickStart;
                }
                else
                {
                    _lastPingTime.Add(unitId, mWorld.TickStart);
                }

                var alliedPlayersRoles = mWorld.Topology.EnumerateTeam(tower.Role.TeamId);
                foreach(var alliedPlayerRole in alliedPlayersRoles)
                    mWorld.SendBluePrint(alliedPlayerRole, Shared.Battle.Blueprints.TowerPing.Construct(unitId));
            }
        }
 

        /// <summary>
        /// Base for triggers. Each instance gets a fresh ID&lt;ITrigger&gt; from the world. It
        /// stays alive until Cancel, after which TriggerSet removes it at the end of that set's
        /// next Tick.
        /// </summary>
        protected abstract class Trigger : ITrigger
        {
            protected ITrustedWorldController mWorld;
            private ID<ITrigger> mId;
            /// <summary>
            /// Only Cancel sets this flag; nothing in these types resets it.
            /// </summary>
            private bool mIsDead;

            public abstract bool Start();
            public abstract void Tick();

            protected Trigger(ITrustedWorldController world)
            {
                mWorld = world;

                mId = new ID<ITrigger>(world);
                mIsDead = false;
            }

            public virtual void Cancel()
            {
                mIsDead = true;
            }

            public ID<ITrigger> Id
            {
                get { return mId; }
            }

            public bool IsDead
            {
                get { return mIsDead; }
            }
        }

        /// <summary>
        /// Owns triggers keyed by their Id and ticks them together.
        /// </summary>
        protected class TriggerSet
        {
            /// <summary>
            /// Protected so derived sets can reach the triggers directly. The removal list is
            /// reused across ticks so no new list is allocated each time.
            /// </summary>
            protected Dictionary<ID<ITrigger>, ITrigger> mTriggers = new Dictionary<ID<ITrigger>, ITrigger>();
            private List<ID<ITrigger>> mListOfTriggersToRemove = new List<ID<ITrigger>>();

            /// <summary>
            /// Rejects null and an Id already present, and returns whether the trigger was added.
            /// </summary>
            public bool Add(ITrigger trigger)
            {
                if (trigger != null && !mTriggers.ContainsKey(trigger.Id))
                {
                    mTriggers.Add(trigger.Id, trigger);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Needs a valid id that is present. It returns false otherwise, with no exception.
            /// </summary>
            public bool Remove(ID<ITrigger> id)
            {
                if (id.IsValid && mTriggers.ContainsKey(id))
                {
                    mTriggers.Remove(id);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Every trigger is ticked, including one cancelled since the last tick, and is checked
            /// for IsDead right after its own Tick. Dead ids are collected first and removed after
            /// the loop, because removing from a Dictionary while enumerating it throws
            /// InvalidOperationException. A trigger that cancels itself inside Tick is therefore
            /// dropped in the same pass.
            /// </summary>
            public void Tick()
            {
                foreach (KeyValuePair<ID<ITrigger>, ITrigger> it in mTriggers)
                {
                    it.Value.Tick();

                    if (it.Value.IsDead)
                    {
                        mListOfTriggersToRemove.Add(it.Key);
                    }
                }

                // удал€ем мЄртвых триггеров
                if (mListOfTriggersToRemove.Count > 0)
                {
                    for (int iBeg = 0; iBeg < mListOfTriggersToRemove.Count; iBeg++)
                    {
                       mTriggers.Remove(mListOfTriggersToRemove[iBeg]);
                    }
                    mListOfTriggersToRemove.Clear();
                }
            }
        }

        /// <summary>
        /// Groups the UI objects created for one effect owner and caster. It keeps only the UI
        /// actions that their rune parameter enables, so that Update, Destroy and Restart act on
        /// all of them at once.
        /// </summary>
        protected class UIObjectSet
        {
            private readonly IServerWorld mWorld;
            private readonly ID<IEntity> mEffectOwnerId;
            private readonly ID<IEntity> mCasterId;
            private readonly string mCastByAbility;

            /// <summary>
            /// Both lists stay null until their first entry is added, so every reader checks for
            /// null first.
            /// </summary>
            private List<UIObject> mObjects;
            private List<UIActionData> mUIActions;

            public UIObjectSet(string castByAbility, IServerWorld world, ID<IEntity> effectOwnerId, ID<IEntity> casterId, IList<UIActionData> uiActions, IActiveRunes activeRunes, byte count, byte maxCount, Time ttl)
            {
                mCastByAbility = castByAbility;
                mWorld = world;
                mEffectOwnerId = effectOwnerId;
                mCasterId = casterId;

                // A null uiActions list counts as empty. Each action's IsEnabled parameter is
                // evaluated against the active runes once, here, so a later rune change does not
                // alter which actions Restart rebuilds.
                for (int i = uiActions != null ? uiActions.Count : 0, ie = 0; ie < i; ie++)
                {
                    UIActionData data = uiActions[ie];

                    bool isItEnabled = RuneParameterCommonFactory.Instance.BuidAndEvaluateBoolParameter(data.IsEnabled, activeRunes);
                    if (!isItEnabled)
                        continue;

                    if (mUIActions == null)
                        mUIActions = new List<UIActionData>();

                    mUIActions.Add(data);
                }

                Setup(count, maxCount, ttl);
            }

            /// <summary>
            /// Calls CreateUI for each enabled action. When no action was enabled, nothing is
            /// created.
            /// </summary>
            private void Setup(byte count, byte maxCount, Time ttl)
            {
                for (int i = mUIActions != null ? mUIActions.Count : 0, ie = 0; ie < i; ie++)
                {
                    UIActionData data = mUIActions[ie];
                    CreateUI(data, count, maxCount, ttl);
                }
            }

            private void CreateUI(UIActionData data, byte count, byte maxCount, Time ttl)
            {
                if (!CanCreate(data))
                    return;

                // Objects the world returns as null are skipped, so mObjects can hold fewer
                // entries than there are enabled actions.
                UIObject obj = mWorld.CreateUIObject(mCastByAbility, mEffectOwnerId, mCasterId, data, ttl, count, maxCount);
                if (obj != null)
                {
                    if (mObjects == null)
                        mObjects = new List<UIObject>();

                    mObjects.Add(obj);
                }
            }

            private bool CanCreate(UIActionData data)
            {
                return true;
            }

            /// <summary>
            /// Passes the new count and time-to-live to every live object. maxCount is fixed at
            /// creation and changes only through Restart.
            /// </summary>
            public void Update(byte count, Time ttl)
            {
                if (mObjects != null)
                {
                    foreach (UIObject obj in mObjects)
                    {
                        obj.Update(count, ttl);
                    }
                }
            }

            /// <summary>
            /// Force-destroys every object, including self-controlled ones, and empties the list.
            /// The filtered actions are kept, so Restart can rebuild from them.
            /// </summary>
            public void Destroy()
            {
                if (mObjects != null)
                {
                    foreach (UIObject obj in mObjects)
                    {
                        obj.MarkForceDestroy(includeSelfControlled: true);
                    }

                    mObjects.Clear();
                }
            }

            /// <summary>
            /// Order matters: Destroy must run first, or the new objects would be added next to the
            /// old ones in mObjects.
            /// </summary>
            public void Restart(byte count, byte maxCount, Time ttl)
            {
                Destroy();
                Setup(count, maxCount, ttl);
            }
        }

        // Impacts for generic effects
        protected class AbilityCast : LogicImpact
        {
            /// <summary>
            /// End time of the cast, taken from start time and lifetime through Time.CropInfinity.
            /// It is used for both the casting state and the movement restriction.
            /// </summary>
            private Time mTillTime;
            private AbilityCastType mCastType;

            public AbilityCast()
            {
            }

            /// <summary>
            /// Pooled factory. The instance comes from ObjectPool and is filled by
            /// ConstructInternal before it is returned.
            /// </summary>
            public static AbilityCast Construct(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, AbilityCastType castType, ILogicImpactOwner owner = null)
            {
                AbilityCast impact = ObjectPool<AbilityCast>.Allocate();
                impact.ConstructInternal(casterId, target, time, lifeTime, castType, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, AbilityCastType castType, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.AbilityCast, casterId, target, owner);
                mTillTime = Time.CropInfinity(time, lifeTime);
                mCastType = castType;
            }

            /// <summary>
            /// Resets the cast fields after the base reset so that a pooled instance holds no
            /// previous cast.
            /// </summary>
            protected override void Collect()
            {
                base.Collect();

                mCastType = AbilityCastType.None;
                mTillTime = Time.Zero;
            }

            /// <summary>
            /// Sets the casting state and blocks self-movement under this impact's Id, both until
            /// the same end time.
            /// </summary>
            protected override void Apply()
            {
                mTarget.TrustedUnitParams.SetCasting(mCastType, mTillTime);
                mTarget.TrustedUnitParams.RestrictSelfMoving(Id, mTillTime);
            }

            /// <summary>
            /// Only the casting state is reset here; the movement restriction is keyed by Id and is
            /// not touched in this method.
            /// </summary>
            protected override void Clear()
            {
                mTarget.TrustedUnitParams.SetCasting(AbilityCastType.None, Time.Zero);
                // base clears mTarget so call it after all useful calls
                base.Clear();
            }
        }

        /// <summary>
        /// Pushes a strategy onto the target, optionally with a speed modifier, both keyed by this
        /// impact's Id. The impact type is supplied by the caller.
        /// </summary>
        protected class BehaviourImpact : LogicImpact
        {
            private IStrategy mStrategy;
            private float mSpeedModifier;

            public BehaviourImpact()
            {
            }

            public static BehaviourImpact Construct(ImpactType impactType, ID<IEntity> casterId, ITrustedUnit target, IStrategy strategy, float speedModifier, ILogicImpactOwner owner = null)
            {
                BehaviourImpact impact = ObjectPool<BehaviourImpact>.Allocate();
                impact.ConstructInternal(impactType, casterId, target, strategy, speedModifier, owner);
                return impact;
            }

            /// <summary>
            /// Protected rather than private, so derived impacts can reuse this setup.
            /// </summary>
            protected void ConstructInternal(ImpactType impactType, ID<IEntity> casterId, ITrustedUnit target, IStrategy strategy, float speedModifier, ILogicImpactOwner owner)
            {
                ConstructInternal(impactType, casterId, target, owner);
                mStrategy = strategy;
                mSpeedModifier = speedModifier;
            }

            protected override void Collect()
            {
                base.Collect();

                mStrategy = null;
                mSpeedModifier = 0;
            }

            protected override void Apply()
            {
                mTarget.TrustedStrategy.PushImpactStrategy(mStrategy, Id);

                // A modifier of exactly 0 means no speed change, so nothing is registered for it.
                if (mSpeedModifier != 0f)
                {
                    mTarget.TrustedUnitSpeed.SetSpeedModifier(Id, mSpeedModifier);
                }
            }
        }

        protected class BlindImpact : LogicImpact
        {
            /// <summary>
            /// End time of the attack restriction, set from start and lifetime through
            /// Time.CropInfinity.
            /// </summary>
            private Time mTillTime;

            public BlindImpact()
            {
            }

            public static BlindImpact Construct(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner = null)
            {
                BlindImpact impact = ObjectPool<BlindImpact>.Allocate();
                impact.ConstructInternal(casterId, target, time, lifeTime, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.Blind, casterId, target, owner);
                mTillTime = Time.CropInfinity(time, lifeTime);
            }

            protected override void Collect()
            {
                base.Collect();
                mTillTime = Time.Zero;
            }

            /// <summary>
            /// Blocks attacking until the end time, recording the caster, then marks the target
            /// blind. Both use this impact's Id.
            /// </summary>
            protected override void Apply()
            {
                mTarget.TrustedUnitParams.RestrictAttacking(Id, CasterId, mTillTime);
                mTarget.TrustedUnitParams.Blind(Id);
            }
        }

        /// <summary>
        /// Carries no data of its own. Apply only registers lethal-damage catching on the target
        /// under this impact's Id.
        /// </summary>
        protected class CatchLethalDamageImpact : LogicImpact 
        {
            public CatchLethalDamageImpact()
            {
            }

            public static CatchLethalDamageImpact Construct(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner = null)
            {
                CatchLethalDamageImpact impact = ObjectPool<CatchLethalDamageImpact>.Allocate();
                impact.ConstructInternal(casterId, target, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.CatchLethalDamage, casterId, target, owner);
            }

            protected override void Apply()
            {
                mTarget.TrustedUnitParams.CatchLethalDamage(Id);
            }
        }

        /// <summary>
        /// Plays a custom animation on the target. The type-taking ConstructInternal lets derived
        /// impacts reuse it with another ImpactType.
        /// </summary>
        protected class CustomAnimImpact : LogicImpact
        {
            /// <summary>
            /// An animation id of 0 means no animation; Collect resets it to that value.
            /// </summary>
            protected byte mAnimation;
            protected bool mIsAttack;

            public CustomAnimImpact()
            {
            }

            public static CustomAnimImpact Construct(ID<IEntity> casterId, ITrustedUnit target, byte anim, bool isAttack, ILogicImpactOwner owner = null)
            {
                CustomAnimImpact impact = ObjectPool<CustomAnimImpact>.Allocate();
                impact.ConstructInternal(casterId, target, anim, isAttack, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, byte anim, bool isAttack, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.CustomAnimState, casterId, target, anim, isAttack, owner);
            }

            protected void ConstructInternal(ImpactType type, ID<IEntity> casterId, ITrustedUnit target, byte anim, bool isAttack, ILogicImpactOwner owner)
            {
                ConstructInternal(type, casterId, target, owner);

                mAnimation = anim;
                mIsAttack = isAttack;
            }

            protected override void Collect()
            {
                base.Collect();

                mAnimation = 0;
                mIsAttack = false;
            }

            protected override void Apply()
            {
                // With animation 0, Apply does nothing, so the impact exists without changing the
                // target's animation.
                if (mAnimation != 0)
                {
                    mTarget.TrustedUnitParams.SetAnimation(Id, CasterId, mAnimation, mIsAttack);
                }
            }
        }

        /// <summary>
        /// Amplifies damage. Incoming influence goes to the target's defense and every other
        /// influence to its attack.
        /// </summary>
        protected class DamageAmplifyImpact : DamageModifyImpact
        {
            public DamageAmplifyImpact()
            {
            }

            public static DamageAmplifyImpact Construct(ID<IEntity> casterId, ITrustedUnit target, InfluenceType influence, IDamageModifyParams modifierParams, float value, bool isRelative, ILogicImpactOwner owner = null)
            {
                DamageAmplifyImpact impact = ObjectPool<DamageAmplifyImpact>.Allocate();
                impact.ConstructInternal(casterId, target, influence, modifierParams, value, isRelative, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, InfluenceType influence, IDamageModifyParams modifierParams, float value, bool isRelative, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.DamageAmplify, casterId, target, owner, influence, modifierParams, value, isRelative);
            }

            protected override void Apply()
            {
                if (mInfluence == InfluenceType.Incoming)
                {
                    mTarget.TrustedUnitDefense.SetIncomingDamageAmplifier(Id, mValue, mRelative);
                }
                else
                {
                    mTarget.TrustedUnitAttack.SetOutgoingDamageAmplifier(Id, mValue, mRelative);
                }
            }
        }

        /// <summary>
        /// Shared state for damage amplify and reduce impacts. The subclass decides the direction,
        /// so the stored magnitude is always non-negative.
        /// </summary>
        protected abstract class DamageModifyImpact : LogicImpact
        {
            protected InfluenceType mInfluence;
            protected bool mRelative;
            protected DamageModifyData mValue;

            protected DamageModifyImpact()
            {
            }

            protected void ConstructInternal(ImpactType impactType, ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner,
                InfluenceType influence, IDamageModifyParams modifierParams, float value, bool isRelative)
            {
                ConstructInternal(impactType, casterId, target, owner);
                mInfluence = influence;
                // Math.Abs drops the sign: -0.2 and 0.2 both store 0.2, and the subclass decides
                // whether that value amplifies or reduces.
                mValue = new DamageModifyData(CasterId, Math.Abs(value), modifierParams);
                mRelative = isRelative;
            }

            /// <summary>
            /// Only mValue is cleared; mInfluence and mRelative are overwritten by the next
            /// ConstructInternal.
            /// </summary>
            protected override void Collect()
            {
                base.Collect();
                mValue = null;
            }
        }

        /// <summary>
        /// Mirror of DamageAmplifyImpact that registers reductions instead of amplifiers.
        /// </summary>
        protected class DamageReduceImpact : DamageModifyImpact
        {
            public DamageReduceImpact()
            {
            }

            public static DamageReduceImpact Construct(ID<IEntity> casterId, ITrustedUnit target, InfluenceType influence, IDamageModifyParams modifierParams, float value, bool isRelative, ILogicImpactOwner owner = null)
            {
                DamageReduceImpact impact = ObjectPool<DamageReduceImpact>.Allocate();
                impact.ConstructInternal(casterId, target, influence, modifierParams, value, isRelative, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, InfluenceType influence, IDamageModifyParams modifierParams, float value, bool isRelative, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.DamageReduce, casterId, target, owner, influence, modifierParams, value, isRelative);
            }

            protected override void Apply()
            {
                if (mInfluence == InfluenceType.Incoming)
                {
                    mTarget.TrustedUnitDefense.SetIncomingDamageReduction(Id, mValue, mRelative);
                }
                else
                {
                    mTarget.TrustedUnitAttack.SetOutgoingDamageReduction(Id, mValue, mRelative);
                }
            }
        }

        /// <summary>
        /// Death as a total restriction. The target is also its own caster, the start is Time.Zero
        /// and the lifetime is infinite, and propagation is on.
        /// </summary>
        protected class DeathImpact : TotalRestrictionImpact
        {
            public DeathImpact()
            {
            }

            public static DeathImpact Construct(IUnitImpl target, byte animId, bool log, ILogicImpactOwner owner = null)
            {
                DeathImpact impact = ObjectPool<DeathImpact>.Allocate();
                impact.ConstructInternal(target, animId, log, owner);
                return impact;
            }

            protected void ConstructInternal(IUnitImpl target, byte animId, bool log, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.Death, target.Id, target, Time.Zero, DeltaTime.Infinity, animId, propagate : true, owner : owner);
                // With log set, the animation value present after the base construction is written
                // to the log.
                if (log)
                {
                    Log.i("Dead anim = {0}", mAnimation);
                }
            }

            /// <summary>
            /// After the base restrictions, the dead target is also closed to further affects under
            /// this impact's Id.
            /// </summary>
            protected override void Apply()
            {
                base.Apply();
                mTarget.TrustedUnitParams.RestrictAffects(Id);
            }
        }

        /// <summary>
        /// Registers a force on the target's speed. Every ForceImpact is constructed with
        /// ImpactType.SingularityWind, whatever force it carries.
        /// </summary>
        protected class ForceImpact : LogicImpact
        {
            private IForce mForce;

            public ForceImpact()
            {
            }

            public static ForceImpact Construct(ID<IEntity> casterId, ITrustedUnit target, IForce force, ILogicImpactOwner owner = null)
            {
                ForceImpact impact = ObjectPool<ForceImpact>.Allocate();
                impact.ConstructInternal(casterId, target, force, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, IForce force, ILogicImpactOwner owner)
            {
                base.ConstructInternal(ImpactType.SingularityWind, casterId, target, owner);
                mForce = force;
            }

            protected override void Collect()
            {
                base.Collect();
                mForce = null;
            }

            protected override void Apply()
            {
                mTarget.TrustedUnitSpeed.SetForce(Id, mForce);
            }
        }

        protected class ForceMovementImpact : TotalRestrictionImpact
        {
            public ForceMovementImpact()
            {
            }

            /// <summary>
            /// Builds the impact from a MoveStatus, which supplies caster, target, start, lifetime
            /// and animation. The status itself is passed as owner.
            /// </summary>
            public static ForceMovementImpact Construct(ImpactType type, MoveStatus status)
            {
                return ForceMovementImpact.Construct(type, status.CasterId, status.Target, status.StartTime, status.LifeTime, status.MoveStatusData.Animaton, status);
            }

            private static ForceMovementImpact Construct(ImpactType type, ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, byte animation, ILogicImpactOwner owner)
            {
                ForceMovementImpact impact = ObjectPool<ForceMovementImpact>.Allocate();
                impact.ConstructInternal(type, casterId, target, time, lifeTime, animation, propagate: true, owner: owner);
                return impact;
            }
        }

        /// <summary>
        /// Registers heal reduction on the target's defense under this impact's Id.
        /// </summary>
        protected class HealReduceImpact : LogicImpact
        {
            protected bool mRelative;
            protected float mValue;

            public HealReduceImpact()
            {
            }

            public static HealReduceImpact Construct(ID<IEntity> casterId, ITrustedUnit target, float value, bool isRelative, ILogicImpactOwner owner = null)
            {
                HealReduceImpact impact = ObjectPool<HealReduceImpact>.Allocate();
                impact.ConstructInternal(casterId, target, value, isRelative, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, float value, bool isRelative, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.HealReduce, casterId, target, owner);
                // The sign is dropped here too: -30 and 30 both store 30.
                mValue = Math.Abs(value);
                mRelative = isRelative;
            }

            protected override void Collect()
            {
                base.Collect();
                mValue = 0;
                mRelative = false;
            }

            protected override void Apply()
            {
                mTarget.TrustedUnitDefense.SetHealReduction(Id, mValue, mRelative);
            }
        }

        /// <summary>
        /// A total restriction with no animation. On top of it, Apply hides the target and blocks
        /// both affects and targeting on it.
        /// </summary>
        protected class HideImpact : TotalRestrictionImpact
        {
            public HideImpact()
            {
            }

            public static HideImpact Construct(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner = null)
            {
                HideImpact impact = ObjectPool<HideImpact>.Allocate();
                impact.ConstructInternal(casterId, target, time, lifeTime, owner);
                return impact;
            }

            protected void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.Hide, casterId, target, time, lifeTime, animation: 0, propagate: true, owner: owner);
            }

            protected override void Apply()
            {
                base.Apply();
                mTarget.TrustedUnitParams.Hide(Id);
                mTarget.TrustedUnitParams.RestrictAffects(Id);
                mTarget.TrustedUnitParams.RestrictTargeting(Id);
            }
        }

        protected class ImmunityImpact : LogicImpact
        {
            /// <summary>
            /// Rule overrides and the dispell flag are read back through the RulesOverrides and
            /// NeedCheckRejectRules properties rather than applied to the target.
            /// </summary>
            protected IEnumerable<int> mRulesOverrides;
            protected bool mDispellImmunity;

            public ImmunityImpact()
            {
            }

            public override IEnumerable<int> RulesOverrides
            {
                get { return mRulesOverrides; }
            }

            protected override bool NeedCheckRejectRules
            {
                get { return mDispellImmunity; }
            }

            public static ImmunityImpact Construct(ID<IEntity> casterId, ITrustedUnit target, IEnumerable<int> overrides, bool dispell, ILogicImpactOwner owner = null)
            {
                ImmunityImpact impact = ObjectPool<ImmunityImpact>.Allocate();
                impact.ConstructInternal(casterId, target, overrides, dispell, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, IEnumerable<int> overrides, bool dispell, ILogicImpactOwner owner)
            {
                // Constructed with ImpactType._COUNT as its type, unlike the other impacts here.
                ConstructInternal(ImpactType._COUNT, casterId, target, owner);
                mRulesOverrides = overrides;
                mDispellImmunity = dispell;
            }

            protected override void Collect()
            {
                base.Collect();
                mRulesOverrides = null;
                mDispellImmunity = false;
            }

            /// <summary>
            /// Intentionally empty: this impact acts only through the two overridden properties.
            /// </summary>
            protected override void Apply()
            {
                //nothing
            }
        }
        
        protected partial class InvisibilityImpact : LogicImpact
        {
            /// <summary>
            /// Parameterless constructor, in line with the other pooled impacts that ObjectPool
            /// allocates.
            /// </summary>
            public InvisibilityImpact()
            {}
        }        
	}
}
