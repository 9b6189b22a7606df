/*
 * Runs the server side of a battle: it registers dispatches, statuses, triggers and cheats into
 * the lists held in mServerData, and it performs the per-tick phases that advance the world.
 * Commands reach the shared mCommandQueue from two places, strategies in ProcessStrategies and
 * client command blocks in CollectCommands. ProcessCommands then sorts the queue and hands it to
 * the implementator, so both producers must run before it for their commands to apply in that
 * tick. Every message to clients goes through mTransport; a receiver of InvalidRole means a
 * broadcast. OnConnect and OnDisconnect pass a hero between player control and AI.
 * LogicInfoCollectorStub is an informer that does nothing.
 */
using System;
using System.Collections.Generic;
using Shared.Battle.LogicMessages;
using Shared.Protocol;

namespace Shared.Battle
{
	public partial class Trusted : Common
	{
        #region Trusted Logic
        #region Server World Implementation
        protected partial class TrustedLogic : ITrustedLogic, IDynamicData, IServerWorld, IDebugEventSupport, ITrustedWorldController
        {
			#region World Interface
            /// <summary>
            /// A dispatch is stored only when Start returns true. One that fails to start is
            /// dropped here and is never ticked by ProcessAbilities.
            /// </summary>
            void IServerWorld.AddTDispatch(TDispatch dispatch)
            {
                if(dispatch != null)
                {
                    if(dispatch.Start())
                    {
                        mServerData.mTDispatches.Add(dispatch);
                    }
                }
            }

            /// <summary>
            /// Unlike AddTDispatch, the dispatch is ticked once right after starting and is stored
            /// only if that first tick leaves it alive. A dispatch that finishes at once therefore
            /// never enters mFDispatches.
            /// </summary>
            void IServerWorld.AddFDispatch(FDispatch dispatch)
            {
                if (dispatch != null)
                {
                    if (dispatch.Start())
                    {
                        dispatch.Tick();
                        if (!dispatch.IsDead)
                        {
                            mServerData.mFDispatches.Add(dispatch);
                        }
                    }
                }
            }

            /// <summary>
            /// The owner is only checked for null and is not stored with the status. After a
            /// successful Start, the status's blueprint, if any, is broadcast to every client.
            /// </summary>
            void IServerWorld.AddStatus(IUnitImpl owner, BaseStatus status)
            {
                if (owner != null && status != null && status.Start())
                {
                    mServerData.mStatuses.Add(status);

                    LogicMessage message = status.GetBluePrint();
                    if (message != null)
                    {
                        mTransport.BroadcastEvent(message);
                    }
                }
            }

            void IServerWorld.AddTrigger(ITrigger trigger)
            {
                if (trigger != null)
                {
                    if (trigger.Start())
                    {
                        // Add reporting false means the set refused the trigger. The trigger has
                        // already been started at that point, so it is cancelled instead of being
                        // left started without an owner.
                        if (!mServerData.mGlobalTriggers.Add(trigger))
                        {
                            trigger.Cancel();
                        }
                    }
                }
            }

            /// <summary>
            /// The caller's done flag picks the outcome for every match: true calls Done on each
            /// alive ability of the unit in that slot type and slot id, and false calls Cancel.
            /// </summary>
            bool IServerWorld.CompleteAbilities(ID<IEntity> unitId, AbilitySlotType slotType, int slotTypeId, bool done)
            {
                AbilsSelector abilPredicate = (Ability abil, out bool needDone) => { needDone = done; return abil.SlotType == slotType && abil.SlotTypeId == slotTypeId; };

                return CompleteAbilities(unitId, abilPredicate);
            }

            bool IServerWorld.CompleteActiveAbilities(ID<IEntity> unitId)
            {
                ID<IEntity> uid = unitId;
                // needDone is always false, so every alive active-slot ability of the unit is
                // cancelled, never completed with Done.
                AbilsSelector abilPredicate = (Ability abil, out bool needDone) => { needDone = false; return abil.SlotType == AbilitySlotType.Active; };

                return CompleteAbilities(uid, abilPredicate);
            }

            bool IServerWorld.CompleteActiveAbilities(ID<IEntity> unitId, bool isAttack)
            {
                // Same as the overload above, but only active abilities whose IsAttack equals the
                // argument are cancelled.
                AbilsSelector abilPredicate = (Ability abil, out bool needDone) => { needDone = false; return abil.SlotType == AbilitySlotType.Active && abil.IsAttack == isAttack; };

                return CompleteAbilities(unitId, abilPredicate);
            }

            /// <summary>
            /// The signal goes to every alive ability of the unit that sits in the given slot type
            /// and id. Nothing reports whether any ability matched.
            /// </summary>
            void IServerWorld.EmitAbilitiesSignal(ID<IEntity> unitId, AbilitySlotType slotType, int slotTypeId, string signal)
            {
                List<Ability> abilities = mServerData.mAbilities;
                for (int it = 0; it < abilities.Count; ++it)
                {
                    Ability ability = abilities[it];

                    if (ability.IsAlive)
                    {
                        if (ability.Caster.UnitId == unitId)
                        {
                            if (ability.SlotType == slotType)
                            {
                                if (ability.SlotTypeId == slotTypeId)
                                {
                                    ability.InvokeCustomSlot(signal);
                                }
                            }
                        }
                    }
                }
            }

