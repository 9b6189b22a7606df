/*
 * Builds and runs the scripted steps of a PVE battle on the server side. PVEObjectFactory reads a
 * "Type" integer from each StorageFolder, creates the matching trigger or action, and then
 * deserializes it. Each action is scheduled by Activate, gated by Tick and PostTick until its
 * start time, does its work in OnTick, and signals the end through Complete and OnComplete. Quests
 * attach counting conditions to triggers by index and report progress as QuestInfo events. Camera
 * and dialog actions freeze the world through the scenario manager, which PVEWorldPauseController
 * backs with a reference count per requesting object.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DBG;
using Geom2d;
using Shared.Battle.LogicMessages;
using Shared.Battle.Blueprints;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        #region Action
        /// <summary>
        /// Base for every scenario step. Activate fixes an absolute start time, and Tick and
        /// PostTick do nothing until the tick end reaches it. Subclasses do their work in OnTick
        /// and call Complete once when they are finished. CurrentState starts as Inactive because
        /// that is the enum's first member and so its default value.
        /// </summary>
        protected class ScenarioAction
        {
            public enum State
            {
                Inactive,
                InProgress,
                Complete
            }

            public PVEActionType Type{get; protected set;}
            /// <summary>
            /// Delay in seconds between activation and the first tick that runs the action, read
            /// from the "TimeOffset" item.
            /// </summary>
            private double _timeOffset;
            /// <summary>
            /// Absolute start time in world seconds. Zero means not scheduled, so Activate sets it
            /// and Complete clears it.
            /// </summary>
            private double _startTime;

            /// <summary>
            /// Starts as an empty delegate so that Complete can invoke it without a null check.
            /// Listeners attach with += and detach with -=, as PVPTriggerEndBattle does.
            /// </summary>
            public System.Action<ScenarioAction> OnComplete = a => {};

            /// <summary>
            /// Assigned from outside. Subclasses cast it to IPVEScenarioManager to freeze or resume
            /// the world and to send dialog events.
            /// </summary>
            public IScenarioManager PVEMissionManager{get; set;}
            public State CurrentState{get; protected set;}

            protected virtual void OnTick(IServerWorld world)
            {}

            protected virtual void OnPostTick(IServerWorld world)
            {}

            public virtual void Activate(ITrustedWorldController world)
            {
                // Only the first activation after construction or after Complete sets the start. A
                // second Activate while the action is still scheduled keeps the first start. For
                // example, TickEnd 12 s with TimeOffset 3 gives a start of 15 s.
                if(_startTime == 0)
                {
                    _startTime = world.TickEnd.Seconds + _timeOffset;
                }
            }

            public void Tick(IServerWorld world)
            {
                // With a start of 15 s, a tick ending at 14.9 s returns here, and the tick ending
                // at 15 s or later runs OnTick.
                if(_startTime > world.TickEnd.Seconds)
                    return;
                OnTick(world);
            }
            public void PostTick(IServerWorld world)
            {
                // Uses the same gate as Tick. The base OnPostTick is empty, and no action in this
                // file overrides it.
                if(_startTime > world.TickEnd.Seconds)
                    return;
                OnPostTick(world);
            }
            /// <summary>
            /// Clears the start so that a later Activate schedules again. It sets the state before
            /// invoking OnComplete, so listeners already see State.Complete.
            /// </summary>
            protected void Complete()
            {
                _startTime = 0;
                CurrentState = State.Complete;
                OnComplete(this);
            }

            public void Deserialize(StorageFolder from)
            {
                // TimeOffset is read for every action type before the subclass reads its own
                // items. The factory calls this right after construction.
                _timeOffset = from.GetItemAsFloat("TimeOffset");
                OnDeserialize(from);
            }

            protected virtual void OnDeserialize(StorageFolder from)
            {
            }
        }

        /// <summary>
        /// Turns one spawner on or off, depending on the "Activate" flag, in the first tick that
        /// runs, and then completes.
        /// </summary>
        private class ScenarioActionActivateSpawner : ScenarioAction
        {
            private ID<SpawnPointData> _targetSpawnerID;
            private bool _isActivate;

            public override void Activate(ITrustedWorldController world)
            {
                base.Activate(world);
                CurrentState = State.InProgress;
            }

            protected override void OnTick(IServerWorld world)
            {
                // If the spawner is not found, the action logs an error and still completes, so a
                // bad SpawnerID does not hold up the actions that follow.
                IUnitSpawner spawner = world.FindSpawner<IUnitSpawner>(_targetSpawnerID);
                if( spawner == null)
                {
                    Log.e("PVEActionActivateSpawner.Execute: cant activate spawner {0} _targetSpawner == null", _targetSpawnerID);
                }
                else
                {
                    spawner.Enable = _isActivate;
                }
                Complete();
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                _targetSpawnerID = ID<SpawnPointData>.DeserializeFrom(from.GetItemAsInt("SpawnerID"));
                _isActivate = from.GetItemAsBool("Activate");
            }
        }

        /// <summary>
        /// Assigns a new strategy to every unit whose Tag equals the configured tag, all in one
        /// tick, and then completes.
        /// </summary>
        private class ScenarioActionChangeStrategy : ScenarioAction
        {
            private string tag;
            private StrategyType strategyType;
            private int strategyTemplate;

            public ScenarioActionChangeStrategy()
            {
                Type = PVEActionType.ChangeStrategy;
            }

            public override void Activate(ITrustedWorldController world)
            {
                base.Activate(world);
                CurrentState = State.InProgress;
            }

            protected override void OnTick(IServerWorld world)
            {
                var units = world.UnitRepository.All;
                // The unit count is read once, before the loop starts.
                for(int i = 0, e = units.Count; i < e; i++)
                {
                    var unit = units[i];
                    // This is an exact string match, so tags that differ only in case do not
                    // match.
                    if(unit.Tag == tag)
                    {
                        // Each matching unit receives the same strategy type and template,
                        // combined with its own Role.
                        world.SetStrategy(strategyType, strategyTemplate, null, unit.Role, unit);
                    }
                }
                Complete();
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                tag = from.GetItemAsString("Tag");
                strategyType = (StrategyType)from.GetItemAsByte("StrategyType");
                strategyTemplate = from.GetItemAsInt("StrategyTemplate");
            }
        }

        /// <summary>
        /// Ends the battle through the trusted controller. It keeps the controller because OnTick
        /// only receives an IServerWorld, which does not provide FinishBattle.
        /// </summary>
        private class ScenarioActionEndBattle : ScenarioAction
        {
            ITrustedWorldController trustedWorldController;
            EndBattleResult result;
            public ScenarioActionEndBattle()
            {
                Type = PVEActionType.EndBattle;
            }
            public override void Activate(ITrustedWorldController world)
            {
                // The state and the controller are set before base.Activate schedules the start.
                // The controller is therefore ready before any tick can reach OnTick.
                CurrentState = State.InProgress;
                trustedWorldController = world;
                base.Activate(world);
            }

            protected override void OnTick(IServerWorld world)
            {
                // A Win result is passed as 1 and every other result as 2. PVPTriggerEndBattle
                // passes its winner team value to the same FinishBattle call.
                trustedWorldController.FinishBattle((result == EndBattleResult.Win) ? 1 : 2);
                Complete();
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                result = (EndBattleResult)from.GetItemAsInt("Result");
            }
        }

        /// <summary>
        /// Writes the configured "MessageText" to the info log once, and then completes.
        /// </summary>
        private class ScenarioActionLogMessage : ScenarioAction
        {
            private string _message;

            public ScenarioActionLogMessage()
            {
                Type = PVEActionType.LogMessage;
            }

            public override void Activate(ITrustedWorldController world)
            {
                base.Activate(world);
                CurrentState = State.InProgress;
            }

            protected override void OnTick(IServerWorld world)
            {
                // This is logged as info, with the bold tags part of the logged text.
                Log.i("<b>PVEActionLogMessage Log : {0} </b>", _message);
                Complete();
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                _message = from.GetItemAsString("MessageText");
            }
        }

        /// <summary>
        /// Sends a MoveCameraToPoint blueprint on the first tick that runs. If HoldWorld is set, it
        /// also freezes the world until the whole camera sequence has run its time, and it
        /// completes once TickStart passes the end time.
        /// </summary>
        protected class ScenarioActionMoveCameraToPoint : ScenarioAction
        {
            private Vector mPosition;
            private float mDistance;
            private float mMoveToTargetTime;
            private bool mHoldWorld;
            private bool mIsReturnToPlayer;
            private float mStayAtTargetTime;
            private float mReturnTime;

            /// <summary>
            /// Absolute end time in world seconds for the camera sequence. The completion check
            /// compares TickStart against it.
            /// </summary>
            private float mTillTime;
            /// <summary>
            /// Ensures that the blueprint is sent and the world frozen only once for each
            /// activation. Activate resets it.
            /// </summary>
            private bool mIsMoveStarted;

            public ScenarioActionMoveCameraToPoint()
            {
                Type = PVEActionType.MoveCameraToPoint;
            }

            public override void Activate(ITrustedWorldController world)
            {
                CurrentState = State.InProgress;
                // The end time covers the whole camera sequence, and the first tick counts it again
                // from its own start, after any TimeOffset. For
                // example, TickStart 10 s with move 1.5, stay 2 and return 1 gives 14.5 s. When
                // ReturnToPlayer is false, stay and return keep their prior values, which are 0 on
                // a fresh instance.
                mTillTime = (float)world.TickStart.Seconds + mMoveToTargetTime + mStayAtTargetTime + mReturnTime;
                // Resetting here lets a reactivated action send its blueprint again.
                mIsMoveStarted = false;
                base.Activate(world);
            }

            protected override void OnTick(IServerWorld world)
            {
                base.OnTick(world);
                if (mIsMoveStarted == false)
                {
                    mIsMoveStarted = true;
                    // Recomputed here because the first tick that runs can come later than
                    // activation, when a TimeOffset is set.
                    mTillTime = (float)world.TickStart.Seconds + mMoveToTargetTime + mStayAtTargetTime + mReturnTime;

                    world.SendBluePrint(MoveCameraToPoint.Construct(mPosition, mDistance, mMoveToTargetTime, mIsReturnToPlayer, mStayAtTargetTime, mReturnTime));
                    if (mHoldWorld == true)
                    {
                        IPVEScenarioManager manager = PVEMissionManager as IPVEScenarioManager;
                        if (manager != null)
                        {
                            manager.FreezeWorld(this);
                        }
                    }
                }

                // Completion uses TickStart, while the start gate in Tick uses TickEnd.
                if (world.TickStart.Seconds >= mTillTime)
                {
                    // Complete runs before ResumeWorld, so OnComplete listeners still see the
                    // world frozen when HoldWorld is set.
                    Complete();
                    if (mHoldWorld == true)
                    {
                        IPVEScenarioManager manager = PVEMissionManager as IPVEScenarioManager;
                        if (manager != null)
                        {
                            manager.ResumeWorld(this);
                        }
                    }
                }
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                base.OnDeserialize(from);

                mPosition = SerializationUtils.DeserializeVector(from.GetFolder("CameraLookPosition"));
                mDistance = from.GetItemAsFloat("Distance");
                mMoveToTargetTime = from.GetItemAsFloat("MoveToTargetTime");
                mHoldWorld = from.GetItemAsBool("HoldWorld");
                mIsReturnToPlayer = from.GetItemAsBool("ReturnToPlayer");
                // Stay and return times are read only when the camera returns to the player.
                // Otherwise they keep their previous values.
                if (mIsReturnToPlayer == true)
                {
                    mStayAtTargetTime = from.GetItemAsFloat("StayAtTargetTime");
                    mReturnTime = from.GetItemAsFloat("ReturnTime");
                }
            }

        }

        /// <summary>
        /// Sends a ReturnCameraToPlayer blueprint with the configured duration. If HoldWorld is
        /// set, it freezes the world for that duration, and it completes once TickStart reaches the
        /// end time.
        /// </summary>
        protected class ScenarioActionReturnCameraToPlayer : ScenarioAction
        {
            private float mTimeToReturn;
            private bool mHoldWorld;

            private bool mIsMoveStarted;
            /// <summary>
            /// Absolute end time in world seconds. It is set in Activate and set again on the first
            /// tick that runs.
            /// </summary>
            private float mTillTime;

            public ScenarioActionReturnCameraToPlayer()
            {
                Type = PVEActionType.ReturnCameraToPlayer;
            }

            public override void Activate(ITrustedWorldController world)
            {
                CurrentState = State.InProgress;
                // The first tick counts the duration again from its own start, after any
                // TimeOffset. For example, TickStart 40 s and a duration of 2 s complete the
                // action once TickStart reaches 42 s.
                mTillTime = (float)world.TickStart.Seconds + mTimeToReturn;
                mIsMoveStarted = false;
                base.Activate(world);
            }

            protected override void OnTick(IServerWorld world)
            {
                if (mIsMoveStarted == false)
                {
                    // The blueprint goes out before the end time is recomputed. Both happen only
                    // once per activation because of mIsMoveStarted.
                    world.SendBluePrint(ReturnCameraToPlayer.Construct(mTimeToReturn));
                    mIsMoveStarted = true;
                    mTillTime = (float)world.TickStart.Seconds + mTimeToReturn;
                    if (mHoldWorld == true)
                    {
                        IPVEScenarioManager manager = PVEMissionManager as IPVEScenarioManager;
                        if (manager != null)
                        {
                            manager.FreezeWorld(this);
                        }
                    }
                }

                if (world.TickStart.Seconds >= mTillTime)
                {
                    // As with the move action, Complete runs before the world is resumed.
                    Complete();

                    if (mHoldWorld == true)
                    {
                        IPVEScenarioManager manager = PVEMissionManager as IPVEScenarioManager;
                        if (manager != null)
                        {
                            manager.ResumeWorld(this);
                        }
                    }
                }
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                base.OnDeserialize(from);

                // The duration item is read under the key exactly as it is written here.
                mTimeToReturn = from.GetItemAsFloat("dURATION");
                mHoldWorld = from.GetItemAsBool("HoldWorld");
            }

        }

        /// <summary>
        /// Pushes back the start of one spawner's spawning to a point that is StartDelay seconds
        /// after the current tick start. For example, TickStart 20 s with StartDelay 5 gives 25 s.
        /// </summary>
        private class ScenarioActionSetDelaySpawner : ScenarioAction
        {
            /// <summary>
            /// Looked up again in every OnTick rather than once, and used only within that tick.
            /// </summary>
            private IUnitSpawner _targetSpawner;
            private ID<SpawnPointData> _targetSpawnerID;
            private int _startDelay;

            public ScenarioActionSetDelaySpawner()
            {
                Type = PVEActionType.SetDelaySpawner;
            }

            public override void Activate(ITrustedWorldController world)
            {
                base.Activate(world);
                CurrentState = State.InProgress;
            }

            protected override void OnTick(IServerWorld world)
            {          
                // A missing spawner, or a refused update, is only logged, and the action still
                // completes.
                _targetSpawner = world.FindSpawner<IUnitSpawner>(_targetSpawnerID);
                if (_targetSpawner == null)
                    Log.e("PVEActionActivateSpawner.Execute: _targetSpawner == null");
                else
                {
                    // The delay is read as whole seconds and added to the current tick start,
                    // giving an absolute time rather than a relative one.
                    Time delayTime = Time.FromSeconds(world.TickStart.Seconds + _startDelay);
                    if (!_targetSpawner.UpdateStartSpawnDelayTime(delayTime))
                        Log.e("PVEActionActivateSpawner.Execute: cant update start spawn delay time");
                }
                Complete();
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                _targetSpawnerID = ID<SpawnPointData>.DeserializeFrom(from.GetItemAsInt("SpawnerID"));
                _startDelay = from.GetItemAsInt("StartDelay");
            }
        }

        /// <summary>
        /// Sets the passability mask of one conditional movement area for the teams selected by the
        /// team mask, in a single tick.
        /// </summary>
        protected class ScenarioActionSetPassability : ScenarioAction
        {
            /// <summary>
            /// This is the area passed to SetAreaPassabilityMask. It stays 0 until deserialization
            /// assigns it.
            /// </summary>
            int conditionalAreaID = 0;
            int teamMask;
            int passableMask;

            public ScenarioActionSetPassability()
            {
                Type = PVEActionType.SetPassability;
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                conditionalAreaID = from.GetItemAsInt("ConditionalAreaID");
                // When "TeamMask" is absent, the team mask defaults to 0xffff.
                teamMask = from.GetItemAsInt("TeamMask", 0xffff);
                StorageItem item = from.GetItem("Passable");
                // An explicit "Passable" flag takes precedence over "PassableMask". True maps to
                // 0xffff and false to 0. Without either item, the mask defaults to 0xffff.
                if (item != null)
                {
                    bool isPassable = item.asBool();
                    passableMask = (isPassable) ? 0xffff : 0x0;
                }
                else
                    passableMask = from.GetItemAsInt("PassableMask", 0xffff);
            }

            public override void Activate(ITrustedWorldController world)
            {
                base.Activate(world);
                CurrentState = State.InProgress;
            }

            protected override void OnTick(IServerWorld world)
            {
                // The state is set to InProgress again, but it only lasts until Complete in the
                // same call.
                CurrentState = State.InProgress;
                // The arguments are passed in the order area, passable mask, team mask.
                world.Movement.SetAreaPassabilityMask(conditionalAreaID,passableMask,teamMask);
                Complete();
            }
        }
        #endregion
        #region PVE Action
        private partial class PVEActionShowDialog : ScenarioAction
        {
            /// <summary>
            /// The dialog sent to the manager. Deserialization fills its ID and its items.
            /// </summary>
            private PVEDialog dialog;
            private IPVEScenarioManager manager;
            private bool dialogStarted;
            private bool dialogEnd;

            public override void Activate(ITrustedWorldController world)
            {
                // The manager is captured when the action activates. If PVEMissionManager is not
                // an IPVEScenarioManager, every tick logs an error and returns without completing.
                manager = PVEMissionManager as IPVEScenarioManager;
                base.Activate(world);
                CurrentState = State.InProgress;
                // Clearing both flags lets a reactivated action show its dialog again.
                dialogStarted = false;
                dialogEnd = false;
            }

            protected override void OnTick(IServerWorld world)
            {
                if(manager == null)
                {
                    Log.e("Can't find PVE manager, trigger regected");
                    return;
                }

                // The first tick that runs freezes the world, subscribes to the end of the dialog
                // and sends the dialog event, in that order.
                if (!dialogStarted)
                {
                    dialogStarted = true;
                    ProcessDialogStart(manager);
                }
                // the world is resumed only after the dialog has ended
                if(dialogEnd)
                {
                    // The flag is cleared before the world is resumed, so the end is handled only
                    // once.
                    dialogEnd = false;
                    ProcessDialogEnd();
                    Complete();
                }
                base.OnTick(world);
            }

            private void ProcessDialogStart(IPVEScenarioManager manager)
            {
                manager.FreezeWorld(this);
                // The handler stays subscribed until ProcessDialogEnd removes it, so each
                // activation adds exactly one subscription and removes it again.
                manager.DialogEnded += DialogEnded;
                // StopTheWorld is sent as false, because the world is already frozen through
                // FreezeWorld just above.
                manager.SendPVEEvent(new PVEBattleScriptEvents.ShowDialog(){Dialog = dialog, StopTheWorld = false});
            }

            private void ProcessDialogEnd()
            {
                manager.ResumeWorld(this);
                // Unsubscribing here means that later dialog ends cannot set the flag on a
                // completed action.
                manager.DialogEnded -= DialogEnded;
            }

            /// <summary>
            /// This only records that the dialog has ended. The resume and Complete happen on the
            /// next OnTick, in tick order.
            /// </summary>
            private void DialogEnded(string dialogId)
            {
                // The end events of other dialogs are ignored. Only this action's own dialog ID
                // counts.
                if(dialogId == dialog.ID)
                {
                    dialogEnd = true;
                }
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                dialog.ID = from.GetItemAsString("ID");
                var items = from.GetFolder("Items");
                if(items != null)
                {
                    // There is one entry for each child of "Items". A child that is not a folder
                    // leaves its entry unset and logs the dialog ID.
                    dialog.Items = new PVEDialogItem[items.Items.Count];
                    for (int i = 0, count = items.Items.Count; i < count; ++i)
                    {
                        var item = items.GetItem(i) as StorageFolder;
                        if (item != null)
                        {
                            dialog.Items[i].ControlledUnit = item.GetItemAsBool("ControlledUnit");
                            dialog.Items[i].CharacterName = item.GetItemAsString("Character");
                            dialog.Items[i].Text = item.GetItemAsString("Text");
                            dialog.Items[i].ImagePath = item.GetItemAsString("Image");
                            dialog.Items[i].ImageAlign = (PVEImageAlign)item.GetItemAsInt("Align");
                        }
                        else
                            Log.e("Wrong PVEActionShowDialog xml format {0}", dialog.ID);
                    }
                }
            }
        }

        /// <summary>
        /// A runtime-only action that advances one quest condition each time it is activated, and
        /// completes at once. It does not call base.Activate, so it is never scheduled or ticked.
        /// </summary>
        private class QuestCounterNotifier : ScenarioAction
        {
            private bool mNeedComplete = false;
            private PVEQuestTriggerCondition mCondition;
            public QuestCounterNotifier(PVEQuestTriggerCondition condition)
            {
                Type = PVEActionType.SpecialRuntimeOnlyActions;
                mCondition = condition;
            }
            public override void Activate(ITrustedWorldController world)
            {
                // Counting stops once the condition reports complete. For example, with Count 3,
                // the first two activations return false, the third returns true, and a fourth
                // does not call TriggerActivated at all.
                if (mNeedComplete == false)
                {
                    mNeedComplete = mCondition.TriggerActivated();
                }
                Complete();
            }
        }

        #endregion
        /// <summary>
        /// Empty base type for commands addressed to the battle script, such as CloseDialog.
        /// </summary>
        public abstract class PVEBattleScriptCommand
        {
        }

        /// <summary>
        /// Empty base type for the events that the script sends out through SendPVEEvent.
        /// </summary>
        public abstract class PVEBattleScriptEvent
        {
        }
        

        public static class PVEBattleScriptCommands
        {
            /// <summary>
            /// A command that carries the ID of the dialog to close.
            /// </summary>
            public class CloseDialog : PVEBattleScriptCommand
            {
                public string DialogID;
                public CloseDialog(string dialogID)
                {
                    DialogID = dialogID;
                }
            }
        }
        #region Events

        public static class PVEBattleScriptEvents
        {
            /// <summary>
            /// Sent by PVEActionShowDialog, which always sets StopTheWorld to false.
            /// </summary>
            public class ShowDialog : PVEBattleScriptEvent
            {
                public PVEDialog Dialog;
                public bool StopTheWorld;
            }

            public class AddPVEFX : PVEBattleScriptEvent
            {
                public PVEFX FX;
            }

            public class RemovePVEFX : PVEBattleScriptEvent
            {
                public int FXID;
            }

            /// <summary>
            /// Built by PVEQuest.GetProgress. CurrValue and MaxValue come from the condition that
            /// is passed in, which is the quest's main condition.
            /// </summary>
            public class QuestInfo : PVEBattleScriptEvent
            {
                public int ID;
                public PVEQuestState State;
                public int Stars;
                public string ProgressInfo;
                public int CurrValue;
                public int MaxValue;
            }
        }
        #endregion

       

        #region Factory

        /// <summary>
        /// Maps the integer "Type" item to a concrete trigger or action. It returns null and logs
        /// an error for any value it does not handle, so callers must deal with null.
        /// </summary>
        protected static class PVEObjectFactory
        {
            public static ScenarioTrigger CreateTrigger(StorageFolder from, ITrustedWorldController world)
            {
                ScenarioTrigger trigger = null;
                // An unknown number still casts to the enum. It simply matches no case below.
                PVETriggerType type = (PVETriggerType)from.GetItemAsInt("Type");
                switch (type)
                {
                case PVETriggerType.Timer:
                    trigger = new ScenarioTriggerTimer();
                    break;
                case PVETriggerType.UnitDeath:
                    trigger = new ScenarioTriggerUnitDeath();
                    break;
                case PVETriggerType.AreaReached:
                    trigger = new ScenarioTriggerAreaReached();
                    break;
                case PVETriggerType.DialogEnded:
                    // Only the dialog-ended trigger receives the world in its constructor, because
                    // CheckID needs it to call ConditionComplete.
                    trigger = new PVETriggerDialogEnded(world);
                    break;
                case PVETriggerType.PVPBattleEnd:
                    trigger = new PVPTriggerEndBattle();
                    break;
                case PVETriggerType.StatusAdded:
                    trigger = new ScenarioTriggerStatusAdded();
                    break;
                case PVETriggerType.SpawnerActivated:
                    trigger = new ScenarioTriggerSpawnerActivated();
                    break;
                case PVETriggerType.UnitSpawned:
                    trigger = new ScenarioTriggerUnitSpawned();
                    break;
                }
                // Deserialize runs only on a trigger that was created. A null result is logged
                // with the type that was read.
                if (trigger != null)
                    trigger.Deserialize(from);
                else
                    Log.e("Cant create trigger of type {0}", type);
                return trigger;
            }

            public static ScenarioAction CreateAction(StorageFolder from)
            {
                ScenarioAction action = null;
                // Several PVE types listed here are created by classes that are not defined in
                // this file's partial class.
                PVEActionType type = (PVEActionType)from.GetItemAsInt("Type");
                switch (type)
                {
                case PVEActionType.LogMessage:
                    action = new ScenarioActionLogMessage();
                    break;
                case PVEActionType.SetDelaySpawner:
                    action = new ScenarioActionSetDelaySpawner();
                    break;
                case PVEActionType.CastAbility:
                    action = new PVEActionCastAbility();
                    break;
                case PVEActionType.SetPassability:
                    action = new ScenarioActionSetPassability();
                    break;
                case PVEActionType.CreateFX:
                    action = new PVEActionCreateFX();
                    break;
                case PVEActionType.DestroyFX:
                    action = new PVEActionDestroyFX();
                    break;
                case PVEActionType.EndBattle:
                    action = new ScenarioActionEndBattle();
                    break;
                case PVEActionType.ShowDialog:
                    action = new PVEActionShowDialog();
                    break;
                case PVEActionType.MoveCameraToPoint:
                    action = new ScenarioActionMoveCameraToPoint();
                    break;
                case PVEActionType.ReturnCameraToPlayer:
                    action = new ScenarioActionReturnCameraToPlayer();
                    break;
                case PVEActionType.ChangeStrategy:
                    action = new ScenarioActionChangeStrategy();
                    break;
                case PVEActionType.ActivateTrigger:
                    action = new PVEActionActivateTrigger();
                    break;
                case PVEActionType.ActivateSpawner:
                    action = new ScenarioActionActivateSpawner();
                    break;
                }
                // As with triggers, the action is deserialized only once it exists, and an unknown
                // type returns null after logging.
                if (action != null)
                    action.Deserialize(from);
                else
                    Log.e("Can't create action of type {0}", type);
                return action;
            }

            internal static PVEQuest CreateQuest(StorageFolder item, IList<ScenarioTrigger> triggers, ITrustedWorldController _world, IPVEScenarioManager manager)
            {
                // The quest keeps the manager for its progress events. Its conditions bind to
                // triggers by their index in the list.
                var result = new PVEQuest(manager);
                result.Deserialize(item, triggers);
                return result;
            }
        }
        #endregion

        #region Quest
        /// <summary>
        /// Counts activations of one trigger for a quest. It completes once Current reaches
        /// CheckCounter, and it is either a done condition or a fail condition.
        /// </summary>
        protected class PVEQuestTriggerCondition
        {
            public string Name{get; private set;}
            public int ID{get; private set;}

            public int CheckCounter{get; private set;}
            public int Current{get; private set;}

            public PVEQuest Quest{get; private set;}

            public bool IsDoneCondition{get; private set;}

            /// <summary>
            /// With the default Count of 1, a single activation completes the condition. A Count of
            /// 0 or less is complete from the start, because Current begins at 0.
            /// </summary>
            public bool IsComplete { get { return this.Current >= this.CheckCounter; } }

            public PVEQuestTriggerCondition(PVEQuest quest)
            {
                Quest = quest;
            }

            public void Init(StorageFolder folder, IList<ScenarioTrigger> triggers, bool isDone)
            {
                // Missing items fall back to "Untitled Quest", an Id of -1 and a count of 1.
                Name = folder.GetItemAsString("Name", "Untitled Quest");
                this.ID = folder.GetItemAsInt("Id", -1);
                CheckCounter = folder.GetItemAsInt("Count", 1);
                int triggerId = folder.GetItemAsInt("TriggerId", -1);
                // TriggerId must be a valid index into the triggers list. Otherwise the method
                // returns before registering, so no trigger advances this condition, and
                // IsDoneCondition stays false.
                if(triggerId < 0 || triggers.Count <= triggerId)
                {
                    Log.e("Invalid trigger Id: {0}", triggerId);
                    return;
                }
                var trigger = triggers[triggerId];
                trigger.addQuestCounterNotifier(this);
                IsDoneCondition = isDone;
            }

            internal bool TriggerActivated()
            {
                // Current never goes past CheckCounter. The quest is told only when the count
                // actually changes. For example, with CheckCounter 2 the calls return false, then
                // true, then true with no further change.
                if(Current < CheckCounter)
                {
                    ++Current;
                    Quest.ConditionChanged(this);
                }
                return IsComplete;
            }
        }

        /// <summary>
        /// Holds the condition lists of one quest and its state. A condition change triggers a
        /// state check and then a progress event built from the main condition.
        /// </summary>
        protected class PVEQuest
        {
            public IPVEScenarioManager Manager{get; private set;}
            public string Name{get; private set;}
            public int ID{get; private set;}
            public int Stars{get; private set;}
            public string ProgressMessage{get; private set;}
            public PVEQuestTriggerCondition MainCondition{get; private set;}

            public PVEQuestTriggerCondition[] DoneConditions{get; private set;}
            public PVEQuestTriggerCondition[] FailConditions{get; private set;}

            public PVEQuestState State{get; private set;}

            public PVEQuest(IPVEScenarioManager manager)
            {
                Manager = manager;
            }

            internal void Deserialize(StorageFolder from, IList<ScenarioTrigger> triggers)
            {
                Name = from.GetItemAsString("Name");
                ID = from.GetItemAsInt("ID");
                Stars = from.GetItemAsInt("Stars");
                ProgressMessage = from.GetItemAsString("ProgressMessage");
                // The main condition is whichever done or fail condition carries this ID. Fail
                // conditions are read second, so a fail match replaces a done match. With no
                // match, MainCondition stays null and no progress is sent.
                int mainConditionID = from.GetItemAsInt("MainCondID", -1);

                DoneConditions = DeserializeConditions(from, triggers, mainConditionID, true);
                FailConditions = DeserializeConditions(from, triggers, mainConditionID, false);
            }

            public void StartInit()
            {
                // Sends the starting progress of the main condition. Nothing is sent when there is
                // no main condition or no manager.
                SendProgress(MainCondition);
            }

            private PVEQuestTriggerCondition[] DeserializeConditions(StorageFolder folder, IList<ScenarioTrigger> triggers, int mainConditionID, bool isDone)
            {
                if (folder == null)
                    return null;
                // Done conditions come from the "Done" subfolder and fail conditions from the
                // "Fail" subfolder.
                folder = isDone ? folder.GetFolder("Done") : folder.GetFolder("Fail");
                // A missing or empty subfolder gives a null array rather than an empty one.
                if(folder == null || folder.Items.Count == 0)
                {
                    return null;
                }
                int count = folder.Items.Count;
                PVEQuestTriggerCondition[] result = new PVEQuestTriggerCondition[count];
                for (int i = 0; i < count; i++)
                {
                    // A child that is not a folder leaves a null entry in the array at that index.
                    var item = folder.Items.GetItem(i) as StorageFolder;
                    if(item != null)
                    {
                        var condition = new PVEQuestTriggerCondition(this);
                        condition.Init(item, triggers, isDone);
                        result[i] = condition;
                        if(condition.ID == mainConditionID)
                        {
                            MainCondition = condition;
                        }
                    }
                }
                return result;
            }

            public void ConditionChanged(PVEQuestTriggerCondition condition)
            {
                // The state is updated first, so the event that follows already carries the new
                // state. The event always reports the main condition, whichever condition changed.
                TryChangeState(condition);
                SendProgress(MainCondition);
            }

            private void TryChangeState(PVEQuestTriggerCondition condition)
            {
                // Failure takes priority. Any fail condition that completes sets Fail, even from
                // Done. A quest becomes Done only from InProgress, and only when every done
                // condition is complete. For example, with done conditions A (count 1) and B
                // (count 2), the quest turns Done only when B reaches 2.
                if (condition.IsComplete)
                {
                    if(condition.IsDoneCondition == false)
                    {
                        if (State != PVEQuestState.Fail)
                        {
                            State = PVEQuestState.Fail;
                        }
                    }
                    else if(State == PVEQuestState.InProgress)
                    {
                        int count = DoneConditions.Length;
                        bool conditionsComplete = true;
                        for (int i = 0; i < count; i++)
                        {
                            conditionsComplete &= DoneConditions[i].IsComplete;
                        }

                        if(conditionsComplete)
                        {
                            State = PVEQuestState.Done;
                        }
                    }
                }
            }

            private void SendProgress(PVEQuestTriggerCondition condition)
            {
                // Nothing is sent without a manager or a condition.
                if (Manager != null && condition != null)
                {
                    Manager.SendPVEEvent(GetProgress(condition));

                }
            }

            private PVEBattleScriptEvents.QuestInfo GetProgress(PVEQuestTriggerCondition condition)
            {
                return new PVEBattleScriptEvents.QuestInfo(){
                    ID = this.ID,
                    State = this.State,
                    Stars = this.Stars,
                    ProgressInfo = this.ProgressMessage,
                    CurrValue = condition.Current,
                    MaxValue = condition.CheckCounter
                };
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Freezes the world while at least one requester holds it. The first hold casts the "on"
        /// ability on every eligible unit and pauses strategies, and releasing the last hold casts
        /// the "off" ability and resumes them.
        /// </summary>
        private class PVEWorldPauseController
        {
            const int PvE_ON_Invulnerability = 10;
            const int PvE_OFF_Invulnerability = 11;

            private ITrustedWorldController world;
            private IPVEScenarioManager manager;
            /// <summary>
            /// These are the holders of the freeze. Duplicates are kept, so a target that pauses
            /// twice must resume twice.
            /// </summary>
            private List<object> _targets = new List<object>();

            public PVEWorldPauseController(ITrustedWorldController world, IPVEScenarioManager manager )
            {
                this.world = world;
                this.manager = manager;
            }

            public void PauseWorld(object target)
            {
                // Only the first hold changes the world. Later holds are just recorded.
                if (_targets.Count == 0)
                {
                    foreach (var unit in world.UnitRepository.All)
                    {
                        // Units of team 3 and units with an invalid ID are left out, both here and
                        // on resume.
                        if(unit.Role.TeamId != 3)
                        {
                            if (unit.Id != ID<IEntity>.Invalid)
                                manager.CastAbility(PvE_ON_Invulnerability, UniversalTarget.CreateEntity(unit.Id));
                        }
                    }
                    world.PauseStrategies(true);
                }
                _targets.Add(target);
            }

            public void ResumeWorld(object target)
            {
                // Only one matching entry is removed. If the target was not in the list and the
                // list is empty, the world is still unpaused.
                _targets.Remove(target);
                if (_targets.Count > 0)
                    return;
                foreach (var unit in world.UnitRepository.All)
                {
                    if(unit.Role.TeamId != 3)
                    {
                        if (unit.Id != ID<IEntity>.Invalid)
                            manager.CastAbility(PvE_OFF_Invulnerability, UniversalTarget.CreateEntity(unit.Id));
                    }
                }
                world.PauseStrategies(false);
            }
        }

        
        #endregion

        #region Triggers

        /// <summary>
        /// Fires its condition when CheckID receives the dialog ID it was configured with.
        /// </summary>
        protected class PVETriggerDialogEnded : ScenarioTrigger
        {
            private ITrustedWorldController mWorld;
            public string DialogID{get; private set;}
            public PVETriggerDialogEnded(ITrustedWorldController world)
            {
                mWorld = world;
            }

            public void CheckID(string ID)
            {
                // An empty or missing DialogID never matches, so the trigger cannot fire.
                if(!string.IsNullOrEmpty(DialogID) && ID == DialogID)
                {
                    ConditionComplete(mWorld);
                }
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                DialogID = from.GetItemAsString("DialogID");
            }
        }

        /// <summary>
        /// Watches kill events for a unit with the configured tag. When one dies, it picks the
        /// winning team, plays the win and defeat strategies, disables all spawners, completes its
        /// condition, and finishes the battle 4.5 s later in OnPostTick.
        /// </summary>
        protected class PVPTriggerEndBattle : ScenarioTrigger
        {
            private const float EndBattleDelay = 4.5f;
            private string     _targetUnitTag;
            private int        _winnerTeam;
            /// <summary>
            /// Time.Zero means that no battle end is scheduled yet.
            /// </summary>
            private Time       _battleEndTime = Time.Zero;

            public PVPTriggerEndBattle()
            {
                Type = PVETriggerType.PVPBattleEnd;
            }

            protected override void OnPostTick(ITrustedWorldController world)
            {
                // This check runs before the kills of the current tick are processed, so a new end
                // time is seen on a later tick. For example, a kill in a tick ending at 30 s
                // finishes the battle in the first post-tick whose TickEnd is at least 34.5 s.
                if(!_battleEndTime.Equals(Time.Zero) && _battleEndTime.CompareTo(world.TickEnd) <= 0)
                {
                    world.FinishBattle(_winnerTeam);
                    TriggerComplete();
                }
                // Every kill event of the tick is examined. A later kill of a tagged unit decides
                // the winner again and moves the end time.
                foreach (var killEvent in world.EventManager.Events<Events.KillingEvent>())
                {
                    ProcessKilling(killEvent, world);
                }
            }

            private void ProcessKilling(Events.KillingEvent killEvent, ITrustedWorldController world)
            {
                var unit = world.FindUnit(killEvent.TargetId);
                if (unit == null)
                {
                    // A kill whose target cannot be found raises a debug assert and is skipped.
                    DBG.Diagnostics.Assert(false, "Target is null, Id: {0}", killEvent.TargetId);
                    return;
                }

                if (unit.Tag.CompareTo(_targetUnitTag) == 0)
                {
                    // If the tagged unit was on team 2, team 1 wins. If it was on any other team,
                    // team 2 wins.
                    if(unit.Role.TeamId == 2)
					{
                        _winnerTeam = 1;
					}
					else
					{
                        _winnerTeam = 2;
					}
                    this.CurrentState = State.InProgress;
                    // delay gives time to play the win/defeat sequence before the battle finishes
                    _battleEndTime = world.TickEnd + DeltaTime.FromSeconds(EndBattleDelay);
                    SendPlayWinDefeat(_winnerTeam, world);
                    DisableSpawners(world);
                    ConditionComplete(world);
                }
            }

            protected override void OnActionComplete(ScenarioAction action)
            {
                // Counts down the actions the trigger is waiting for, and detaches itself so the
                // same action is not counted twice.
                _actionsToCompleteCount--;
                action.OnComplete -= OnActionComplete;
            }

            private void DisableSpawners(IServerWorld world)
            {
                // Every IUnitSpawner in the world is disabled, so no new units appear after the
                // outcome is decided.
                foreach(var spawner in world.Spawners<Trusted.IUnitSpawner>())
                {
                    spawner.Enable = false;
                }
            }

            private void SendPlayWinDefeat(int winnerTeam, IServerWorld world)
            {
                var units = world.Selector.Units;
                for(int i = 0; i < units.Count; i ++)
                {
                    var unit = units[i];

                    // Heroes and minions play a win or defeat strategy according to their team.
                    // All other units get a no-op strategy.
                    if(unit.ClassType.Matches(UnitClassType.Hero) || unit.ClassType.Matches(UnitClassType.Minion))
                    {
                        if(unit.Role.TeamId == winnerTeam)
                        {
                            world.SetStrategy(unit, new WinStrategy(unit.Role));
                            Log.i("Send WinStrategy for UnitData {0}", unit.Id);
                        }
                        else
                        {   
                            world.SetStrategy(unit, new DefeatStrategy(unit.Role));
                            Log.i("Send DefeatStrategy for UnitData {0}", unit.Id);
                        }
                    }
                    else
                    {
                        world.SetStrategy(unit, new Strategies.NOP(unit.Role));
                        Log.i("Send NOPStrategy for UnitData {0}", unit.Id);
                    }
                    // The trusted strategy is enabled on every selected unit, whichever strategy
                    // it received.
                    unit.TrustedStrategy.Enabled = true;
                }
                // A single EndBattle blueprint is sent after all the units have been given their
                // strategies.
                world.SendBluePrint(EndBattle.Construct());
            }

            protected override void OnDeserialize(StorageFolder from)
            {
                base.OnDeserialize(from);
                // Only the tag comes from the data. The winner team is decided at runtime from the
                // team of the unit that died.
                _targetUnitTag = from.GetItemAsString("TargetUnitTag");
            }
        }

        protected partial class ScenarioTriggerAreaReached: ScenarioTrigger
        {
        }

        #endregion
    }

}
