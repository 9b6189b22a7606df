/*
 * Builds server-side battle data and runs battle scripts. StaticDataFactory.BuildInternal turns an
 * algorithm id into a typed static-data object read from a numbered data stream.
 * BasicBattleScript.Init stores the world, creates unit spawners from the map, registers
 * statistics, stage and debug triggers on the world, and builds the map's PVE scenario triggers,
 * which Tick and PostTick then drive. The PVE action classes are read from storage folders, set to
 * InProgress on activation, and on a tick carry out one effect through the scenario manager or the
 * world before calling Complete. Init must run before Tick or PostTick, because it creates the
 * trigger list they loop over.
 */
using Geom2d;
using Ionic.Zip;
using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using Shared.Battle.LogicMessages;
using log4net;
using Shared.Battle.Blueprints;
using UnityEngine = UnityEngine;

namespace Shared.Battle
{
	/// <summary>
	/// Представляет абстрактную сущность - сервер.
	/// </summary>
	public partial class Trusted : Common
	{
        protected partial class StaticDataFactory
        {
            /// <summary>
            /// Picks the concrete static-data class from id.TypeId and the stream number passed
            /// first to GetDataStream, with id.DataId selecting the record inside that stream.
            /// Several type ids share one class and stream, so the TypeId alone does not tell the
            /// caller which class comes back. The caller chooses TSData, and the result is only
            /// non-null when the built object really is of that type.
            /// </summary>
            private TSData BuildInternal<TSData>(Common.AlgorithmID id) where TSData : Common.StaticData
			{ {
				// Stays null when no case matches, and that null is what the method returns for an
				// unknown TypeId.
				Common.StaticData staticData = null;	switch (id.TypeId)
				{
					// For example, TypeId 1 and TypeId 2 both produce BasicRangeAbilitySData from
					// stream 10 with the same DataId, so they differ only in what the caller does
					// with them.
					case 1:
						 staticData = new Common.BasicRangeAbilitySData( mDataConstructor.GetDataStream(10, id.DataId ) );
						break;
					case 2:
						 staticData = new Common.BasicRangeAbilitySData( mDataConstructor.GetDataStream(10, id.DataId ) );
						break;
					case 3:
						 staticData = new Common.SkillShotAbilitySData( mDataConstructor.GetDataStream(11, id.DataId ) );
						break;
					case 4:
						 staticData = new Common.ActionSetsSData.AbilityMacroactionSData( mDataConstructor.GetDataStream(13, id.DataId ) );
						break;
					case 5:
						 staticData = new Common.ActionSetsSData.FDispatchMacroactionSData( mDataConstructor.GetDataStream(14, id.DataId ) );
						break;
					case 6:
						 // TypeId 6 and TypeId 10 both read ActionSetSData from stream 18.
						 staticData = new Common.ActionSetSData( mDataConstructor.GetDataStream(18, id.DataId ) );
						break;
					case 7:
						 staticData = new Common.ActionSetsSData.SlotActionSetSData( mDataConstructor.GetDataStream(15, id.DataId ) );
						break;
					case 8:
						 staticData = new Common.ActionSetsSData.TDispatchMacroactionSData( mDataConstructor.GetDataStream(16, id.DataId ) );
						break;
					case 9:
						 staticData = new Common.ActionSetsSData.TDispatchTickMacroactionSData( mDataConstructor.GetDataStream(17, id.DataId ) );
						break;
					case 10:
						 staticData = new Common.ActionSetSData( mDataConstructor.GetDataStream(18, id.DataId ) );
						break;
					case 11:
						 staticData = new Common.CancelFatAlgorithmSData( mDataConstructor.GetDataStream(19, id.DataId ) );
						break;
					// TypeIds 12 through 15 all map to CreateFatAlgorithmSData on stream 21.
					case 12:
						 staticData = new Common.ActionsSData.CreateFatAlgorithmSData( mDataConstructor.GetDataStream(21, id.DataId ) );
						break;
					case 13:
						 staticData = new Common.ActionsSData.CreateFatAlgorithmSData( mDataConstructor.GetDataStream(21, id.DataId ) );
						break;
					case 14:
						 staticData = new Common.ActionsSData.CreateFatAlgorithmSData( mDataConstructor.GetDataStream(21, id.DataId ) );
						break;
					case 15:
						 staticData = new Common.ActionsSData.CreateFatAlgorithmSData( mDataConstructor.GetDataStream(21, id.DataId ) );
						break;
					case 16:
						 staticData = new Common.ActionsSData.LogMessageSData( mDataConstructor.GetDataStream(22, id.DataId ) );
						break;
					case 17:
						 staticData = new Common.VariableModifierActionSData( mDataConstructor.GetDataStream(23, id.DataId ) );
						break;
					// Case order in a switch has no effect, so 123 and 122 placed before 18 behave
					// the same as if sorted; all three read BaseConstantSData from stream 26.
					case 123:
						 staticData = new Common.BaseConstantSData( mDataConstructor.GetDataStream(26, id.DataId ) );
						break;
					case 122:
						 staticData = new Common.BaseConstantSData( mDataConstructor.GetDataStream(26, id.DataId ) );
						break;
					case 18:
						 staticData = new Common.BaseConstantSData( mDataConstructor.GetDataStream(26, id.DataId ) );
						break;
					case 19:
						 staticData = new Common.FDispatchSData( mDataConstructor.GetDataStream(40, id.DataId ) );
						break;
					case 20:
						 staticData = new Common.MoveToTargetTrajectoryDDataSourceSData( mDataConstructor.GetDataStream(27, id.DataId ) );
						break;
					case 21:
						 staticData = new Common.PointTrajectoryDDataSourceSData( mDataConstructor.GetDataStream(28, id.DataId ) );
						break;
					case 22:
						 staticData = new Common.TrajectoryNormalDDataSourceSData( mDataConstructor.GetDataStream(30, id.DataId ) );
						break;
					case 23:
						 staticData = new Common.TranslatedTrajectoryDDataSourceSData( mDataConstructor.GetDataStream(31, id.DataId ) );
						break;
					case 24:
						 staticData = new Common.TwoPointsTrajectoryDDataSourceSData( mDataConstructor.GetDataStream(32, id.DataId ) );
						break;
					case 25:
						 staticData = new Common.UniversalTargetConstructorDDataSourceSData( mDataConstructor.GetDataStream(34, id.DataId ) );
						break;
					case 26:
						 staticData = new Common.DDataCopySData( mDataConstructor.GetDataStream(35, id.DataId ) );
						break;
					case 27:
						 // TypeId 27 builds the base StaticData class itself rather than a
						 // subclass, so a caller asking for any derived TSData gets null for it.
						 staticData = new Common.StaticData( mDataConstructor.GetDataStream(90, id.DataId ) );
						break;
					case 28:
						 staticData = new Common.HPChangeByConstantsDDataSourceSData( mDataConstructor.GetDataStream(25, id.DataId ) );
						break;
					// No case 29 exists, so TypeId 29 goes to the default branch like any unknown
					// value.
					case 30:
						 staticData = new Common.HPChangeByValueDDataSourceSData( mDataConstructor.GetDataStream(36, id.DataId ) );
						break;
					case 31:
						 staticData = new Common.SpawnOwnerDDataSourceSData( mDataConstructor.GetDataStream(37, id.DataId ) );
						break;
					case 32:
						 staticData = new Common.TimeDDataSourceSData( mDataConstructor.GetDataStream(38, id.DataId ) );
						break;
					case 33:
						 staticData = new Common.UniversalTargetDDataSourceSData( mDataConstructor.GetDataStream(108, id.DataId ) );
						break;
					case 34:
						 staticData = new Common.FatAlgorithmContextSData( mDataConstructor.GetDataStream(41, id.DataId ) );
						break;
					case 35:
						 staticData = new Common.ControllerSlaveStrategySData( mDataConstructor.GetDataStream(46, id.DataId ) );
						break;
					case 36:
						 staticData = new Common.ControllerSlaveStrategySData( mDataConstructor.GetDataStream(46, id.DataId ) );
						break;
					case 37:
						 staticData = new Common.PanicStrategySData( mDataConstructor.GetDataStream(47, id.DataId ) );
						break;
					case 38:
						 staticData = new Common.ControllerSlaveStrategySData( mDataConstructor.GetDataStream(46, id.DataId ) );
						break;
					// Many TypeIds here (39, 40, 46, 48 to 50, 53, 57, 58, 60 to 64, 70) share
					// ImpactSData on stream 62.
					case 39:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 40:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 41:
						 staticData = new Common.DamageModifySData( mDataConstructor.GetDataStream(48, id.DataId ) );
						break;
					case 42:
						 staticData = new Common.DamageModifySData( mDataConstructor.GetDataStream(48, id.DataId ) );
						break;
					case 43:
						 staticData = new Common.PositionForceFieldSData( mDataConstructor.GetDataStream(50, id.DataId ) );
						break;
					case 44:
						 staticData = new Common.DirectionForceFieldSData( mDataConstructor.GetDataStream(49, id.DataId ) );
						break;
					case 45:
						 staticData = new Common.HealModifySData( mDataConstructor.GetDataStream(51, id.DataId ) );
						break;
					case 46:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 47:
						 staticData = new Common.ImmunitySData( mDataConstructor.GetDataStream(52, id.DataId ) );
						break;
					case 48:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 49:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 50:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 51:
						 staticData = new Common.PlayAnimationSData( mDataConstructor.GetDataStream(53, id.DataId ) );
						break;
					case 52:
						 staticData = new Common.PolymorphSData( mDataConstructor.GetDataStream(54, id.DataId ) );
						break;
					case 53:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 54:
						 staticData = new Common.RotateSData( mDataConstructor.GetDataStream(55, id.DataId ) );
						break;
					case 55:
						 staticData = new Common.RpgParameterModifierSData( mDataConstructor.GetDataStream(56, id.DataId ) );
						break;
					case 56:
						 staticData = new Common.ShieldSData( mDataConstructor.GetDataStream(57, id.DataId ) );
						break;
					case 57:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 58:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 59:
						 staticData = new Common.StatusImmunitySData( mDataConstructor.GetDataStream(58, id.DataId ) );
						break;
					case 60:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 61:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 62:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 63:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 64:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 65:
						 staticData = new Common.AbilityCooldownModifierSData( mDataConstructor.GetDataStream(63, id.DataId ) );
						break;
					case 66:
						 staticData = new Common.AbilitySignalAndCompleteSData( mDataConstructor.GetDataStream(64, id.DataId ) );
						break;
					case 67:
						 staticData = new Common.AbilitySlotReplaceSData( mDataConstructor.GetDataStream(65, id.DataId ) );
						break;
					case 68:
						 staticData = new Common.ChangeHPSData( mDataConstructor.GetDataStream(66, id.DataId ) );
						break;
					case 69:
						 staticData = new Common.DispellSData( mDataConstructor.GetDataStream(67, id.DataId ) );
						break;
					case 70:
						 staticData = new Common.ImpactSData( mDataConstructor.GetDataStream(62, id.DataId ) );
						break;
					case 71:
						 staticData = new Common.ResetAbilityToCooldownSData( mDataConstructor.GetDataStream(68, id.DataId ) );
						break;
					case 72:
						 staticData = new Common.ResetAbilityToGlobalCooldownSData( mDataConstructor.GetDataStream(69, id.DataId ) );
						break;
					case 73:
						 staticData = new Common.SummonSData( mDataConstructor.GetDataStream(70, id.DataId ) );
						break;
					case 74:
						 staticData = new Common.TerminateSData( mDataConstructor.GetDataStream(71, id.DataId ) );
						break;
					case 75:
						 staticData = new Common.VariableModifierImpactSData( mDataConstructor.GetDataStream(72, id.DataId ) );
						break;
					case 76:
						 staticData = new Common.ContinuousImplactHolderSData( mDataConstructor.GetDataStream(59, id.DataId ) );
						break;
					case 77:
						 staticData = new Common.InstantaneousImpactHolderSData( mDataConstructor.GetDataStream(61, id.DataId ) );
						break;
					case 78:
						 staticData = new Common.DoublePredicateSData( mDataConstructor.GetDataStream(74, id.DataId ) );
						break;
					case 79:
						 staticData = new Common.DistanceSData( mDataConstructor.GetDataStream(73, id.DataId ) );
						break;
					case 80:
						 staticData = new Common.RuneIsEnabledSData( mDataConstructor.GetDataStream(86, id.DataId ) );
						break;
					case 81:
						 staticData = new Common.VariableIsSData( mDataConstructor.GetDataStream(89, id.DataId ) );
						break;
					case 82:
						 staticData = new Common.FormulaPredicateSData( mDataConstructor.GetDataStream(75, id.DataId ) );
						break;
					case 83:
						 staticData = new Common.CircleGeomPredicateSData( mDataConstructor.GetDataStream(77, id.DataId ) );
						break;
					case 84:
						 staticData = new Common.CircleSectorGeomPredicateSData( mDataConstructor.GetDataStream(78, id.DataId ) );
						break;
					case 85:
						 staticData = new Common.RectGeomPredicateSData( mDataConstructor.GetDataStream(79, id.DataId ) );
						break;
					case 86:
						 staticData = new Common.TrueGeomPredicateSData( mDataConstructor.GetDataStream(81, id.DataId ) );
						break;
					case 87:
						 staticData = new Common.SinglePredicateSData( mDataConstructor.GetDataStream(87, id.DataId ) );
						break;
					case 88:
						 staticData = new Common.DoublePredicateSData( mDataConstructor.GetDataStream(74, id.DataId ) );
						break;
					case 89:
						 staticData = new Common.PredicateSData( mDataConstructor.GetDataStream(85, id.DataId ) );
						break;
					// TypeIds 90 to 95 all map to Predicate1SData on stream 83, and 97 to 100 to
					// Predicate2SData on stream 84.
					case 90:
						 staticData = new Common.Predicate1SData( mDataConstructor.GetDataStream(83, id.DataId ) );
						break;
					case 91:
						 staticData = new Common.Predicate1SData( mDataConstructor.GetDataStream(83, id.DataId ) );
						break;
					case 92:
						 staticData = new Common.Predicate1SData( mDataConstructor.GetDataStream(83, id.DataId ) );
						break;
					case 93:
						 staticData = new Common.Predicate1SData( mDataConstructor.GetDataStream(83, id.DataId ) );
						break;
					case 94:
						 staticData = new Common.Predicate1SData( mDataConstructor.GetDataStream(83, id.DataId ) );
						break;
					case 95:
						 staticData = new Common.Predicate1SData( mDataConstructor.GetDataStream(83, id.DataId ) );
						break;
					case 96:
						 staticData = new Common.HasStatusSData( mDataConstructor.GetDataStream(82, id.DataId ) );
						break;
					case 97:
						 staticData = new Common.Predicate2SData( mDataConstructor.GetDataStream(84, id.DataId ) );
						break;
					case 98:
						 staticData = new Common.Predicate2SData( mDataConstructor.GetDataStream(84, id.DataId ) );
						break;
					case 99:
						 staticData = new Common.Predicate2SData( mDataConstructor.GetDataStream(84, id.DataId ) );
						break;
					case 100:
						 staticData = new Common.Predicate2SData( mDataConstructor.GetDataStream(84, id.DataId ) );
						break;
					case 101:
						 staticData = new Common.BoolRuneStaticData( mDataConstructor.GetDataStream(5, id.DataId ) );
						break;
					case 102:
						 staticData = new Common.ByteRuneStaticData( mDataConstructor.GetDataStream(3, id.DataId ) );
						break;
					case 103:
						 staticData = new Common.DeltaTimeRuneStaticData( mDataConstructor.GetDataStream(2, id.DataId ) );
						break;
					case 104:
						 staticData = new Common.FloatRuneStaticData( mDataConstructor.GetDataStream(1, id.DataId ) );
						break;
					case 105:
						 staticData = new Common.IntRuneStaticData( mDataConstructor.GetDataStream(4, id.DataId ) );
						break;
					case 106:
						 staticData = new Common.StringRuneStaticData( mDataConstructor.GetDataStream(6, id.DataId ) );
						break;
					case 107:
						 staticData = new Common.Vector3RuneStaticData( mDataConstructor.GetDataStream(7, id.DataId ) );
						break;
					case 108:
						 staticData = new Common.BaseStatusSData( mDataConstructor.GetDataStream(92, id.DataId ) );
						break;
					case 109:
						 staticData = new Common.MoveStatusSData( mDataConstructor.GetDataStream(93, id.DataId ) );
						break;
					case 110:
						 staticData = new Common.ContiniousFixedTargetTDispatchSData( mDataConstructor.GetDataStream(94, id.DataId ) );
						break;
					case 111:
						 staticData = new Common.ContiniousMultiTargetTDispatchSData( mDataConstructor.GetDataStream(95, id.DataId ) );
						break;
					case 112:
						 staticData = new Common.InstantaneousFixedTargetTDispatchSData( mDataConstructor.GetDataStream(98, id.DataId ) );
						break;
					case 113:
						 staticData = new Common.InstantaneousMultiTargetTDispatchSData( mDataConstructor.GetDataStream(97, id.DataId ) );
						break;
					case 114:
						 staticData = new Common.SkillShotTDispatchSData( mDataConstructor.GetDataStream(101, id.DataId ) );
						break;
					case 115:
						 staticData = new Common.TargetChaseTDispatchSData( mDataConstructor.GetDataStream(103, id.DataId ) );
						break;
					case 116:
						 staticData = new Common.TDispatchSData( mDataConstructor.GetDataStream(102, id.DataId ) );
						break;
					case 117:
						 staticData = new Common.LogicEventTriggerSData( mDataConstructor.GetDataStream(106, id.DataId ) );
						break;
					case 118:
						 staticData = new Common.ChangeHPTriggerSData( mDataConstructor.GetDataStream(105, id.DataId ) );
						break;
					case 119:
						 staticData = new Common.LogicEventTriggerSData( mDataConstructor.GetDataStream(106, id.DataId ) );
						break;
					case 120:
						 staticData = new Common.LogicEventTriggerSData( mDataConstructor.GetDataStream(106, id.DataId ) );
						break;
					case 121:
						 staticData = new Common.BaseEventTriggerSData( mDataConstructor.GetDataStream(104, id.DataId ) );
						break;
					default:
						{
							// Flags an unhandled TypeId; if the assert returns, the break leaves
							// staticData null.
							DBG.Diagnostics.Assert(false);
							break;
						}
				}
				// The as conversion yields null instead of throwing on a type mismatch. For
				// example, TypeId 1 builds BasicRangeAbilitySData, so a call with TSData set to
				// SkillShotAbilitySData returns null.
				return staticData as TSData;
			}			}
        }