            Statistics.IBattleStatistics IServerWorld.StatEvents
            {
                get
                {
                    return mServerData.mStatEvents;
                }
            }

            IUnitRepository IServerWorld.UnitRepository
            {
                get
                {
                    return mServerData.mUnits;
                }
            }

            IObjectSelector<IUnitImpl> IServerWorld.Selector
            {
                get
                {
                    return mServerData.mSelector;
                }
            }
            IGeometryManagerInt<IUnitImpl> IServerWorld.GeometryManager
            {
                get
                {
                    return mServerData.mGeometryManager;
                }
            }

            /// <summary>
            /// Exposes the geometry manager's circle selector directly, so callers can query it
            /// without going through IGeometryManagerInt.
            /// </summary>
            Geom2d.BaseCircleObjectSet<IUnitImpl> IServerWorld.GeometrySelectorCore
            {
                get
                {
                    return mServerData.mGeometryManager.GeomSelector;
                }
            }

            IUnitImpl IServerWorld.FindUnit(ID<IEntity> id)
            {
                return mServerData.mUnits.Find(id);
            }

            IDispatchImpl IServerWorld.FindDispatch(ID<IEntity> id)
            {
                return mServerData.mDispatches.Find(id);
            }

            /// <summary>
            /// Goes through SendEvent, so InvalidRole turns this into a broadcast. Both overloads
            /// always return true.
            /// </summary>
            bool IServerWorld.SendBluePrint(BattleTopology.PlayerRole role, LogicMessages.BlueprintMessage blueprint)
            {
                SendEvent(role, blueprint);
                return true;
            }

            bool IServerWorld.SendBluePrint(LogicMessages.BlueprintMessage blueprint)
            {
                mTransport.BroadcastEvent(blueprint);
                return true;
            }

            XDebug.Sender IServerWorld.XDebug
            {
                get
                {
                    return mServerData.mXDebug;
                }
            }
            #endregion

#region IDebugEventSupport impl
            /// <summary>
            /// Follows the same start-then-add-or-cancel pattern as AddTrigger, but uses the
            /// separate debug set, which ProcessAbilities ticks after the global triggers.
            /// </summary>
            void IDebugEventSupport.AddDebugTrigger(ITrigger trigger)
            {
                if (trigger != null)
                {
                    if (trigger.Start())
                    {
                        if (!mServerData.mDebugTriggers.Add(trigger))
                        {
                            trigger.Cancel();
                        }
                    }
                }
            }

            bool IDebugEventSupport.SubscribeListener(BattleTopology.PlayerRole role)
            {
                return mServerData.mDebugTriggers.Subscribe(role);
            }

            bool IDebugEventSupport.UnsubscribeListener(BattleTopology.PlayerRole role)
            {
                return mServerData.mDebugTriggers.Unsubscribe(role);
            }

            bool IDebugEventSupport.ResetDpsCounter(BattleTopology.PlayerRole role)
            {
                // Restarts the role's subscription to the DPS calculation trigger, which resets
                // its counter for that listener.
                return mServerData.mDebugTriggers.RefreshSubscription<Trusted.DebugDPSCalculationTrigger>(role);
            }
#endregion

#region ITrustedWorldController impl
            /// <summary>
            /// Cheats are only queued here. ProcessCheats applies them all and empties the list on
            /// its next run.
            /// </summary>
            void ITrustedWorldController.AddCheatCode(AbstractCheatCode cheat)
            {
                if (cheat != null)
                {
                    mServerData.mCheatCodes.Add(cheat);
                }
            }

            /// <summary>
            /// Switches the role's controlled hero to the given slot and always returns true.
            /// </summary>
            bool ITrustedWorldController.PlayerActivateControl(BattleTopology.PlayerRole role, int slotId)
            {
                var client = mServerData.mClients.Find(role);
                client.ControllableHeroes.AssumeControl(slotId);
                return true;
            }

            void ITrustedWorldController.PauseStrategies(bool isPause)
            {
                // Only a real change is logged and broadcast. ProcessStrategies reads the same
                // flag to skip ProcessStep for every unit while it is set.
                if (isPause != mSharedData.mPauseAllStrategies)
                {
                    Log.i("PauseStrategies({0})", isPause);
                    mSharedData.mPauseAllStrategies = isPause;
                    mTransport.BroadcastEvent(RefreshAIPolicyMessage.Construct(isPause));
                }
            }

            ClientDB ITrustedWorldController.ClientDB
            {
                get
                {
                    return mServerData.mClients;
                }
            }
#endregion

#region IDynamicData impl
            /// <summary>
            /// Returns the same instance, so the "clone" shares all state with the original.
            /// </summary>
            IDynamicData IDynamicData.Clone()
            {
                return this;
            }
#endregion

