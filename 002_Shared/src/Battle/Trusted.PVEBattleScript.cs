/*
 * Runs a PVE battle. It sets up spawn points, including a spawner for each supervisor unit
 * description, and registers statistics, auto-finish, hero-death and debug world triggers. It then
 * builds scenario triggers and quests from map data. An extension object receives the script at
 * construction and forwards PVE events outward. Incoming commands such as dialog closing are
 * routed to dialog-ended triggers, and scenario actions can cast the supervisor's abilities or
 * pause the world through the manager interface.
 */
using System;
using System.Collections.Generic;

using Geom2d;


using Shared;

namespace Shared.Battle
{
    public partial class Trusted
    {
        /// ---------------------
        // PVE BATTLE SCRIPT IMPLEMENTATIONS
        protected class PVEBattleScript : BasicBattleScript, IPVEBattleScript, IPVEScenarioManager, IScenarioManager
        {
            private readonly IPVEBattleScriptExtension _extension;
            private PVEWorldPauseController _worldFreezer;

            public PVEBattleScript(BattleTopology topology, IPVEBattleScriptExtension extension)
                : base(topology)
            {
                _extension = extension;
                // The extension is given the script before Init runs, so at that point the world
                // and pause controller are not set yet.
                extension.Init(this);
            }

            public event Action<string> DialogEnded;
            bool IPVEBattleScript.SendCommand(PVEBattleScriptCommand cmd)
            {
                return ProcessPVECommand(cmd);
            }