		/// <summary>
		/// Battle script that also serves as the scenario manager, so PVE triggers and actions can
		/// switch triggers on and off by id.
		/// </summary>
		protected class BasicBattleScript: BattleScript, IScenarioManager
		{
			/// <summary>
			/// Created in Init; before Init runs it is null, and Tick, PostTick and the trigger
			/// lookups would fail on it.
			/// </summary>
			protected List<ScenarioTrigger> _pveTriggers;
			protected List<PVEQuest> _pveQuests;
			/// <summary>
			/// Set in Init and handed to every spawner and trigger built afterwards.
			/// </summary>
			protected ITrustedWorldController _world;

			public BasicBattleScript(BattleTopology topology)
				: base(topology)
			{
			}

			/// <summary>
			/// Linear search by ID; only the first trigger with a matching id is activated, with
			/// this script passed as its manager. An id with no match does nothing.
			/// </summary>
			void IScenarioManager.ActivateTrigger(ID<ScenarioTrigger> id)
			{
				for (int i = 0; i < _pveTriggers.Count; i++)
				{
					if (_pveTriggers[i].ID.Equals(id))
					{
						_pveTriggers[i].Activate(this);
						break;
					}
				}
			}

			/// <summary>
			/// Same first-match search as ActivateTrigger; an unknown id is ignored and later
			/// duplicates are left untouched.
			/// </summary>
			void IScenarioManager.DeactivateTrigger(ID<ScenarioTrigger> id)
			{
				for (int i = 0; i < _pveTriggers.Count; i++)
				{
					if (_pveTriggers[i].ID.Equals(id))
					{
						_pveTriggers[i].Deactivate();
						break;
					}
				}
			}

