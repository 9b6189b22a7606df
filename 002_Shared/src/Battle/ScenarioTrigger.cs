/*
 * Defines the PVE scenario trigger base class and its concrete conditions: a tagged unit reaching
 * an area, a spawner activating, a timer elapsing, tagged units dying or spawning, and a status
 * being applied. The scenario script calls Tick and then PostTick on each trigger every world
 * tick. Subclasses watch world events or state in OnTick or OnPostTick and call ConditionComplete
 * when their condition holds. The base class then activates the trigger's actions and counts their
 * completions. When the count reaches zero, the trigger either finishes and raises OnComplete
 * (run-once) or enters a cooldown and later restarts itself. Configuration comes from a storage
 * folder through Deserialize, which reads common fields and then hands the folder to the
 * subclass's OnDeserialize.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;


namespace Shared.Battle
{
    public partial class Trusted
    {
        // PVE Quest triggers
        protected partial class ScenarioTriggerAreaReached : ScenarioTrigger
        {
            #region Fields

            /// <summary>
            /// Stored by OnTick and read by OnPostTick, so the creation and killing events are only
            /// processed after OnTick has run at least once.
            /// </summary>
            private IServerWorld mWorld;
            private ScenarioFunction _targetFunction;
            private int mTargetAreaId = -1;
            /// <summary>
            /// Units created with one of the function's tags, added on creation and dropped when
            /// killed. These are the only units checked against the target area.
            /// </summary>
            private List<IUnitImpl> mUnitsWithTag = new List<IUnitImpl>();
            /// <summary>
            /// Ids of units that were in the area when the condition last completed. Such a unit
            /// does not report its tag again until it leaves the area, so a unit standing still
            /// cannot re-fire the trigger.
            /// </summary>
            private HashSet<ID<IEntity>> unitsFiredTriggerIDs = new HashSet<ID<IEntity>>();
            /// <summary>
            /// Rebuilt every OnTick with the tracked units currently inside the target area.
            /// </summary>
            private HashSet<ID<IEntity>> unitsInAreaNowIDs = new HashSet<ID<IEntity>>();
            #endregion

            protected override void OnPostTick(ITrustedWorldController world)
            {
                base.OnPostTick(world);

                foreach (var evt in mWorld.EventManager.Events<Events.CreationEvent>())
                {
                    IUnitImpl iUnitImpl = world.FindUnit(evt.TargetId);

                    // A unit is tracked once even if its tag matches several entries, because the
                    // loop breaks on the first match.
                    foreach (string tag in _targetFunction.Tags)
                    {
                        if (iUnitImpl.Tag == tag)
                        {
                            mUnitsWithTag.Add(iUnitImpl);
                            break;
                        }
                    }
                }

                foreach (var evt in mWorld.EventManager.Events<Events.KillingEvent>())
                {
                    IUnitImpl iUnitImpl = world.FindUnit(evt.TargetId);
                    if (mUnitsWithTag.Contains(iUnitImpl))
                        mUnitsWithTag.Remove(iUnitImpl);
                }
            }

            /// <summary>
            /// For each tracked unit, the movement system is asked for the area id at its collision
            /// cache id and the result is compared with the configured area. Example: with
            /// mTargetAreaId 4, a tagged unit in area 4 reports its tag, while one in area 7 is
            /// cleared from the fired set.
            /// </summary>
            protected override void OnTick(ITrustedWorldController world)
            {
                unitsInAreaNowIDs.Clear();
                mWorld = world;

                if (mUnitsWithTag != null)
                {
                    for (int i = 0; i < mUnitsWithTag.Count; i++)
                    {
                        IUnitImpl unitImpl = mUnitsWithTag[i];

                        int seriveAreaId = world.Movement.AreaID(unitImpl.CollisionCacheId);
                        if (seriveAreaId == mTargetAreaId)
                        {
                            // The tag is still recorded in the in-area set even when it is not
                            // reported, so it is marked as fired again if the condition completes.
                            if (!unitsFiredTriggerIDs.Contains(unitImpl.Id))
                                _targetFunction.AddTag(unitImpl.Tag);

                            unitsInAreaNowIDs.Add(unitImpl.Id);
                        }
                        else
                            if (unitsFiredTriggerIDs.Contains(unitImpl.Id))
                                unitsFiredTriggerIDs.Remove(unitImpl.Id);
                    }

                    // Recalculate also clears the function's reported tags, so only units that
                    // reported in this tick count.
                    if (_targetFunction.Recalculate())
                    {
                        ConditionComplete(world);
                        foreach (var id in unitsInAreaNowIDs)
                            unitsFiredTriggerIDs.Add(id);
                    }
                }
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                base.OnDeserialize(from);
                mTargetAreaId = from.GetItemAsInt("TargetAreaId");
                _targetFunction = new ScenarioFunction(from, "UnitTagFunction");
            }
        }
        /// <summary>
        /// Fires when one specific spawner, identified by its spawn point id, raises
        /// SpawnerActivated.
        /// </summary>
        protected class ScenarioTriggerSpawnerActivated : ScenarioTrigger
        {
            private ID<SpawnPointData> _targetSpawnerID;
            private IUnitSpawner _targetSpawner;
            private bool _inited;
            private ITrustedWorldController _world;

            public ScenarioTriggerSpawnerActivated()
            {
                Type = PVETriggerType.UnitSpawned;
                _inited = false;
            }

            /// <summary>
            /// The subscription is made only once, on the first tick, by scanning the world's
            /// spawners for a matching id. If none matches then, it is never searched for again.
            /// </summary>
            protected override void OnTick(ITrustedWorldController world)
            {
                if (_inited)
                    return;
                _inited = true;
                // Kept because the activation callback arrives without a world reference, and
                // ConditionComplete needs one.
                _world = world;

                if (_targetSpawner != null)
                    return;

                IEnumerable<IUnitSpawner> spawners = world.Spawners<IUnitSpawner>();
                foreach (IUnitSpawner spawner in spawners)
                {
                    if (spawner.Id == _targetSpawnerID)
                    {
                        _targetSpawner = spawner;
                        _targetSpawner.SpawnerActivated += OnSpawnerActivated;
                    }
                }
            }

            private void OnSpawnerActivated(IUnitSpawner spawner)
            {
                if (spawner.Id == _targetSpawnerID)
                {
                    // A run-once trigger unsubscribes after the first matching activation. A
                    // repeating one stays subscribed and relies on ConditionComplete's own guards
                    // to ignore calls during cooldown.
                    if (RunOnce)
                        _targetSpawner.SpawnerActivated -= OnSpawnerActivated;

                    ConditionComplete(_world);
                }
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                base.OnDeserialize(from);
                _targetSpawnerID = ID<SpawnPointData>.DeserializeFrom(from.GetItemAsInt("SpawnerId"));
            }
        }        
        /// <summary>
        /// Completes once the world clock passes tillTime, which is in seconds. On every restart
        /// the deadline is moved to the restart tick plus activationTime.
        /// </summary>
        protected class ScenarioTriggerTimer : ScenarioTrigger
        {
            #region Fields
            private float tillTime;
            private float activationTime;

            private bool isConditionComplete;
            #endregion

            public ScenarioTriggerTimer()
            {
                Type = PVETriggerType.Timer;
            }

            protected override void OnTick(ITrustedWorldController world)
            {
                if (!isConditionComplete)
                {
                    // The comparison is strict: with tillTime 17 the condition holds only on a
                    // tick whose end is after 17 seconds.
                    if (world.TickEnd.Seconds > tillTime)
                    {
                        isConditionComplete = true;
                        ConditionComplete(world);
                    }
                }
            }

            protected override void OnRestartTrigger(ITrustedWorldController world)
            {
                isConditionComplete = false;
                // Example: with activationTime 5, a restart on a tick starting at 12 seconds sets
                // tillTime to 17.
                tillTime = ((float)world.TickStart.Seconds) + activationTime;
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                base.OnDeserialize(from);
                activationTime = from.GetItemAsFloat("ACTIVATION_TIME");
                // Before any restart the deadline is measured from zero on the world clock, so the
                // first run fires once activationTime seconds of world time have passed.
                tillTime = activationTime;
            }
        }
        /// <summary>
        /// Completes when units whose tags match the target function have died, optionally only
        /// when killed by units matching the killer function.
        /// </summary>
        protected class ScenarioTriggerUnitDeath : ScenarioTrigger
        {
            #region Fields
            private ScenarioFunction _killerFunction;
            private ScenarioFunction _targetFunction;
            /// <summary>
            /// Maps a dead target's tag to its killer's tag, or to an empty string when no killer
            /// function is configured. One entry is kept per target tag, and it is removed when a
            /// unit with that tag is created again.
            /// </summary>
            private Dictionary<string, string> _killedUnits = new Dictionary<string, string>();
            #endregion

            public ScenarioTriggerUnitDeath()
            {
                Type = PVETriggerType.UnitDeath;
            }

            /// <summary>
            /// Kills are recorded before creations are handled, so a tag that dies and reappears in
            /// the same tick ends up absent from the map.
            /// </summary>
            protected override void OnPostTick(ITrustedWorldController world)
            {
                foreach (var evt in world.EventManager.Events<Events.KillingEvent>())
                    ProcessKilling(evt, world);
                
                foreach (var evt in world.EventManager.Events<Events.CreationEvent>())
                {
                    IUnitImpl unitImpl = world.FindUnit(evt.TargetId);
                    _killedUnits.Remove(unitImpl.Tag);
                }

                CheckCondition(world);
            }

            /// <summary>
            /// Because ScenarioFunction clears its context after each evaluation, every stored kill
            /// is reported again on each post-tick until the condition completes. With both
            /// functions configured, both must evaluate true.
            /// </summary>
            private void CheckCondition(ITrustedWorldController world)
            {
                if (_killedUnits.Count > 0)
                {
                    foreach (KeyValuePair<string, string> killerTargetTags in _killedUnits)
                    {
                        _targetFunction.AddTag(killerTargetTags.Key);
                        if (!String.IsNullOrEmpty(killerTargetTags.Value))
                            _killerFunction.AddTag(killerTargetTags.Value);
                    }

                    bool isComplete = _targetFunction.Recalculate();
                    // An empty killer function means no killer restriction, so only the target
                    // function decides.
                    if (!_killerFunction.IsEmpty)
                        isComplete = isComplete && _killerFunction.Recalculate();

                    if (isComplete)
                    {
                        ConditionComplete(world);
                        // Entries are cleared only on completion, so partial progress toward a
                        // multi-tag condition carries over between ticks.
                        _killedUnits.Clear();
                    }
                }
            }

            private void ProcessRespawn() { }

            /// <summary>
            /// Records a kill only when the target's tag appears in the target function's tags and,
            /// if a killer function exists, the killer's tag appears in its tags. Kills with an
            /// unknown killer or target are asserted and ignored.
            /// </summary>
            private void ProcessKilling(Events.KillingEvent killEvent, ITrustedWorldController world)
            {
                IUnitImpl killer = world.FindUnit(killEvent.AffectorId);
                IUnitImpl target = world.FindUnit(killEvent.TargetId);
                if (killer == null)
                {
                    DBG.Diagnostics.Assert(false, "Killer is null, Id: {0}", killEvent.AffectorId);
                    return;
                }

                if (target == null)
                {
                    DBG.Diagnostics.Assert(false, "Target is null, Id: {0}", killEvent.TargetId);
                    return;
                }

                for (int i = 0; i < _targetFunction.Tags.Count; i++)
                {
                    if (target.Tag.CompareTo(_targetFunction.Tags[i]) == 0)
                    {
                        if (!_killerFunction.IsEmpty)
                        {
                            for (int k = 0; k < _killerFunction.Tags.Count; k++)
                            {
                                // The first qualifying killer for a target tag is kept; later
                                // kills of units with the same tag do not overwrite it.
                                if (killer.Tag.CompareTo(_killerFunction.Tags[k]) == 0 && !_killedUnits.ContainsKey(target.Tag))
                                    _killedUnits.Add(target.Tag, killer.Tag);
                            }
                        }
                        else
                            if (!_killedUnits.ContainsKey(target.Tag))
                                _killedUnits.Add(target.Tag, string.Empty);
                    }
                }
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                base.OnDeserialize(from);

                _targetFunction = new ScenarioFunction(from, "TargetUnitTagFunction");
                _killerFunction = new ScenarioFunction(from, "KillerUnitTagFunction");
            }
        }
        /// <summary>
        /// Completes when newly created units whose tags belong to the target function satisfy the
        /// function's expression.
        /// </summary>
        protected class ScenarioTriggerUnitSpawned : ScenarioTrigger
        {
            #region Fields
            /// <summary>
            /// This constructor runs before Deserialize sets RunOnce, so RunOnce is still false
            /// here and the list is created.
            /// </summary>
            private List<IUnitImpl> _currentTickUnits; // юниты заспавненные за текущий тик
            /// <summary>
            /// Tagged units seen since the condition last completed. A repeating trigger removes
            /// them on completion, and a run-once trigger keeps them.
            /// </summary>
            private List<IUnitImpl> _spawnedUnits = new List<IUnitImpl>();
            private ScenarioFunction _targetFunction;
            #endregion

            public ScenarioTriggerUnitSpawned()
            {
                Type = PVETriggerType.UnitSpawned;

                if (!RunOnce)
                    _currentTickUnits = new List<IUnitImpl>();
            }

            protected override void OnPostTick(ITrustedWorldController world)
            {
                foreach (var evt in world.EventManager.Events<Events.CreationEvent>())
                {
                    IUnitImpl iUnitImpl = world.FindUnit(evt.TargetId);
                    if (_targetFunction.Tags.Contains(iUnitImpl.Tag))
                        _spawnedUnits.Add(iUnitImpl);
                }

                CheckCondition(world);
            }

            /// <summary>
            /// All accumulated units report their tags each call, because the function forgets
            /// reported tags after every Recalculate.
            /// </summary>
            private void CheckCondition(ITrustedWorldController world)
            {
                for (int i = 0; i < _spawnedUnits.Count; i++)
                {
                    if (!RunOnce)
                        _currentTickUnits.Add(_spawnedUnits[i]);

                    _targetFunction.AddTag(_spawnedUnits[i].Tag);
                }

                if (_targetFunction.Recalculate())
                {
                    ConditionComplete(world);

                    // Only units gathered in this call are removed, which for a repeating trigger
                    // means the same spawns are not counted toward the next round.
                    if (!RunOnce)
                        for (int i = 0, l = _currentTickUnits.Count; i < l; i++)
                            _spawnedUnits.Remove(_currentTickUnits[i]);
                }

                if (!RunOnce)
                    _currentTickUnits.Clear();
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                base.OnDeserialize(from);
                _targetFunction = new ScenarioFunction(from, "TargetUnitTagFunction");
            }
        }
        /// <summary>
        /// Completes for each ApplyStatusEvent that passes all configured filters: target tags,
        /// status name, ability, caster tag, minimum stacks and status flags. An empty or zero
        /// filter is skipped.
        /// </summary>
        protected class ScenarioTriggerStatusAdded : ScenarioTrigger
        {
            private string casterTag;
            private HashSet<string> targetsTagSet;
            private string statusName;
            private string abilityName;
            private int minStatusStacks;
            private int statusFlags;

            public ScenarioTriggerStatusAdded()
            {
            }

            /// <summary>
            /// ConditionComplete may be called once per matching event in the tick. Its own guard
            /// keeps only the first call effective while the condition is marked complete.
            /// </summary>
            protected override void OnPostTick(ITrustedWorldController world)
            {
                foreach (Events.ApplyStatusEvent evt in world.EventManager.Events<Events.ApplyStatusEvent>())
                    if (match(world, evt))
                        ConditionComplete(world);
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                base.OnDeserialize(from);

                casterTag = from.GetItemAsString("CasterTag");

                // A missing Targets folder leaves the set empty, which accepts any target.
                targetsTagSet = new HashSet<string>();
                StorageFolder targets = from.GetFolder("Targets");
                if (targets != null)
                    foreach (StorageString tag in targets.Items)
                        targetsTagSet.Add(tag.asString());

                statusName = from.GetItemAsString("Status");
                abilityName = from.GetItemAsString("Ability");
                minStatusStacks = from.GetItemAsInt("Stacks");
                statusFlags = from.GetItemAsInt("Flags");
            }

            /// <summary>
            /// Filters are combined with a logical AND, so one failing check makes the result
            /// false. An event without status info never matches.
            /// </summary>
            public bool match(IServerWorld world, Events.ApplyStatusEvent evt)
            {
                IUnitImpl target = world.FindUnit(evt.TargetId);
                IStatusInfo status = evt.Status;

                if (status == null)
                    return false;

                bool isMatch = true;

                // check target tag
                if (targetsTagSet.Count > 0)
                    isMatch = (isMatch && targetsTagSet.Contains(target.Tag));

                // check status name
                if (!String.IsNullOrEmpty(statusName))
                    isMatch = (isMatch && (status.Name == statusName));

                // check ability id
                if (!String.IsNullOrEmpty(abilityName))
                {
                    int abilityId = StaticDataFactory.Instance.GetAbilityId(abilityName);
                    // A negative id from the static data lookup (name not found) always fails this
                    // filter.
                    isMatch = (isMatch && ((abilityId >= 0) && (abilityId == evt.AbilityId)));
                }

                // check caster tag
                if (!String.IsNullOrEmpty(casterTag))
                {
                    IUnitImpl caster = world.FindUnit(evt.AffectorId);
                    isMatch = (isMatch && (casterTag == caster.Tag));
                }

                // check status stacks count
                isMatch = (isMatch && !(status.StackableState.CurStackCount < minStatusStacks));

                // check status tags
                if (statusFlags != 0)
                    isMatch = (isMatch && status.HasTags((uint)statusFlags));

                // The stack check is applied unconditionally. With Stacks 0 any stack count
                // passes, and with Stacks 3 a status at 2 stacks fails.
                return isMatch;
            }
        }

        /// <summary>
        /// Base class for PVE scenario triggers
        /// </summary>
        protected class ScenarioTrigger
        {
            #region Enums

            /// <summary>
            /// Inactive is the default value, so a trigger starts Inactive until Activate or
            /// addQuestCounterNotifier moves it to InProgress.
            /// </summary>
            public enum State { Inactive, InProgress, Complete, Cooldown }

            #endregion

            #region Fields

            /// <summary>
            /// Starts as an empty delegate so it can be invoked without a null check. It is raised
            /// only when a run-once trigger finishes.
            /// </summary>
            public Action<ScenarioTrigger> OnComplete = delegate { };

            protected ScenarioAction[] _actions;
            /// <summary>
            /// Cooldown length in seconds, read only for repeating triggers and defaulting to 1.
            /// </summary>
            private double _coldownDuration;
            /// <summary>
            /// Seconds left in the current cooldown, reduced by each tick's span while in Cooldown.
            /// </summary>
            private double _cooldownElapseTime;
            /// <summary>
            /// Set when the condition first completes in a round and reset on activation or
            /// restart. ConditionComplete ignores further calls while it is set.
            /// </summary>
            private bool _conditionCompleted;
            /// <summary>
            /// Number of actions still to finish in this round. When it reaches zero,
            /// TriggerComplete runs.
            /// </summary>
            protected int _actionsToCompleteCount;

            #endregion

            #region Properties

            public PVETriggerType Type { get; protected set; }
            public State CurrentState { get; protected set; }
            public ID<ScenarioTrigger> ID { get; protected set; }
            public bool RunOnce { get; protected set; }

            #endregion

            /// <summary>
            /// public function to allow outside object(s) to start and setup me
            /// </summary>
            public virtual void Activate(IScenarioManager manager)
            {
                _conditionCompleted = false;

                // A trigger with no actions is left in its current state here, so
                // ConditionComplete ignores it unless something else has set InProgress.
                if (_actions != null)
                {
                    CurrentState = State.InProgress;
                    // The count is added to, not assigned, so counts already pending, such as from
                    // a notifier added earlier, are preserved.
                    _actionsToCompleteCount += _actions.Length;
                    for (int i = 0; i < _actions.Length; i++)
                    {
                        _actions[i].PVEMissionManager = manager;
                        _actions[i].OnComplete += OnActionComplete;
                    }
                }
            }

            /// <summary>
            /// Appends a quest counter notifier as one more action by growing the action array by
            /// one. The notifier counts toward completion like any other action, and an inactive
            /// trigger is moved to InProgress so its condition can fire.
            /// </summary>
            internal void addQuestCounterNotifier(PVEQuestTriggerCondition condition)
            {
                int oldActionsLen = _actions == null ? 0 : _actions.Length;
                ScenarioAction[] newActions = new ScenarioAction[oldActionsLen + 1];
                if (oldActionsLen > 0)
                    Array.Copy(_actions, newActions, oldActionsLen);

                QuestCounterNotifier notifier = new QuestCounterNotifier(condition);
                notifier.OnComplete += OnActionComplete;
                _actionsToCompleteCount++;
                newActions[oldActionsLen] = notifier;
                _actions = newActions;

                if (CurrentState == State.Inactive)
                {
                    CurrentState = State.InProgress; // доабвляем триггер-нотифай, на чтобы закончить квест
                }
            }

            /// <summary>
            /// public function to allow outside object(s) to shutdown and cleanup me
            /// </summary>
            public virtual void Deactivate()
            {
                CurrentState = State.Inactive;
            }

            /// <summary>
            /// During cooldown the remaining time is decreased each tick. While time remains,
            /// nothing else runs. When it runs out, the trigger restarts and processes this tick
            /// normally. Example: cooldown 1.0 with 0.4-second ticks restarts on the third tick,
            /// when the time reaches -0.2.
            /// </summary>
            public void Tick(ITrustedWorldController world)
            {
                if (CurrentState == State.Cooldown)
                {
                    _cooldownElapseTime -= world.TickSpan.Length.Seconds;
                    if (_cooldownElapseTime <= 0d)
                    {
                        // restartTrigger
                        RestartTrigger(world);
                    }
                    else
                        return;
                }

                // Only actions currently in progress are ticked before the subclass check, so
                // actions started by ConditionComplete begin ticking on the next call.
                if (_actions != null)
                    for (int i = 0; i < _actions.Length; i++)
                        if (_actions[i].CurrentState == ScenarioAction.State.InProgress)
                            _actions[i].Tick(world);

                OnTick(world);
            }

            public void PostTick(ITrustedWorldController world)
            {
                if (_actions != null)
                    for (int i = 0; i < _actions.Length; i++)
                        if (_actions[i].CurrentState == ScenarioAction.State.InProgress)
                            _actions[i].PostTick(world);

                OnPostTick(world);
            }

            protected virtual void OnTick(ITrustedWorldController world) { }
            protected virtual void OnPostTick(ITrustedWorldController world) { }

            /// <summary>
            /// Marks the condition complete for this round and starts the actions. A trigger
            /// without actions completes immediately. Calls are ignored when the condition is
            /// already marked complete, or when the trigger is not InProgress, such as during
            /// cooldown or after completion.
            /// </summary>
            protected virtual void ConditionComplete(ITrustedWorldController world)
            {
                if (_conditionCompleted)
                    return;

                // activate all actions
                if (CurrentState == State.InProgress)
                {
                    _conditionCompleted = true;

                    if (_actions == null || _actions.Length == 0)
                        TriggerComplete();
                    else
                        for (int i = 0; i < _actions.Length; i++)
                        {
                            // An action that is still running from an earlier round is not
                            // reactivated. It is logged instead.
                            if (_actions[i].CurrentState != ScenarioAction.State.InProgress)
                                _actions[i].Activate(world);
                            else
                                Log.e("Trying activate active action " + _actions[i].Type + "  in trigger  " + Type);
                        }
                }
            }

            /// <summary>
            /// A run-once trigger moves to Complete and raises OnComplete. A repeating trigger
            /// enters Cooldown for the configured duration. Nothing happens unless the trigger is
            /// InProgress.
            /// </summary>
            protected virtual void TriggerComplete()
            {
                if (CurrentState == State.InProgress)
                {
                    if (RunOnce)
                    {
                        CurrentState = State.Complete;
                        OnComplete(this);
                    }
                    else
                    {
                        _cooldownElapseTime = _coldownDuration;
                        CurrentState = State.Cooldown;
                    }
                }
            }

            /// <summary>
            /// Re-arms the trigger for a new round. OnActionComplete unsubscribes each finished
            /// action, so every action is subscribed again here and added back to the pending count
            /// before the subclass resets its own state.
            /// </summary>
            private void RestartTrigger(ITrustedWorldController world)
            {
                _conditionCompleted = false;
                CurrentState = State.InProgress;

                if (_actions != null)
                {
                    _actionsToCompleteCount += _actions.Length;
                    for (int i = 0; i < _actions.Length; i++)
                    {
                        _actions[i].OnComplete += OnActionComplete;
                    }
                }

                OnRestartTrigger(world);
            }

            protected virtual void OnRestartTrigger(ITrustedWorldController world) { }

            /// <summary>
            /// Only actions that report they are no longer in progress are counted and
            /// unsubscribed. A call while the action is still in progress leaves the count
            /// unchanged but still checks it.
            /// </summary>
            protected virtual void OnActionComplete(ScenarioAction action)
            {
                if (action.CurrentState != ScenarioAction.State.InProgress)
                {
                    _actionsToCompleteCount--;
                    action.OnComplete -= OnActionComplete;
                }

                if (_actionsToCompleteCount == 0)
                    TriggerComplete();
            }

            /// <summary>
            /// Reads the id and RunOnce (default true), the cooldown for repeating triggers, and
            /// the actions, then lets the subclass read its own fields. A null folder leaves the
            /// trigger unconfigured.
            /// </summary>
            public void Deserialize(StorageFolder from)
            {
                if (from != null)
                {
                    this.ID = ID<ScenarioTrigger>.DeserializeFrom(from.GetItemAsInt("ID"));
                    RunOnce = from.GetItemAsBool("RunOnce", true);

                    if (!RunOnce)
                        _coldownDuration = from.GetItemAsDouble("Cooldown", 1d);

                    StorageFolder actionsFolder = from.GetFolder("Actions");
                    if (actionsFolder != null && actionsFolder.Items.Count > 0)
                    {
                        List<ScenarioAction> actions = new List<ScenarioAction>(actionsFolder.Items.Count);
                        foreach (StorageFolder actionsFolderItem in actionsFolder.Items)
                        {
                            // Actions the factory cannot create are skipped, so the action array
                            // can be shorter than the stored list.
                            ScenarioAction scenarioAction = PVEObjectFactory.CreateAction(actionsFolderItem);
                            if (scenarioAction != null)
                                actions.Add(scenarioAction);
                        }
                        _actions = actions.ToArray();
                    }

                    OnDeserialize(from);
                }
            }

            protected virtual void OnDeserialize(StorageFolder from) { }
        }
    }
}