            #region IPVEBattleScript implementation
            /// <summary>
            /// Pushes a cast command for the supervisor's active slot only while its idle period is
            /// non-empty. It returns false when no supervisor has spawned or the idle period is
            /// empty. Otherwise it returns true, even when the slot has no info and no command is
            /// pushed.
            /// </summary>
            bool IPVEScenarioManager.CastAbility(int slotId, Shared.Battle.UniversalTarget universalTarget)
            {
                if (_supervisor == null)
                    return false;

                TimeSpan idlePeriod = _supervisor.CurrentIdlePeriod;
                if (!idlePeriod.IsEmpty)
                {
                    var abilitySlotInfo = _supervisor.AbilitySet.GetSlotInfo(AbilitySlotType.Active, slotId);
                    if (abilitySlotInfo != null)
                    {
                        Common.UntrustedSideCommands.TryCastAbility cmd = new Common.UntrustedSideCommands.TryCastAbility(_supervisor.Id, _world.TickStart, abilitySlotInfo.SlotType,
                            abilitySlotInfo.SlotTypeId, universalTarget, abilitySlotInfo.AbilityId);

                        _world.CommandSet.Push(cmd);
                    }
                }
                else
                {
                    Log.e("cant cast Ability " + slotId + " runTime " + idlePeriod.Length); // Мы не можем запустить его на выполнение. Пусть скрипт сам разбирается в случае неудачи
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Pausing and resuming are keyed by the target object passed through to the pause
            /// controller.
            /// </summary>
            void IPVEScenarioManager.FreezeWorld(object target)
            {
                _worldFreezer.PauseWorld(target);
            }

            void IPVEScenarioManager.ResumeWorld(object target)
            {
                _worldFreezer.ResumeWorld(target);
            }

            void IPVEScenarioManager.SendPVEEvent(PVEBattleScriptEvent evt)
            {
                _extension.Send(evt);
            }
            #endregion IPVEBattleScript implementation

            /// <summary>
            /// Order matters: the world and pause controller are stored before spawn points are
            /// created, and the trigger and quest lists are created before CreateTriggers and
            /// CreateQuests fill them.
            /// </summary>
            public override void Init(ITrustedWorldController world, MapData mapData, PlayerDataSet playersData)
            {
                _world = world;
                _worldFreezer = new PVEWorldPauseController(_world, this);

                CreateSpawnPoints(mapData, playersData);

                world.StatEvents.AddEvent(new Statistics.StartBattleEvent(world.TickStart, mTopology));

                _world.AddTrigger(new StatisticsApplyStatusTrigger(world));
                _world.AddTrigger(new StatisticsChangeHPTrigger(world));
                _world.AddTrigger(new StatisticsKillingTrigger(world));
                _world.AddTrigger(new BattleAutoFinishTrigger(world));
                _world.AddTrigger(new HeroDieTrigger(world));

                _world.AddDebugTrigger(new DebugEventCreationTrigger(world));
                _world.AddDebugTrigger(new DebugEventDestroyTrigger(world));
                _world.AddDebugTrigger(new DebugDPSCalculationTrigger(world));
                _world.AddDebugTrigger(new DebugControlledHeroDataTrigger(world));

                _pveTriggers = new List<ScenarioTrigger>();
                _pveQuests = new List<PVEQuest>();

                CreateTriggers(mapData.TriggersData);
                CreateQuests(mapData.QuestsData, this);
            }

            /// <summary>
            /// Each trigger folder is turned into a trigger by the factory, subscribed for
            /// completion and activated right away, so its actions are wired before the first tick.
            /// </summary>
            protected override void CreateTriggers(StorageFolder from)
            {
                if (from != null)
                {
                    foreach (StorageFolder triggerFolder in from.Items)
                    {
                        ScenarioTrigger trigger = PVEObjectFactory.CreateTrigger(triggerFolder, _world);
                        trigger.OnComplete += OnTriggerComplete;
                        // Активируем, чтобы подписаться на обновления активный триггеров и ассоциированных деействий (иначе мы не получим апдейт). 
                        trigger.Activate(this);

                        _pveTriggers.Add(trigger);
                    }
                }
            }

            /// <summary>
            /// Adds one SupervisorSpawner for each unit description whose class is Supervisor, on
            /// top of the base spawn points.
            /// </summary>
            protected override void CreateSpawnPoints(MapData mapData, PlayerDataSet playersData)
            {
                base.CreateSpawnPoints(mapData, playersData);

                foreach (var unitDescrEntry in this._world.Descriptions.UnitDescriptions)
                {
                    if (unitDescrEntry.Value.ClassType == UnitClassType.Supervisor)
                    {
                        SupervisorSpawner spawner = new SupervisorSpawner(_world, unitDescrEntry.Value);
                        spawner.UnitSpawned += OnSupervisorSpawned;
                        _world.AddSpawner(spawner);
                    }
                }
            }

            private void OnSupervisorSpawned(IUnitSpawner unitSpawner, IUnit obj)
            {
                // Unsubscribing here means only the first unit from each supervisor spawner is
                // stored as the supervisor.
                unitSpawner.UnitSpawned -= OnSupervisorSpawned;
                _supervisor = obj;
                Log.i(" Supervisor Spawned " + (_supervisor != null));
            }

            private IUnit _supervisor;
            /// <summary>
            /// Handles only CloseDialog. It raises DialogEnded with the dialog id, then passes the
            /// id to every dialog-ended scenario trigger. It always returns false.
            /// </summary>
            protected virtual bool ProcessPVECommand(PVEBattleScriptCommand cmd)
            {
                if (cmd is PVEBattleScriptCommands.CloseDialog)
                {
                    PVEBattleScriptCommands.CloseDialog closeDialogCmd = cmd as PVEBattleScriptCommands.CloseDialog;

                    if (DialogEnded != null)
                        DialogEnded(closeDialogCmd.DialogID);

                    foreach (ScenarioTrigger trigger in _pveTriggers)
                    {
                        if (trigger is PVETriggerDialogEnded)
                        {
                            PVETriggerDialogEnded dialogEndedTrigger = trigger as PVETriggerDialogEnded;
                            dialogEndedTrigger.CheckID(closeDialogCmd.DialogID);
                        }
                    }
                }

                return false;
            }
        }
    }
}