			/// <summary>
			/// The order matters: _world must be set before CreateSpawnPoints, because the spawners
			/// read it, and _pveTriggers must exist before CreateTriggers adds to it.
			/// </summary>
			public override void Init(ITrustedWorldController world, MapData mapData, PlayerDataSet playersData)
			{
				_world = world;

				CreateSpawnPoints(mapData, playersData);

				// The start event carries the world's TickStart and this script's topology, before
				// any trigger is registered.
				world.StatEvents.AddEvent(new Statistics.StartBattleEvent(world.TickStart, mTopology));
				//Обработка событий статистики

				world.AddTrigger(new StatisticsApplyStatusTrigger(world));
				world.AddTrigger(new StatisticsChangeHPTrigger(world));
				world.AddTrigger(new StatisticsKillingTrigger(world));
				// These world triggers are added through AddTrigger and live on the world, apart
				// from the scenario triggers in _pveTriggers that this script ticks itself.
				world.AddTrigger(new BattleStageTrigger(world));
				world.AddTrigger(new BattleAutoFinishTrigger(world));
				world.AddTrigger(new HeroDieTrigger(world));
				world.AddTrigger(new TimedExperienceTrigger(world));
				world.AddTrigger(new TeamProgressTrigger(world));
				world.AddTrigger(new TowerPingTrigger(world));

				// Debug triggers go through a separate AddDebugTrigger call instead of AddTrigger.
				world.AddDebugTrigger(new DebugEventCreationTrigger(world));
				world.AddDebugTrigger(new DebugEventDestroyTrigger(world));
				world.AddDebugTrigger(new DebugDPSCalculationTrigger(world));
				world.AddDebugTrigger(new DebugControlledHeroDataTrigger(world));

				// A fresh list on each Init, so triggers from an earlier Init are dropped from
				// this script's ticking.
				_pveTriggers = new List<ScenarioTrigger>();
				CreateTriggers(mapData.TriggersData);
			}