            /// <summary>
            /// Entity collections are cleared before the transport is closed.
            /// </summary>
            public override void Destroy()
            {
                mServerData.mDispatches.ClearAll();
                mServerData.mUnits.ClearAll();

                mTransport.Close();
            }

#region Events Generation
#region IWorldListener
            #region Units Event Generation
			#region ClientDB Events
            private void OnControllableHeroesChanged(BattleTopology.PlayerRole role)
            {
                SendControlledEntitySet(role, mServerData.mClients.Find(role).ControllableHeroes);
            }

            /// <summary>
            /// Passes the hero between AI and player. The previous hero's strategy is always
            /// re-enabled. The next hero's strategy is disabled only while the role is connected,
            /// so a disconnected player's hero stays under AI. The set is re-sent even when the
            /// hero did not change.
            /// </summary>
            private void OnActiveHeroChanged(
                BattleTopology.PlayerRole role, IUnitImpl prevControlledUnit, IUnitImpl nextControlledUnit)
            {
                if (prevControlledUnit != nextControlledUnit)
                {
                    if (prevControlledUnit != null)
                    {
                        prevControlledUnit.TrustedStrategy.Enabled = true;
                    }

                    if (nextControlledUnit != null && mServerData.mClients.IsConnected(role))
                    {
                        nextControlledUnit.TrustedStrategy.Enabled = false;
                    }
                }

                SendControlledEntitySet(role, mServerData.mClients.Find(role).ControllableHeroes);
            }
			#endregion

			#region Unit events
            /// <summary>
            /// Only units that match the Unit mask (non-strict) are reported to the monitor.
            /// The void listener is set for every unit.
            /// </summary>
            private void OnAddUnit(IUnitData unitData)
            {
                if (unitData.ClassType.Matches(UnitClassValue.UnitMask, false))
                {
                    // The monitor receives the team id, the player index in the team and the
                    // serialized entity id.
                    mMonitor.UnitAdd(unitData.Role.TeamId, unitData.Role.PlayerIdInTeam, unitData.Id.SerializeTo());
                }

                // Every unit gets the void listener, whether or not it was reported to the
                // monitor.
                unitData.SetComponentEventListener(VoidEntityEventListener.Instance);
            }

            private void OnBeforeRemoveUnit(IUnitData unitData)
            {
            }

            private void OnAddDispatch(IDispatchData dispatchData)
            {
                // Dispatches get the same void listener as units.
                dispatchData.SetComponentEventListener(VoidEntityEventListener.Instance);
            }

            private void OnBeforeRemoveDispatch(IDispatchData dispatchData)
            {
            }

            private void OnAddUnitImpl(IUnitImpl unit)
            {
                // InvalidRole makes SendUnitCreateEvent broadcast the new unit to all clients.
                SendUnitCreateEvent(BattleTopology.PlayerRole.InvalidRole, unit);
            }

            private void OnAddDispatchImpl(IDispatchImpl dispatch)
            {
                // Broadcast to all clients, for the same reason as OnAddUnitImpl.
                SendEntityCreateEvent(BattleTopology.PlayerRole.InvalidRole, dispatch);
            }

            /// <summary>
            /// The removal is reported to the monitor only for units of the Unit mask, matching OnAddUnit.
            /// </summary>
            private void OnRemovingUnitImpl(IUnitImpl unit)
            {
                if (unit.ClassType.Matches(UnitClassValue.UnitMask, false))
                {
                    mMonitor.UnitRemove(unit.Id.SerializeTo());
                }

                //выбиваем анимашки, на всяк(если висели своим кудованием) отдаем запрос на разбирание элки
                unit.VisualObjectsComponent.Clear();

                // A forced broadcast sends the entity's pending state out before it leaves the
                // world, and its changed components are then cleared.
                SendEntityChangeEvent(unit.Synchronizer, true);
            }

            private void OnRemovingDispatchImpl(IDispatchImpl dispatch)
            {
                // Dispatches get the same forced final broadcast as units.
                SendEntityChangeEvent(dispatch.Synchronizer, true);
            }
            #endregion
            #endregion
#endregion
#endregion

            public override IWorldView World
            {
                get
                {
                    return Provider;
                }
            }

            public ITrustedLogicInfoCollector LogicInfoCollector
            {
                get
                {
                    return mLogicInformer;
                }
            }

			#region Protocol Tick Methods

			#region Process Battle Script

			/// <summary>
			/// Per-tick order: the battle script ticks, then every unit and dispatch finalizes its
			/// time and position chunk, then spawners, passive autostart, fog of war and health
			/// regeneration run, and the battle-end countdown comes last.
			/// </summary>
			public override void ProcessBattleScript()
            {
                mServerData.mBattleScript.Tick();

                var units = mServerData.mUnits.All;
                int unitsCount = units.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    IUnitImpl unit = units[i];
                    unit.TimeComponent.FinalizeChunk();
                    unit.PositionComponent.FinalizeChunk();
                }