			/// <summary>
			/// Ticks triggers that are InProgress or in Cooldown and skips every other state.
			/// Cooldown triggers are ticked here so they can advance out of that state.
			/// </summary>
			public override void Tick()
			{
				for (int i = 0; i < _pveTriggers.Count; i++)
				{
					if (_pveTriggers[i].CurrentState == ScenarioTrigger.State.InProgress ||
					    _pveTriggers[i].CurrentState == ScenarioTrigger.State.Cooldown)
					{
						_pveTriggers[i].Tick(_world);
					}
				}
			}

			/// <summary>
			/// Unlike Tick, only InProgress triggers get PostTick; triggers in Cooldown are skipped
			/// here.
			/// </summary>
			public override void PostTick()
			{
				for (int i = 0; i < _pveTriggers.Count; i++)
				{
					if (_pveTriggers[i].CurrentState == ScenarioTrigger.State.InProgress)
					{
							_pveTriggers[i].PostTick(_world);
					}
				}
			}

			/// <summary>
			/// Handler attached in CreateTriggers. It deactivates the finished trigger and detaches
			/// itself, so the trigger stays in _pveTriggers and can be activated again by id, but a
			/// later completion no longer reaches this handler.
			/// </summary>
			protected void OnTriggerComplete(ScenarioTrigger trigger)
			{
				trigger.Deactivate();
				trigger.OnComplete -= OnTriggerComplete;
			}

			/// <summary>
			/// A null folder means the map has no triggers. Each child folder becomes a trigger
			/// that is subscribed and activated right away, then added to the list that Tick and
			/// PostTick walk.
			/// </summary>
			protected virtual void CreateTriggers(StorageFolder from)
			{
				if (from == null)
				{
					return;
				}

				foreach (StorageFolder item in from.Items)
				{
					ScenarioTrigger trigger = PVEObjectFactory.CreateTrigger(item, _world);

					// Subscribing before Activate means a trigger that completes during its own
					// activation is still seen by OnTriggerComplete.
					trigger.OnComplete += OnTriggerComplete;
					trigger.Activate(this);

					_pveTriggers.Add(trigger);
				}
			}

			/// <summary>
			/// Builds one quest per child folder. Each quest receives the current trigger list, so
			/// this must run after CreateTriggers to see the map's triggers. StartInit runs on each
			/// quest before it is stored.
			/// </summary>
			protected void CreateQuests(StorageFolder from, IPVEScenarioManager manager)
			{
				if (from == null)
				{
					return;
				}

				foreach (StorageFolder item in from.Items)
				{
					PVEQuest quest = PVEObjectFactory.CreateQuest(item, _pveTriggers, _world, manager);
					quest.StartInit();
					_pveQuests.Add(quest);
				}
			}