                var dispatches = mServerData.mDispatches.All;
                unitsCount = dispatches.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    IDispatchImpl dispatch = dispatches[i];
                    dispatch.TimeComponent.FinalizeChunk();
                    dispatch.PositionComponent.FinalizeChunk();
                }

                // Process respawns
                for (int ispawner = 0; ispawner < mServerData.mSpawners.Count; )
                {
                    IUnitSpawner spawner = mServerData.mSpawners[ispawner];
                    spawner.Tick();
                    if (spawner.IsDead)
                    {
                        mServerData.mSpawners.RemoveAt(ispawner);
                    }
                    else
                    {
                        ispawner += 1;
                    }
                }

                // The unit list is read again after the spawners have ticked, and that fresh list
                // drives passive autostart.
                units = mServerData.mUnits.All;
                unitsCount = units.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    units[i].TrustedAbilitySet.AutostartPassiveByCooldown();
                }

                mServerData.mFogOfWar.Tick(Provider);
                mServerData.mHealthRegenerationSystem.Tick(Provider);

                // Called every tick, so the no-player countdown in ProcessBattleEnd advances by
                // one tick span each time.
                ProcessBattleEnd();
            }

            public override void PostProcessBattleScript()
            {
                mServerData.mBattleScript.PostTick();
            }
            #endregion

			#region Process Strategies

			/// <summary>
			/// With a dedicated transport, decides per client whether its heroes' strategies are
			/// paused.
			/// </summary>
			public override void ProcessStrategies()
            {
                if(!mTransport.IsSharedTransport)
                {
                    Time aiActivationFirstPlayerConnectTime = Time.Zero + mMissionConstants.AiActivationStartBatlleTime;

                    // True while TickStart is still before Zero plus AiActivationStartBatlleTime.
                    bool isFirstPlayerConnectExpired = Provider.TickStart < aiActivationFirstPlayerConnectTime;

                    foreach (var client in mServerData.mClients.Enumerate())
                    {
                        // True only for a disconnected client whose time since disconnecting is
                        // still below AiActivationDisconnectTime. For example, with a 10 s limit
                        // and a disconnect at 100 s, this is true at 105 s and false at 111 s, so
                        // from then on AI drives that player's heroes.
                        bool isDisconnectExpired = !client.IsConnected && Provider.TickStart - client.DisconnectedTime < mMissionConstants.AiActivationDisconnectTime;

                        // Bot clients stay paused until OnConnect sets the connected flag. Human
                        // clients are paused while either window above is open.
                        var pauseStrategy = client.IsPlayerBot ? !isFirftPlayerConnected : (isFirstPlayerConnectExpired || isDisconnectExpired);

                        bool isPause;
                        // TryGetValue leaves isPause false for a role not yet in the dictionary,
                        // so a new role counts as unpaused. Heroes are touched only when the
                        // computed value differs from the stored one.
                        aiPaused.TryGetValue(client.Role, out isPause);

                        if (isPause != pauseStrategy)
                        {
                            aiPaused[client.Role] = pauseStrategy;

                            foreach (var unit in client.ControllableHeroes.Enumerate())
                            {
                                unit.TrustedStrategy.Paused = pauseStrategy;
                            }
                        }
                    }
                }

                var provider = Provider;
                // AI resources are ticked before any strategy runs.
                mServerData.aiResources.Tick(provider);
                var units = mServerData.mUnits.All;
                int unitCount = units.Count;
                // All alive units get OnNewTick before any ProcessStep runs. OnNewTick still runs
                // while strategies are globally paused, but ProcessStep, which pushes into the
                // command queue, does not.
                for (int iunit = 0; iunit < unitCount; ++iunit)
                {
                    IUnitImpl unit = units[iunit];
                    if (unit.ClassType.IsAlive)
                    {
                        unit.TrustedStrategy.OnNewTick(provider);
                    }
                }
                if (!mSharedData.mPauseAllStrategies)
                {
                    for (int iunit = 0; iunit < unitCount; ++iunit)
                    {
                        IUnitImpl unit = units[iunit];
                        if (unit.ClassType.IsAlive)
                        {
                            unit.TrustedStrategy.ProcessStep(provider, mSharedData.mCommandQueue);
                        }
                    }

                }
            }
			#endregion

			#region Collect Commands
			/// <summary>
			/// With a dedicated transport, each client's command blocks are pulled up to the time
			/// span since that client's last tick end. Each block advances the client in ClientDB
			/// and is answered with a SyncTimeMessage. The other branch only advances connected
			/// clients by a full tick.
			/// </summary>
			public override void CollectCommands()
            {
                if(!mTransport.IsSharedTransport)
                {
                    foreach (var clientInfo in mTransport.EnumerateClientInfo(Provider))
                    {
                        var earnedCommands = clientInfo.ExtractCommands(
                            Provider.TickStart - mServerData.mClients.GetLastTickEnd(clientInfo.Role));

                        for (var iBlock = 0; iBlock < earnedCommands.Count; ++iBlock)
                        {
                            var block = earnedCommands[iBlock];

                            mMonitor.AddClientCommandBlock(clientInfo.Role.TeamId, clientInfo.Role.PlayerIdInTeam, mServerData.mClients.GetLastTickEnd(clientInfo.Role).MilliSeconds, block.Length.MilliSeconds);

                            // Returns the time at which this block ends for the client. That value
                            // is echoed back in SyncTimeMessage together with the block's tick id.
                            Time commandBlockFinish = mServerData.mClients.ProcessCommandBlock(clientInfo.Role, block.Length);

                            SendEvent(clientInfo.Role, SyncTimeMessage.Construct(Provider.TickEnd, block.TickId, commandBlockFinish, Provider.TickId));

                            // Finish minus length is the block's start time, expressed as an
                            // offset from Zero. For example, a block finishing at 1500 ms with a
                            // length of 100 ms gives a 1400 ms shift for its commands.
                            DeltaTime deltaTime = (commandBlockFinish - block.Length) - Time.Zero;

                            if (block != null && block.Commands != null)
                            {
                                for (int iCommand = 0, commandCount = block.Commands.Length; iCommand < commandCount; ++iCommand)
                                {
                                    var trustedCommand = block.Commands[iCommand] as ITrustedCommand;
                                    if (trustedCommand != null)
                                    {
                                        // Every accepted command counts as activity for the client
                                        // in ClientDB.
                                        mServerData.mClients.ProcessActivity(clientInfo.Role);

                                        trustedCommand.ShiftTime(deltaTime);
                                        // Commands wait in the shared queue until ProcessCommands
                                        // sorts and runs them.
                                        mSharedData.mCommandQueue.Push(trustedCommand);
                                    }
                                    else
                                    {
                                        DBG.Diagnostics.Assert(false, "Cant cast to ITrustedCommand interface");
                                    }
                                }
                            }
                        }

                        // The lag is measured after all blocks have been applied.
                        DeltaTime syncLag = Provider.TickStart - mServerData.mClients.GetLastTickEnd(clientInfo.Role);
                        DBG.Diagnostics.Assert(syncLag >= DeltaTime.Zero);

                        DeltaTime maxLagAllowed = DeltaTime.FromMiliseconds(1200); //1.2s
                        // If the client is more than 1.2 s behind, it is pushed forward by the
                        // excess. For example, a TickStart of 5000 ms and a last tick end of 3000
                        // ms give a 2000 ms lag, so 800 ms is passed to ProcessCommandBlock.
                        if (syncLag > maxLagAllowed)
                        {
                            mServerData.mClients.ProcessCommandBlock(clientInfo.Role, syncLag - maxLagAllowed);
                        }

                        // The list goes back to the pool and must not be used after this call.
                        Pool.Lists<UntrustedLogicTickData>.Free(ref earnedCommands);

                        var statSummarySerialized = Provider.StatSummary.SerializeSummary(false);
                        if (statSummarySerialized != null)
                        {
                            SendEvent(clientInfo.Role, StatisticsMessage.Construct(statSummarySerialized));
                        }
                    }
                    // The changed flags are cleared only after the loop, so every client in this
                    // tick receives the same set of statistic changes.
                    Provider.StatSummary.ClearChanged();
                }
                else
                {
                    foreach(var client in mTransport.EnumerateClients())
                    {
                        DBG.Diagnostics.Assert(mServerData.mClients.IsConnected(client), "It must be true");

                        if(mServerData.mClients.IsConnected(client))
                        {
                            // With a shared transport, no commands are collected here. Each
                            // connected client's time simply advances by one tick span.
                            mServerData.mClients.ProcessCommandBlock(client, Provider.TickSpan.Length);
                        }
                    }
                }

                // The environment role advances by one tick span every tick, whichever transport
                // is in use.
                mServerData.mClients.ProcessCommandBlock(Provider.Topology.GetEnviromentRole(), Provider.TickSpan.Length);
            }
			#endregion

			#region Process Commands

			public override void ProcessCommands()
            {
                // Sorting has to happen before processing because strategies and clients push
                // commands in no particular order.
                mSharedData.mCommandQueue.Sort();
                mServerData.mImplementator.Process(this, mSharedData.mCommandQueue);
            }
			#endregion

			#region Process Abilities
			
            /// <summary>
            /// Ticks each algorithm and removes dead ones in place, advancing the index only for
            /// survivors. An entry that dies in a tick is removed in that same tick.
            /// </summary>
            private static void TickFatAlgorithm<TFatAlgorithm>(List<TFatAlgorithm> list) where TFatAlgorithm : FatAlgorithm
            {
                for (int iterAbil = 0; iterAbil < list.Count; )
                {
                    list[iterAbil].Tick();
                    if (list[iterAbil].IsDead)
                    {
                        list.RemoveAt(iterAbil);
                    }
                    else
                    {
                        iterAbil += 1;
                    }
                }
            }

            /// <summary>
            /// Abilities tick first, then the two dispatch kinds, then statuses, and triggers run
            /// last.
            /// </summary>
            public override void ProcessAbilities()
            {
                TickFatAlgorithm(mServerData.mAbilities);
                TickFatAlgorithm(mServerData.mTDispatches);
                TickFatAlgorithm(mServerData.mFDispatches);
                TickFatAlgorithm(mServerData.mStatuses);

                mServerData.mGlobalTriggers.Tick();
                mServerData.mDebugTriggers.Tick();
            }
            #endregion

			#region Process Cheats

			public override void ProcessCheats()
            {
                foreach(var cheat in mServerData.mCheatCodes)
                {
                    cheat.Apply();
                }
                // Each queued cheat is applied exactly once, and the queue is then emptied.
                mServerData.mCheatCodes.Clear();
            }
			#endregion

			#region Complete Abilities By Owner Death
			/// <summary>
			/// Applied on the owner's death. Non-passive abilities are cancelled. Passive abilities
			/// marked IsAlwaysAlive are left running. Other passives get Done when passivesDone is
			/// true and Cancel when it is false.
			/// </summary>
			public bool CompleteAbilitiesByDeath(ID<IEntity> unitId, bool passivesDone)
            {
                AbilsSelector abilPredicate = delegate (Ability abil, out bool needDone)
                {
                    needDone = false;
                    if (abil.IsPassive)
                    {
                        if (abil.IsAlwaysAlive)
                        {
                            return false;
                        }
                        needDone = passivesDone;
                    }
                    return true;
                };

                return CompleteAbilities(unitId, abilPredicate);
            }

            /// <summary>
            /// Scans every alive ability cast by the unit. A match, or any ability when the
            /// predicate is null, is finished with Done or Cancel according to needDone. The method
            /// returns true when at least one ability matched.
            /// </summary>
            private bool CompleteAbilities(ID<IEntity> unitId, AbilsSelector predicate)
            {
                bool result = true;
                bool hasAny = false;

                List<Ability> abilities = mServerData.mAbilities;
                for (int it = 0; it < abilities.Count; ++it)
                {
                    Ability abil = abilities[it];
                    if (abil.IsAlive)
                    {
                        if (abil.Caster.UnitId == unitId)
                        {
                            // needDone is reset for each ability. This matters because a null
                            // predicate never assigns it, and such an ability must be cancelled.
                            bool needDone = false;
                            if (predicate == null || predicate(abil, out needDone))
                            {
                                if (needDone)
                                {
                                    abil.Done();
                                }
                                else
                                {
                                    abil.Cancel();
                                }

                                hasAny |= result;
                            }
                        }
                    }
                }

                return hasAny;
            }
            #endregion

            #region Resource Requirements Calculation
            /// <summary>
            /// The return value decides whether an ability is finished at all. The out flag chooses
            /// Done over Cancel.
            /// </summary>
            private delegate bool AbilsSelector(Ability ability, out bool needDone);
            #endregion

			/// <summary>
			/// Ticks every unit first, then every dispatch.
			/// </summary>
			public override void RefreshEntities()
            {
                var units = mServerData.mUnits.All;
                int unitsCount = units.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    units[i].Tick();
                }

                var dispatches = mServerData.mDispatches.All;
                unitsCount = dispatches.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    dispatches[i].Tick();
                }
            }

            public override void DestroyEntities()
            {
                // Units and dispatches that were marked destroyed during the tick are removed from
                // their repositories here.
                mServerData.mUnits.ClearDestroyed(true);
                mServerData.mDispatches.ClearDestroyed(true);
            }

			/// <summary>
			/// Sends each entity's changes without forcing, then clears them. Respawn times are
			/// broadcast only when they are dirty. The informer's data and SendTickData come last,
			/// after all the events of this tick have been handed to the transport.
			/// </summary>
			public override void SendSyncWorld()
            {
                ClientDB clients = mServerData.mClients;

                var units = mServerData.mUnits.All;
                int unitsCount = units.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    SendEntityChangeEvent(units[i].Synchronizer, false);
                }

                var dispatches = mServerData.mDispatches.All;
                unitsCount = dispatches.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    SendEntityChangeEvent(dispatches[i].Synchronizer, false);
                }

                if (Provider.RespawnTimes.IsDirty)
                {
                    // The respawn times are marked clean before the send, so they are not sent
                    // again next tick unless something changes them.
                    Provider.RespawnTimes.MarkClean();
                    SendUnitRespawnTimesEvent(BattleTopology.PlayerRole.InvalidRole, Provider.RespawnTimes);
                }

                mLogicInformer.PushCollectedData();
                mTransport.SendTickData();
            }

			public override void ProcessStatistics()
            {
                mSharedData.mStatSummary.Tick(Provider);
            }

            public override void ResetEvents()
            {
                mServerData.mEventManager.Clear();
            }
			#endregion

			#region Resources Usage Statistics

			public ResourceRequirements ResourceRequirements
            {
                get
                {
                    return mResourceRequirements;
                }
            }

            /// <summary>
            /// Returns the caster through the ref argument, or null if no unit has that id, in
            /// which case the description id stays -1. The resource is then acquired for that
            /// description id and ability name.
            /// </summary>
            private ResourcesUsageCollector.IResourceRef GetResourceRef(string castByAbility, ID<IEntity> casterId, ushort resourceId, 
                ref IUnitImpl caster)
            {
                short casterDescId = -1;
                caster = Provider.FindUnit(casterId);
                if (caster != null)
                {
                    casterDescId = caster.DescriptionId;
                }
                ResourcesUsageCollector.IResource resource = Provider.ResourcesUsageCollector.ResourceFx(resourceId);

                var resRef = resource.AcquireBy(casterDescId, castByAbility);
                return resRef;
            }
            #endregion

            public MissionConstants MissionConstants
            {
                get
                {
                    return mMissionConstants;
                }
            }

            #region IServerWorldImpl Members

            /// <summary>
            /// Returns this object, which makes the explicit IServerWorld members reachable through
            /// Provider.
            /// </summary>
            public IServerWorld Provider
            {
                get
                {
                    return this;
                }
            }

            /// <summary>
            /// Brings a joining client up to date in this order: it is registered as connected,
            /// sent time sync, sent the full statistics and the pause state, then sent every unit,
            /// the respawn times and every dispatch. After that its current hero is taken away from
            /// AI and the controlled set is sent.
            /// </summary>
            private void OnConnect(BattleTopology.PlayerRole role)
            {
                DBG.Diagnostics.Assert(BattleTopology.PlayerRole.InvalidRole != role, "INVALID ROLE!");

                mServerData.mClients.Connect(role, Provider.TickStart);

                // No command block exists yet, so the tick id is Invalid and TickEnd serves as
                // both the current time and the finish time.
                mTransport.SendEvent(role, SyncTimeMessage.Construct(Provider.TickEnd, ID<LogicTick>.Invalid, Provider.TickEnd, Provider.TickId));
                mTransport.SendEvent(role, StatisticsMessage.Construct(Provider.StatSummary.SerializeSummary(true)));
                
                if (mSharedData.mPauseAllStrategies)
                {
                    // The pause state is broadcast only when all strategies are paused, since
                    // false is already assumed.
                    mTransport.BroadcastEvent(RefreshAIPolicyMessage.Construct(mSharedData.mPauseAllStrategies));
                }

                var units = mServerData.mUnits.All;
                var clientInfo = mServerData.mClients.Find(role);
                int unitsCount = units.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    SendUnitCreateEvent(role, units[i]);
                }

                SendUnitRespawnTimesEvent(role, Provider.RespawnTimes);

                var dispatches = mServerData.mDispatches.All;
                unitsCount = dispatches.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    SendEntityCreateEvent(role, dispatches[i]);
                }

                if (clientInfo.ControllableHeroes.CurrentHero != null)
                {
                    clientInfo.ControllableHeroes.CurrentHero.TrustedStrategy.Enabled = false;
                }

                SendControlledEntitySet(role, clientInfo.ControllableHeroes);

                // Once this flag is set, bot clients stop being paused in ProcessStrategies.
                isFirftPlayerConnected = true;
            }

            /// <summary>
            /// Counts down while no client is connected and resets to 15 s whenever at least one
            /// is. For example, with 100 ms ticks and no clients after a reset, FinishBattle(0) is
            /// called after 150 ticks.
            /// </summary>
            private void ProcessBattleEnd()
            {
                if (mServerData.mClients.ConnectedClientCount == 0)
                {
                    mBattleFinishDelayTime -= Provider.TickSpan.Length;
                    if (mBattleFinishDelayTime.MilliSeconds <= 0)
                    {
                        Log.i("Finish battle due to no active players");
                        FinishBattle(0);
                    }
                }
                else
                {
                    mBattleFinishDelayTime = DeltaTime.FromSeconds(15);
                }
            }

            /// <summary>
            /// Hands the current hero back to AI and drops every entity's synchronizer history for
            /// the role. The disconnect time recorded in ClientDB is the start of the tick.
            /// </summary>
            private void OnDisconnect(BattleTopology.PlayerRole role)
            {
                var clientInfo = mServerData.mClients.Find(role);
                if (clientInfo.ControllableHeroes.CurrentHero != null)
                {
                    clientInfo.ControllableHeroes.CurrentHero.TrustedStrategy.Enabled = true;
                }
                var units = mServerData.mUnits.All;
                int unitsCount = units.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    units[i].Synchronizer.ForgetPlayerHistory(role);
                }

                var dispatches = mServerData.mDispatches.All;
                unitsCount = dispatches.Count;
                for (int i = 0; i < unitsCount; ++i)
                {
                    dispatches[i].Synchronizer.ForgetPlayerHistory(role);
                }

                mServerData.mClients.Disconnect(role, Provider.TickStart);
            }

            /// <summary>
            /// Serialized static data is sent only over a dedicated transport. The create message
            /// is always sent.
            /// </summary>
            private void SendUnitCreateEvent(BattleTopology.PlayerRole receiver, IUnitImpl unit)
            {
                if(!mTransport.IsSharedTransport)
                {
                    SendEvent(receiver, unit.SerializeStaticData());
                }
                SendEvent(receiver, UnitOnCreateMessage.Construct(unit.Id));
            }

            private bool SendEntityCreateEvent(BattleTopology.PlayerRole receiver, IDispatchImpl dispatchData)
            {
                if(!mTransport.IsSharedTransport)
                {
                    SendEvent(receiver, dispatchData.SerializeStaticData());
                }
                SendEvent(receiver, DispatchOnCreateMessage.Construct(dispatchData.Id));
                return true;
            }

            /// <summary>
            /// Clearing the changed components right after broadcasting means the next sync sends
            /// only changes made after this one.
            /// </summary>
            private bool SendEntityChangeEvent(ITrustedSynchronizerComponent synchronizer, bool forcedBroadcast)
            {
                synchronizer.BroadcastUpdates(mTransport, forcedBroadcast);
                synchronizer.ClearChangedComponents();
                return true;
            }

            private bool SendControlledEntitySet(BattleTopology.PlayerRole receiver, ControllableHeroes heroes)
            {
                SendEvent(receiver, ChangeControllableUnitSetMessage.Constuct(heroes.CurrentId, heroes.ListControllableUnits()));
                return true;
            }

            private bool SendBattleFinishedEvent(BattleTopology.PlayerRole receiver, int winnerTeamId)
            {
                Log.i("SendBattleFinishedEvent role={0}, winner={1}", receiver, winnerTeamId);
                SendEvent(receiver, DisconnectMessage.Construct(winnerTeamId));
                return true;
            }

            private bool SendUnitRespawnTimesEvent(BattleTopology.PlayerRole receiver, UnitRespawnTimes times)
            {
                SendEvent(receiver, UnitRespawnTimesMessage.Construct(Provider.TickEnd, times));
                return true;
            }

            /// <summary>
            /// InvalidRole means every client; any other role gets a direct send.
            /// </summary>
            private void SendEvent(BattleTopology.PlayerRole receiver, LogicMessage data)
            {
                if (receiver == BattleTopology.PlayerRole.InvalidRole)
                {
                    mTransport.BroadcastEvent(data);
                }
                else
                {
                    mTransport.SendEvent(receiver, data);
                }
            }

            private void SetStrategy(IUnitImpl unit, IStrategy strategy)
            {
                unit.TrustedStrategy.SetBaseStrategy(strategy);
            }

            /// <summary>
            /// Builds the resource requirements from the heroes that are present, sends each
            /// connected client the winner, and marks the heroes controlled by connected clients as
            /// active in the summary. It then closes the summary and sets mBattleFinished.
            /// </summary>
            public void FinishBattle(int winnerTeam)
            {
                Log.i("FinishBattle received, winner={0}", winnerTeam);
                mResourceRequirements = new ResourceRequirements(mHeroes.GetPresentHeroesList(), mResourcesUsageCollector);

                foreach (var client in mServerData.mClients.EnumerateConnected())
                {
                    SendBattleFinishedEvent(client.Role, winnerTeam);

                    foreach (var unit in client.ControllableHeroes.Enumerate())
                    {
                        var summaryHero = mSharedData.mStatSummary.GetSummaryHero(unit.Id);
                        if (summaryHero != null)
                        {
                            summaryHero.IsActive = true;
                        }
                    }
                }

                mSharedData.mStatSummary.FinishBattle(winnerTeam);
                mSharedData.mBattleFinished = true;
            }

            #endregion
        }
        #endregion

        /// <summary>
        /// No-op informer: push and free do nothing, and the geometry getters return shared stub
        /// instances whatever owner id is passed.
        /// </summary>
        protected class LogicInfoCollectorStub : ITrustedLogicInfoCollector, ITrustedLogicInformer
        {
            void ITrustedLogicInformer.PushCollectedData()
            { }

            void ITrustedLogicInfoCollector.FreeLogicInfo(ID<ILogicInfo> id)
            { }

            ITrustedRectLogicGeometry ITrustedLogicInfoCollector.GetRectGeometry(ID<ILogicInfo> ownerId)
            {
                return TrustedRectStub.Instance;
            }

            ITrustedCircleLogicGeometry ITrustedLogicInfoCollector.GetCircleGeometry(ID<ILogicInfo> ownerId)
            {
                return TrustedCircleStub.Instance;
            }

            ITrustedCircleSectorLogicGeometry ITrustedLogicInfoCollector.GetCircleSectorGeometry(ID<ILogicInfo> ownerId)
            {
                return TrustedCircleSectorStub.Instance;
            }
        }
        #endregion
    }
}