			/// <summary>
			/// Creates one spawner per spawn point whose type is handled. Hero spawn points are
			/// matched to team roles in the order they appear in mapData.SpawnPoints.
			/// </summary>
			protected virtual void CreateSpawnPoints(MapData mapData, PlayerDataSet selectedHeroes)
			{
				// One counter per team index, counting the hero spawn points already given a role
				// for that team.
				var teamCounts = new int[Topology.TeamsCount];

				foreach (SpawnPointData data in mapData.SpawnPoints)
				{
					IUnitSpawner spawner = null;

					switch (data.SpawnPointType)
					{
						case SpawnPointType.Regular:
							spawner = new RegularSpawner(data, _world, true);
							break;
						case SpawnPointType.Hero:

							// For example, if team 0 enumerates roles A and B, the first hero
							// spawn point of team 0 takes A, the second takes B, and a third gets
							// no spawner because teamCount 2 is not below roles.Length 2.
							BattleTopology.PlayerRole[] roles = Topology.EnumerateTeam(data.Team).ToArray();

							int teamCount = teamCounts[data.Team];
							if (teamCount < roles.Length)
							{
								// A role with no selected heroes gets no spawner but still
								// advances teamCounts, so the team's next hero spawn point takes
								// the next role.
								var pair = selectedHeroes.GetPlayerRoleHeroes(roles[teamCount]);
								if (pair != null)
								{
									spawner = new HeroSpawner(data, mapData.RespawnCoefficients, _world,
										roles[teamCount], pair);
								}
								teamCounts[data.Team]++;
							}
							break;
						case SpawnPointType.Temp:
							spawner = new TmpSpawner(data, _world);
							break;
						case SpawnPointType.Glyph:
							spawner = new GlyphSpawner(data, _world);
							break;
						case SpawnPointType.SingleUnit:
							spawner = new SingleUnitSpawner(data, _world, mapData.SpawnPointGraph);
							break;
						case SpawnPointType.MonstersSpawner:
							spawner = new MonstersSpawner(data, _world);
							break;
						// Any other spawn point type leaves spawner null and is skipped.
						default:
							break;
					}

					// A null spawner comes from an unhandled type, a hero point past the team's
					// roles, or a role with no selected heroes, and nothing is added for it.
					if (spawner != null)
					{
						_world.AddSpawner(spawner);
					}
				}
			}
		}
        #region PVEActions

		/// <summary>
		/// Switches a scenario trigger on or off by id through PVEMissionManager on its first tick,
		/// then completes.
		/// </summary>
		private class PVEActionActivateTrigger : ScenarioAction
		{
			private ID<ScenarioTrigger> triggerID;
			private bool value;

			public PVEActionActivateTrigger()
			{
				Type = PVEActionType.ActivateTrigger;
			}

			public override void Activate(ITrustedWorldController world)
			{
				base.Activate(world);
				CurrentState = State.InProgress;
			}

			protected override void OnTick(IServerWorld world)
			{
				// Once complete, further ticks do nothing, so the trigger is switched only once
				// per activation.
				if (CurrentState == State.Complete)
				{
					return;
				}

				// Value true activates the trigger and false deactivates it. Both go through the
				// first-match id lookup.
				if (value)
				{
					PVEMissionManager.ActivateTrigger(triggerID);
				}
				else
				{
					PVEMissionManager.DeactivateTrigger(triggerID);
				}

				Complete();
			}

			protected override void OnDeserialize(StorageFolder from)
			{
				// The id is stored as an int under TriggerID and turned back into a typed ID here.
				triggerID = ID<ScenarioTrigger>.DeserializeFrom(from.GetItemAsInt("TriggerID"));
				value = from.GetItemAsBool("Value");
			}
		}

		/// <summary>
		/// Casts an ability from AbilitySlotId through the PVE scenario manager at a position, at a
		/// position with a facing, or at every unit whose Tag matches TargetTag. A missing manager
		/// or a failed cast returns without Complete, so the action stays InProgress.
		/// </summary>
		protected class PVEActionCastAbility : ScenarioAction
		{
			public int AbilitySlotId;
			public PVEActionCastAbilityConstants.TargetType TargetType;
			public Geom2d.Vector TargetPosition;
			public float TargetRotation;
			public string TargetTag;

			public PVEActionCastAbility()
			{
				Type = PVEActionType.CastAbility;
			}

			public override void Activate(ITrustedWorldController world)
			{
				base.Activate(world);
				CurrentState = State.InProgress;
			}

			protected override void OnTick(IServerWorld world)
			{
				base.OnTick(world);

				// PVEMissionManager is only usable here if it also implements IPVEScenarioManager;
				// otherwise the error is logged and the action does not complete.
				IPVEScenarioManager manager = PVEMissionManager as IPVEScenarioManager;
				if (manager == null)
				{
					Log.e("Can't find PVE manager, trigger regected");
					return;
				}

				if (TargetType == PVEActionCastAbilityConstants.TargetType.Position)
				{
					if (!manager.CastAbility(AbilitySlotId, UniversalTarget.CreatePosition(TargetPosition)))
					{
						return;
					}
				}
				else if (TargetType == PVEActionCastAbilityConstants.TargetType.PositionDirection)
				{
					// TargetRotation is turned into a direction vector with Vector.FromAngle at
					// cast time.
					if (!manager.CastAbility(AbilitySlotId, UniversalTarget.CreatePositionDirection(TargetPosition, Geom2d.Vector.FromAngle(TargetRotation))))
					{
						return;
					}
				}
				else if (TargetType == PVEActionCastAbilityConstants.TargetType.Tag)
				{
					// Every unit with a matching tag is cast at, not just the first. The first
					// failed cast returns at once, after earlier matching units in the list were
					// already cast at on this tick. When no unit matches, the action completes
					// without casting.
					int unitCount = world.UnitRepository.All.Count;
					for (int i = 0; i < unitCount; i++)
					{
						IUnitImpl unit = world.UnitRepository.All[i];
						if (unit.Tag == TargetTag)
						{
							if (!manager.CastAbility(AbilitySlotId, UniversalTarget.CreateEntity(unit.Id)))
							{
								return;
							}
						}	
					}
				}

				Complete();
			}

			protected override void OnDeserialize(StorageFolder from)
			{
				base.OnDeserialize(from);

				AbilitySlotId = from.GetItemAsInt("AbilitySlotId");
				// The stored int is cast straight to the enum, and any value other than Tag,
				// Position or PositionDirection throws below.
				TargetType = (PVEActionCastAbilityConstants.TargetType) from.GetItemAsInt("TargetType");
				switch (TargetType)
				{
					case PVEActionCastAbilityConstants.TargetType.Tag:
						TargetTag = from.GetItemAsString("TargetTag");
						break;
					case PVEActionCastAbilityConstants.TargetType.Position:
					case PVEActionCastAbilityConstants.TargetType.PositionDirection:
						// If the TargetPosition folder is missing, TargetPosition keeps whatever
						// value it already had.
						StorageFolder positionFolder = from.GetItem("TargetPosition") as StorageFolder;
						if (positionFolder != null)
						{
							TargetPosition.x = positionFolder.GetItemAsFloat("X");
							TargetPosition.y = positionFolder.GetItemAsFloat("Y");
						}

						if (TargetType == PVEActionCastAbilityConstants.TargetType.PositionDirection)
						{
							// The rotation is read from the action's own folder under R, not from
							// the position folder, and only for PositionDirection.
							TargetRotation = from.GetItemAsFloat("R");
						}
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		/// <summary>
		/// Describes an effect to show (id, prefab path, position, rotation, scale) and, on its
		/// tick, sends it as an AddPVEFX event through the scenario manager, then completes.
		/// </summary>
		protected class PVEActionCreateFX : ScenarioAction
		{
			private PVEFX fx;
			private Time activeTillTime;
			private Time cooldownTillTime;

			public PVEActionCreateFX()
			{
				Type = PVEActionType.CreateFX;
			}

			protected override void OnDeserialize(StorageFolder from)
			{
				fx = new PVEFX();
				// This ID is the value PVEActionDestroyFX must carry to remove the same effect.
				fx.ID = from.GetItemAsInt("ID");
				fx.PathToPrefab = from.GetItemAsString("Path");
				fx.Position = SerializationUtils.DeserializeVector3(from.GetFolder("FXPosition"));
				fx.Rotation = SerializationUtils.DeserializeVector3(from.GetFolder("FXRotation"));
				// Scale passes Geom3d.Vector3.one as a second argument, unlike position and
				// rotation.
				fx.Scale = SerializationUtils.DeserializeVector3(from.GetFolder("FXScale"), Geom3d.Vector3.one);
			}

			public override void Activate(ITrustedWorldController world)
			{
				base.Activate(world);
				CurrentState = State.InProgress;
			}

			protected override void OnTick(IServerWorld world)
			{
				IPVEScenarioManager manager = PVEMissionManager as IPVEScenarioManager;
				if (manager == null)
				{
					Log.e("Can't find PVE manager, trigger regected");
					return;
				}

				// The same fx object built in OnDeserialize goes out in the event each time this
				// action runs.
				manager.SendPVEEvent(new PVEBattleScriptEvents.AddPVEFX() { FX = fx });

				Complete();
			}
		}

		/// <summary>
		/// Sends a RemovePVEFX event for the effect whose ID matches one given to
		/// PVEActionCreateFX, then completes.
		/// </summary>
		protected class PVEActionDestroyFX : ScenarioAction
		{
			private int fxID;

			public PVEActionDestroyFX()
			{
				Type = PVEActionType.DestroyFX;
			}

			protected override void OnDeserialize(StorageFolder from)
			{
				fxID = from.GetItemAsInt("ID");
			}

			public override void Activate(ITrustedWorldController world)
			{
				base.Activate(world);
				CurrentState = State.InProgress;
			}

			protected override void OnTick(IServerWorld world)
			{
				base.OnTick(world);

				IPVEScenarioManager manager = PVEMissionManager as IPVEScenarioManager;
				if (manager == null)
				{
					// With no scenario manager the error is logged and the action stays InProgress
					// without sending anything.
					Log.e("Can't find PVE manager, trigger regected");
					return;
				}

				manager.SendPVEEvent(new PVEBattleScriptEvents.RemovePVEFX() {FXID = fxID});

				Complete();
			}
		}

		/// <summary>
		/// Sends a one-time camera move to the clients and, if HoldWorld is set, freezes the world
		/// through the scenario manager until the whole move, stay and return time has passed.
		/// </summary>
		protected class ScenarioMoveCameraToPoint : ScenarioAction
		{
			/// <summary>
			/// Camera settings read in OnDeserialize; mTillTime and mIsMoveStarted hold the state
			/// of one run between ticks.
			/// </summary>
			private Geom2d.Vector mPosition;
			private float mDistance;
			private float mMoveToTargetTime;
			private bool mHoldWorld;
			private bool mIsReturnToPlayer;
			private float mStayAtTargetTime;
			private float mReturnTime;
			private float mTillTime;
			private bool mIsMoveStarted;

			public ScenarioMoveCameraToPoint()
			{
				Type = PVEActionType.MoveCameraToPoint;
			}

			public override void Activate(ITrustedWorldController world)
			{
				CurrentState = State.InProgress;
				// This is the absolute time at which the camera sequence ends; the first tick
				// counts it again from its own start, after any TimeOffset. For example, a
				// TickStart of 100 s with move 2, stay 3 and return 1.5 gives 106.5. When
				// ReturnToPlayer is false the stay and return times are never read, so they keep
				// their previous values.
				mTillTime = (float)world.TickStart.Seconds + mMoveToTargetTime + mStayAtTargetTime + mReturnTime;
				// Reset on every activation so a reactivated action sends the camera move again.
				mIsMoveStarted = false;
				base.Activate(world);
			}

			protected override void OnTick(IServerWorld world)
			{
				base.OnTick(world);

				// Only the first tick after activation sends the blueprint and freezes the world.
				if (!mIsMoveStarted)
				{
					mIsMoveStarted = true;
					mTillTime = (float)world.TickStart.Seconds + mMoveToTargetTime + mStayAtTargetTime + mReturnTime;
					world.SendBluePrint(MoveCameraToPoint.Construct(mPosition, mDistance, mMoveToTargetTime, mIsReturnToPlayer, mStayAtTargetTime, mReturnTime));
					if (mHoldWorld)
					{
						// If the manager is not an IPVEScenarioManager, no freeze happens, but the
						// action still waits for mTillTime because mHoldWorld is true.
						IPVEScenarioManager manager = PVEMissionManager as IPVEScenarioManager;
						if (manager != null)
						{
							manager.FreezeWorld(this);
						}
					}
				}

				// Without a return to the player and without a held world there is nothing to
				// wait for, so the action completes on the same tick that starts the move.
				if (!mIsReturnToPlayer && !mHoldWorld)
				{
					Complete();
					return;
				}

				// Completes once the tick start reaches mTillTime. The world is resumed through
				// the same manager that froze it, so freeze and resume stay paired.
				if (world.TickStart.Seconds >= mTillTime)
				{
					Complete();
					if (mHoldWorld)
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
				// StayAtTargetTime and ReturnTime exist only when ReturnToPlayer is set.
				if (mIsReturnToPlayer)
				{
					mStayAtTargetTime = from.GetItemAsFloat("StayAtTargetTime");
					mReturnTime = from.GetItemAsFloat("ReturnTime");
				}
			}
		}

		private partial class PVEActionShowDialog : ScenarioAction
		{
			/// <summary>
			/// Sets only the action Type for the dialog action.
			/// </summary>
			public PVEActionShowDialog()
			{
				Type = PVEActionType.ShowDialog;
			}

		}
		#endregion

	}
}
