/*
 * Runs one client battle session as a finite state machine. Connect or LoadBattleAsync starts from
 * Init and creates and connects a battle nest. The nest's prepare callback stores the topology,
 * map and descriptions. The load state then loads the battle and UI scenes, builds the viewer,
 * preloads pooled assets and tells the nest it is ready; when the nest raises BattleStarted the
 * Battle state runs, with FixedUpdate driving the simulation tick and Update the visual tick.
 * Battle end, network closes and manual requests all go through Disconnect, which tears the
 * session down and then either retries within a ten-second window or exits and raises OnExit.
 * Battle events are forwarded to the viewer, and exceptions from most forwards are logged rather
 * than rethrown.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using Shared.Battle.Components;
using Client.Utils;
using UISystem;
using Network.Core;
using Network.Client;
using Client.Visual;
using static Client.Battle.Untrusted;
using Time = UnityEngine.Time;

namespace Client.Battle
{
	/// <summary>
	/// The machine is also the event sink handed to the battle nest. Its fields are shared state
	/// that the nested state classes read and write through _context, so the order in which states
	/// run decides which fields are already filled.
	/// </summary>
	public class BattleStateMachine : FiniteStateMachine<BattleStateType>, IPVEBattleEventListener, IBattleEventListener, ILogicInfoPresenterProxy
	{
		/// <summary>
		/// The stored reason is passed to OnExit. ApplicationQuit also makes the disconnect and
		/// exit states skip every viewer call. ConnectTimeout is set only by the disconnect state,
		/// when the reconnect window has run out.
		/// </summary>
		public enum ExitReason
		{
			Manual,
			BattleFinished,
			ServerFatalError,
			ConnectTimeout,
			ApplicationQuit,
			Unknown
		}

		public delegate void OnReadyToLoadBattleEvent();

		public delegate void OnStartBattleEvent();

		public delegate void OnDisconnectEvent(string error, CloseReason reason);

		public delegate void OnExitEvent(ExitReason reason);

		/// <summary>
		/// Measured in seconds against Time.time, counting from disconnectTime. An attempt starting
		/// at or after this age ends the session instead of retrying.
		/// </summary>
		private const float MAX_RECONNECT_TIMEOUT = 10f;

		private Shared.MissionsData missionsData;

		private ServerInfo serverInfo;

		private IDLong<IClient> playerID;

		public OnReadyToLoadBattleEvent OnReadyToLoadBattle;

		private Shared.Meta.BattleType battleType;

		private MissionInfo missionInfo;

		private BattleTopology topology;

		private BattleTopology.PlayerRole clientRole;

		private int arenaId;

		/// <summary>
		/// -1 means no reconnect timer is running. The first reconnecting disconnect sets it, and
		/// reaching ReadyToLoadBattle resets it, so the window spans repeated failed attempts.
		/// </summary>
		private float disconnectTime = -1f;

		/// <summary>
		/// Set when the disconnect state retries. ReadyToLoadBattle then loads at once without
		/// raising OnReadyToLoadBattle, and the viewer is told it is re-entering a battle.
		/// </summary>
		private bool reconnect;

		/// <summary>
		/// Becomes true in readyToStart after the first full load. Later load states then skip
		/// scene loading and preloading and go straight to waiting for the start.
		/// </summary>
		private bool canReconnect;

		private IBattle battle;

		private PlayerData playerHeroes;

		private Shared.Protocol.BattleDescription mBattleDescription;

		public OnStartBattleEvent OnStartBattle;

		/// <summary>
		/// Chosen by each Disconnect call. It decides whether the disconnect state retries or goes
		/// to Exit.
		/// </summary>
		private bool shouldTryToReconnect;

		public OnDisconnectEvent OnDisconnect;

		private Shared.Meta.BattleResult battleResult;

		private long mPveBattleId;

		private ExitReason exitReason;

		public OnExitEvent OnExit;

		private BattleNest battleNest;

		private NetworkQualitySimulationManager networkQualitySimulation;

		private TimeManager timeManager = new TimeManager();

		private MapData mapData;

		private Shared.Battle.PlayerDataSet playerHeroSet;

		private IEnumerable<AiTemplateDescData> templateDescriptions;

		private UnityEngine.SceneManagement.Scene battleScene;

		private UnityEngine.SceneManagement.Scene uiScene;

		private Client.Visual.Viewer viewer;

		/// <summary>
		/// Filled by createViewer with the same viewer object, so it is null until the first full
		/// load has reached scene activation.
		/// </summary>
		private IBattleEventListener visualEventListener;

		private readonly Services.Statistic.IBattleStatistic mStatistic;

		public Shared.Battle.Common.Descriptions AllDescriptions
		{
			get; protected set;
		}

		public Shared.Battle.Common.SummonersPowerDescriptions SummonersPower
		{
			get; protected set;
		}

		private IPVEUserInputHandler pveUserInput;


		public Shared.Meta.BattleType BattleType
		{
			get { return battleType; }
		}

		public Shared.Meta.BattleResult BattleResult
		{
			get { return battleResult; }
		}

		public Shared.Protocol.BattleDescription BattleDesc
		{
			get { return mBattleDescription; }
		}

		public long PveBattleId
		{
			get { return mPveBattleId; }
		}

		/// <summary>
		/// Registers one state object per BattleStateType. The states keep this instance as their
		/// context, so they share all of its fields.
		/// </summary>
		public BattleStateMachine(Shared.MissionsData missionsData, Services.Statistic.IBattleStatistic statistic)
		{
			LogEnabled = true;

			this.missionsData = missionsData;
			this.mStatistic = statistic;

			AddState(BattleStateType.Init, new StateInit(this));
			AddState(BattleStateType.WaitingPrepareForBattle, new StateWaitingPrepareForBattle(this));
			AddState(BattleStateType.ReadyToLoadBattle, new StateReadyToLoadBattle(this));
			AddState(BattleStateType.LoadBattle, new StateLoadBattle(this));
			AddState(BattleStateType.Battle, new StateBattle(this));
			AddState(BattleStateType.BattleFinished, new StateBattleFinished(this));
			AddState(BattleStateType.Disconnect, new StateDisconnect(this));
			AddState(BattleStateType.Exit, new StateExit(this));
		}

		// ILogicInfoPresenterProxy
		ILogicInfoPresenter ILogicInfoPresenterProxy.Presenter
		{
			// Null until createViewer runs, and set back to null when the exit state destroys the
			// viewer.
			get
			{
				return viewer;
			}
		}

		// IBattleEventListener 
		void IBattleEventListener.ConnectToBattle(IUntrustedWorldCtl world)
		{
			// Each forwarding method wraps its call and logs any exception, so a failure in the
			// visual side does not unwind into the battle code that raised the event.
			try
			{
				viewer.ConnectToBattle(world);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		/// <summary>
		/// Statistics and the battle connection go to the viewer field directly; the unit, dispatch
		/// and FX events below go through visualEventListener, which points to the same viewer.
		/// </summary>
		void IBattleEventListener.OnUpdateStatistics(StatisticsSummary statistics)
		{
			try
			{
				viewer.OnUpdateStatistics(statistics);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.AddUnit(IUnit unit)
		{
			try
			{
				// This throws while visualEventListener is still null, and the catch only logs it.
				// The event is then lost rather than queued.
				visualEventListener.AddUnit(unit);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.AddDispatch(IDispatch dispatch)
		{
			try
			{
				visualEventListener.AddDispatch(dispatch);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RemoveUnit(ID<IEntity> id)
		{
			try
			{
				visualEventListener.RemoveUnit(id);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RemoveDispatch(ID<IEntity> id)
		{
			try
			{
				visualEventListener.RemoveDispatch(id);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.ExecuteBlueprint<TBlueprint>(BlueprintMessage<TBlueprint> blueprint)
		{
			try
			{
				visualEventListener.ExecuteBlueprint(blueprint);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.UpdateControlledUnitSet(List<ID<IEntity>> unitSet)
		{
			try
			{
				Log.d("UpdateControlledUnitSet");
				visualEventListener.UpdateControlledUnitSet(unitSet);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.ChangeControlledUnit(ID<IEntity> controlledUnit)
		{
			try
			{
				// Change-of-control events can come in before the viewer exists. They are dropped
				// with a warning instead of reaching the catch.
				if (visualEventListener == null)
				{
					Log.w("TODO: fix MYM-4221");
					return;
				}
				visualEventListener.ChangeControlledUnit(controlledUnit);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.UpdateUserInputHandler(IUserInputHandler handler)
		{
			try
			{
				visualEventListener.UpdateUserInputHandler(handler);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshAbilitySet(IUnit unit, IAbilitySetComponent component)
		{
			try
			{
				visualEventListener.RefreshAbilitySet(unit, component);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshDispatchProgress(IDispatch dispatch, IDispatchProgressComponent component)
		{
			try
			{
				visualEventListener.RefreshDispatchProgress(dispatch, component);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshPosition(IEntity entity, IPositionComponent component)
		{
			try
			{
				visualEventListener.RefreshPosition(entity, component);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.AddFX(IUnit unit, IVisualObject visual)
		{
			try
			{
				visualEventListener.AddFX(unit, visual);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.UpdateFX(IUnit unit, IVisualObject visual)
		{
			try
			{
				visualEventListener.UpdateFX(unit, visual);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RemoveFX(IUnit unit, ID<IVisualObject> id)
		{
			try
			{
				visualEventListener.RemoveFX(unit, id);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshHealth(IUnit unit, IUnitHealthComponent component)
		{
			try
			{
				visualEventListener.RefreshHealth(unit, component);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshSpeed(IUnit unit, IUnitSpeedComponent component)
		{
			try
			{
				visualEventListener.RefreshSpeed(unit, component);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshModel(IUnit unit, IUnitModelComponent component)
		{
			try
			{
				visualEventListener.RefreshModel(unit, component);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshAnimationState(IUnit unit, IUnitAnimationStateComponent component)
		{
			try
			{
				visualEventListener.RefreshAnimationState(unit, component);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshParamSet(IUnit unit, IUnitParamSetComponent component)
		{
			try
			{
				visualEventListener.RefreshParamSet(unit, component);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshClassType(IUnit unit, IUnitClassTypeComponent component)
		{
			try
			{
				visualEventListener.RefreshClassType(unit, component);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshTower(IUnit unit, IAggroComponent component)
		{
			try
			{
				visualEventListener.RefreshTower(unit, component);
			}
			catch (Exception ex)
			{
				Log.wtf(ex);
			}
		}

		void IBattleEventListener.RefreshAutoAim(IUnit unit, IAutoattackAimComponent component)
		{
			if (component.AutoTarget.IsValid)
			{
			}
		}

		// IBattleEventListener end

		void IBattleEventListener.OnPreparedForBattle(Shared.Protocol.BattleDescription description)
		{
			// The description is stored even when a check below fails, so BattleDesc is filled
			// regardless. Statistics start only when the player's own heroes are found by role and
			// AllDescriptions has already been set by the prepare callback.
			this.mBattleDescription = description;

			Log.d("Starting battle. Id = {0}", description.BattleId);
			PlayerData selfData = description.PlayersData.GetPlayerRoleHeroes(description.Role);
			if (selfData == null)
			{
				Log.e("PlayerData is null");
				return;
			}
			if (AllDescriptions == null)
			{
				Log.e("AllDescriptions is null");
				return;
			}
			mStatistic.BeginBattle(selfData, this.battleType, description.BattleId, description.Role.TeamId, AllDescriptions, SummonersPower, this.battleNest.StatisticsProvider);
		}

		// IPVEBattleEventListener 
		void IPVEBattleEventListener.AddPVEFX(PVEFX fx)
		{
			// The PVE forwards have no try/catch. A null viewer or a viewer exception reaches the
			// caller.
			viewer.AddPVEFX(fx);
		}

		void IPVEBattleEventListener.RemovePVEFX(int fxID)
		{
			viewer.RemovePVEFX(fxID);
		}

		void IPVEBattleEventListener.UpdatePVEQuest(Shared.Battle.Trusted.PVEBattleScriptEvents.QuestInfo info)
		{
			viewer.UpdatePVEQuest(info);
		}

		public void Connect(IDLong<IClient> playerID, ServerInfo info)
		{
			// Accepted only from Init. It forces the synchronous PVP type, whose nest is built
			// from serverInfo. Calls in any other state are logged and ignored.
			if (CurrentStateType == BattleStateType.Init)
			{
				battleType = Shared.Meta.BattleType.SYNC_PVP;
				serverInfo = info;
				this.playerID = playerID;
				SwitchState(BattleStateType.WaitingPrepareForBattle);
			}
			else
			{
				Log.e("BattleStateMachine Connect called from wrong state {0}", CurrentStateType);
			}
		}

		public void LoadBattleAsync(IDLong<IClient> playerID, Shared.Meta.BattleType battleType, string sceneName, PlayerData playerHeroes, long battleId)
		{
			// Accepted only from Init. It is used for the nest types that need a mission and
			// heroes. The mission is looked up by scene name, and the battle id is later passed to
			// the nest and used for statistics.
			if (CurrentStateType == BattleStateType.Init)
			{
				this.playerID = playerID;
				this.battleType = battleType;
				MissionInfo info = missionsData.GetMissionInfoBySceneName(sceneName);
				missionInfo = info;
				this.playerHeroes = playerHeroes;
				this.mPveBattleId = battleId;
				SwitchState(BattleStateType.WaitingPrepareForBattle);
			}
			else
			{
				Log.e("BattleStateMachine LoadBattleAsync called from wrong state {0}", CurrentStateType);
			}
		}

		public void LoadBattle()
		{
			// The move from ReadyToLoadBattle to LoadBattle. An outside caller makes it after
			// OnReadyToLoadBattle, or ReadyToLoadBattle makes it itself when reconnecting.
			if (CurrentStateType == BattleStateType.ReadyToLoadBattle)
			{
				SwitchState(BattleStateType.LoadBattle);
			}
			else
			{
				Log.e("BattleStateMachine LoadBattle called from wrong state {0}", CurrentStateType);
			}
		}

		public void Disconnect(ExitReason reason, bool tryToReconnect)
		{
			// Once in Disconnect or Exit, further calls are ignored. The first reason and
			// reconnect choice therefore stick; the disconnect state alone can later change the
			// reason to ConnectTimeout.
			if (CurrentStateType != BattleStateType.Disconnect && CurrentStateType != BattleStateType.Exit)
			{
				exitReason = reason;
				shouldTryToReconnect = tryToReconnect;
				SwitchState(BattleStateType.Disconnect);
			}
		}

		public ILoadBattleInfo LoadBattleInfo
		{
			get
			{
				// Non-null only while the load state is current; in every other state the cast
				// yields null.
				return this.CurrentState as StateLoadBattle;
			}
		}

		void trustedTick(DeltaTime dTime)
		{
			// The fixed step in whole milliseconds must divide 100. For example, 20 ms passes (100
			// % 20 = 0) and 30 ms fails (100 % 30 = 10).
			DBG.Diagnostics.Assert(100 % dTime.MilliSeconds == 0, "Chunk 0.1 second is not multiple by tick length. Check fixedUpdate delta time");

			this.battle.Tick(dTime);
		}

		void untrustedTick(DeltaTime dTime)
		{
			this.battle.VisualTick(dTime);

			// Battle time is truncated to whole seconds for display, so 12.9 s shows as 12.
			this.viewer.SetBattleTime((int)this.battle.Time.Seconds);
		}

		public void Update(float deltaTime)
		{
			// Pressing Q asks for a manual disconnect with a reconnect attempt, in any state but
			// Disconnect or Exit.
			if (Input.GetKeyDown(KeyCode.Q))
			{
				this.Disconnect(ExitReason.Manual, true);
			}

			// The nest is serviced before the state logic each frame, so callbacks it raises here,
			// such as prepare, start or disconnect, are handled before Execute runs.
			if (this.battleNest != null)
			{
				this.battleNest.Service();
			}

			switch (CurrentStateType)
			{
				// The visual tick runs only in Battle. The time manager is stepped with Unity's
				// timeScale, so a scale of 0 pauses it.
				case BattleStateType.Battle:
					this.timeManager.Step(Time.timeScale);
					this.untrustedTick(this.timeManager.DTime);
					break;
			}

			// Runs the current state's Execute. This is what advances the load stages and the
			// reconnect decision in the disconnect state.
			Execute(deltaTime);

			if (viewer != null)
			{
				viewer.Update();
			}
		}

		public void FixedUpdate(float fixedDeltaTime)
		{
			switch (CurrentStateType)
			{
				case BattleStateType.Battle:

					// The simulation tick runs only in Battle and uses the fixed delta, unlike the
					// visual tick in Update.
					trustedTick(DeltaTime.FromSeconds(fixedDeltaTime));
					break;
			}

			DeltaTime dTime = DeltaTime.FromSeconds(fixedDeltaTime);

			// The simulation manager exists only after StateBattle.Enter creates it. When present,
			// it is stepped on every fixed update, whatever the current state.
			if (this.networkQualitySimulation != null)
			{
				this.networkQualitySimulation.Update(dTime);
			}
		}

		public void SetPVEUserInputHandler(IPVEUserInputHandler pveUserInput)
		{
			// The viewer must already exist. The handler is passed on to it first and then stored
			// on the machine.
			this.viewer.SetPVEUserInputHandler(pveUserInput);
			this.pveUserInput = pveUserInput;
		}

		public void ShowDialog(PVEDialog dialog)
		{
			viewer.ShowDialog(dialog);
		}

		// EventCallbacks
		void onBattleFinished(Shared.Meta.BattleResult result)
		{
			// A call from the wrong state is only logged and is still processed below.
			if (CurrentStateType != BattleStateType.Battle)
			{
				Log.e("BattleStateMachine onBattleFinish called from wrong state {0}", CurrentStateType);
			}
			if (result != null)
			{
				// A non-null result moves to BattleFinished. A null result ends the session as a
				// fatal server error with no reconnect.
				battleResult = result;
				SwitchState(BattleStateType.BattleFinished);
			}
			else
			{
				Log.e("Empty battle result");
				Disconnect(ExitReason.ServerFatalError, false);
			}
		}

		void onDisconnected(string message, CloseReason reason)
		{
			Log.d("onDisconnected {0} | {1}", message, reason);
			switch (CurrentStateType)
			{
				// After the battle has finished, every close is only logged. Leaving happens when
				// the viewer's continue callback calls Disconnect.
				case BattleStateType.BattleFinished:
					if (reason == CloseReason.BATTLE_FINISHED)
					{
						//Expected situation
					}
					else
					{
						// This case SHOULD handle but ClientNetwork reports UNSPECIFIED_ERROR sometimes when it shouldn't
						Log.e("Looks like bug in ClientNetwork. It reports UNSPECIFIED_ERROR when it shouldn't");
					}
					break;
				default:

					switch (reason)
					{
						// These reasons end the session without any reconnect attempt.
						case CloseReason.PROTOCOLS_MISMATCH:
						case CloseReason.TCP_EXCEPTION:
						case CloseReason.SERVER_ERROR:
						case CloseReason.TOO_SLOW:
							Disconnect(ExitReason.ServerFatalError, false);
							break;

						// A battle-finished close outside BattleFinished has no result to show, so
						// the session exits with reason Unknown and no reconnect.
						case CloseReason.BATTLE_FINISHED:
							Log.e("Got onDisconnected with BATTLE_FINISHED in wrong state {0}. Exiting", CurrentStateType);
							Disconnect(ExitReason.Unknown, false);
							break;
						// Every other close reason leads to a reconnect attempt.
						default:
							// Try to reconnect in other cases
							Disconnect(ExitReason.Unknown, true);
							break;
					}
					break;
			}
		}

		void trySetDisconnectTimer()
		{
			// Only the first call sets the time. Later failed attempts keep the original start, so
			// the 10 s limit counts from the first disconnect.
			if (disconnectTime < 0)
			{
				disconnectTime = Time.time;
			}
		}

		void resetDisconnectTimer()
		{
			disconnectTime = -1.0f;
		}

		private void OnSurrender(bool arg)
		{
			// Surrender ends the session with reason Manual and no reconnect, whatever the
			// argument is.
			Disconnect(ExitReason.Manual, false);
		}

		public void OnQualityParametersChange(NetworkQualityParameters par)
		{
			// Quality changes from the viewer are dropped until the simulation manager exists.
			if (this.networkQualitySimulation != null)
			{
				this.networkQualitySimulation.SetNetworkQualityParam(par);
			}
		}

		// States
		private class BaseState : global::BaseState<BattleStateMachine, BattleStateType>
		{
			public BaseState(BattleStateMachine context) : base(context)
			{
			}
		}

		private class StateBattle : BaseState
		{
			public StateBattle(BattleStateMachine context) : base(context)
			{
			}

			public override void Enter()
			{
				// Wires the newly started battle to the viewer's dashboard and gives the viewer
				// network statistics and the player set before the viewer is told the battle has
				// begun.
				this._context.battle.Dashboard = _context.viewer.GetDashboard();
				this._context.viewer.NetworkStatDataProvider = this._context.battleNest.StatisticsProvider;
				this._context.viewer.PlayerDataSet = this._context.playerHeroSet;
				// A new simulation manager is created on every entry into Battle, including after
				// a reconnect.
				this._context.networkQualitySimulation = this._context.battleNest.CreateQualitySimulationManager();
				var playerSpawn = this.findSpawnPositionByRole(this._context.battle.UserRole);
				// The reconnect flag lets the viewer tell a fresh start from a rejoin.
				this._context.viewer.OnBattleEnter(playerSpawn, this._context.reconnect);

				if (this._context.OnStartBattle != null)
				{
					this._context.OnStartBattle();
				}

				WindowsPool.Instance.HideLoadingIndicator();
			}

			/// <summary>
			/// Returns the first hero spawn point whose team matches the role's team. Without one
			/// it returns the default vector, which is the zero position for a struct.
			/// </summary>
			Geom2d.Vector findSpawnPositionByRole(BattleTopology.PlayerRole role)
			{
				for (int i = 0, l = _context.mapData.SpawnPoints.Count; i < l; i++)
				{
					var sp = _context.mapData.SpawnPoints[i];
					if (sp.Team == role.TeamId && sp.SpawnPointType == SpawnPointType.Hero)
					{
						return sp.Position;
					}
				}
				return default(Geom2d.Vector);
			}
		}

		private class StateBattleFinished : BaseState
		{
			public StateBattleFinished(BattleStateMachine context) : base(context)
			{
			}

			public override void Enter()
			{
				// Statistics are sent first, before the result screen is shown.
				sendStatistics();

				Shared.Meta.BattleResultType resultType = Shared.Meta.BattleResultType.Unknown;
				// The player's own result is found by comparing serialized player ids. If no entry
				// matches, Unknown is shown.
				IDLong<IClient> id = _context.topology.GetPlayerID(_context.clientRole);
				for (int i = 0, l = _context.battleResult.PlayerResults.Length; i < l; i++)
				{
					var result = _context.battleResult.PlayerResults[i];
					if (result.PlayerId == id.SerializeTo())
					{
						resultType = result.ResultType;
						break;
					}
				}

				// The viewer calls this when the player leaves the result screen. That leads to
				// Disconnect with BattleFinished and then to Exit.
				_context.viewer.OnContinueAfterBattleResults = OnBattleExit;
				_context.viewer.FinishBattle(resultType);
			}

			public override void Exit()
			{
				// Unhooked on leaving, so a late continue from the viewer can no longer trigger
				// Disconnect.
				_context.viewer.OnContinueAfterBattleResults = null;
			}

			void sendStatistics()
			{
				// Synchronous PVP with a server result reports that result's battle id. Every
				// other case, including PVP without a result, reports PveBattleId.
				if (_context.battleType == Shared.Meta.BattleType.SYNC_PVP && _context.BattleResult != null)
				{
					_context.mStatistic.SendQualityStatistic(_context.viewer.GetDashboard(), _context.BattleResult.BattleId, _context.battleType);
				}
				else
				{
					_context.mStatistic.SendQualityStatistic(_context.viewer.GetDashboard(), _context.PveBattleId, _context.battleType);
				}
			}

			void OnBattleExit()
			{
				_context.Disconnect(ExitReason.BattleFinished, false);
			}
		}

		private class StateDisconnect : BaseState
		{
			public StateDisconnect(BattleStateMachine context) : base(context)
			{
			}

			public override void Enter()
			{
				// The viewer is warned before the battle is destroyed and detached after it. The
				// battle and nest are released whether or not the app is quitting.
				if (_context.exitReason != ExitReason.ApplicationQuit && _context.viewer != null)
				{
					_context.viewer.WillDisconnectFromBattle();
				}

				if (_context.battle != null)
				{
					_context.battle.Destroy();
					_context.battle = null;
				}

				if (_context.exitReason != ExitReason.ApplicationQuit && _context.viewer != null)
				{
					_context.viewer.DisconnectFromBattle();
				}

				if (_context.battleNest != null)
				{
					// The handler is removed before Destroy, so a Disconnected event raised while
					// the nest is torn down cannot re-enter onDisconnected.
					_context.battleNest.Disconnected -= _context.onDisconnected;
					_context.battleNest.Destroy();
					_context.battleNest = null;
				}

				// When retrying, the indicator stays up and the actual retry is decided in
				// Execute. Otherwise the state goes straight to Exit.
				if (_context.shouldTryToReconnect)
				{
					_context.trySetDisconnectTimer();
					UISystem.WindowsPool.Instance.ShowLoadingIndicator("Connecting");
				}
				else
				{
					if (WindowsPool.Exists)
					{
						WindowsPool.Instance.HideLoadingIndicator();
					}

					_context.SwitchState(BattleStateType.Exit);
				}
			}

			public override void Execute(float deltaTime = 0)
			{
				if (_context.shouldTryToReconnect)
				{
					// Elapsed time since the first disconnect. For example, a disconnect at 100 s
					// followed by a new attempt at 104 s gives 4 s, so the state retries; at 110.5
					// s it gives 10.5 s and the session exits with ConnectTimeout.
					float disconnectTime = Time.time - _context.disconnectTime;
					if (disconnectTime < MAX_RECONNECT_TIMEOUT)
					{
						_context.reconnect = true;
						// The retry builds a new nest and reconnects, because this state has
						// already destroyed the old one.
						_context.SwitchState(BattleStateType.WaitingPrepareForBattle);
					}
					else
					{
						_context.exitReason = ExitReason.ConnectTimeout;
						_context.SwitchState(BattleStateType.Exit);
					}
				}
			}
		}

		private class StateExit : BaseState
		{
			public StateExit(BattleStateMachine context) : base(context)
			{
			}

			public override void Enter()
			{
				if (_context.viewer != null && _context.exitReason != ExitReason.ApplicationQuit)
				{
					// The viewer is destroyed only here. The disconnect state only detaches it,
					// which lets a reconnect reuse it.
					_context.viewer.Destroy();
					_context.viewer = null;
				}

				// Sound banks are unloaded on every exit, including quit.
				ResourceSystem.Instance.UnloadAllSoundBanks();

				if (_context.OnExit != null)
				{
					// OnExit receives the last stored reason, for example ConnectTimeout when
					// retries ran out.
					_context.OnExit(_context.exitReason);
				}
			}
		}

		private class StateInit : BaseState
		{
			public StateInit(BattleStateMachine context) : base(context)
			{
			}
		}

		private class StateLoadBattle : BaseState, ILoadBattleInfo
		{
			/// <summary>
			/// One planned preload: how many instances to create, and which scene's object pool
			/// receives them.
			/// </summary>
			private struct PrefabPreloadInfo
			{
				public enum PrefabPool
				{
					Battle,
					UI
				}

				public int Count;
				public PrefabPool Pool;
				public PrefabPreloadInfo(int count, PrefabPool pool)
				{
					this.Count = count;
					this.Pool = pool;
				}
			}

			/// <summary>
			/// The stages run in declaration order. Execute moves them forward, at most one step
			/// per call, and WaitingForStart ends only when the nest raises BattleStarted.
			/// </summary>
			enum Stage
			{
				Init,
				LoadBattleScene,
				LoadUIScene,
				WaitForSceneActivations,
				LoadResources,
				WaitingForStart,
			}

			private Stage stage;

			private AsyncOperation battleSceneLoadOperation;
			private AsyncOperation uiSceneLoadOperation;

			/// <summary>
			/// Maps an asset path to its plan. Entries are removed once their load has been
			/// started, so an empty dictionary means nothing is left to start.
			/// </summary>
			private Dictionary<string, PrefabPreloadInfo> prefabsToLoad;
			private List<string> removeFromPrefabsToLoad = new List<string>();
			private List<System.Collections.IEnumerator> asyncLoadOperations = new List<System.Collections.IEnumerator>();
			private List<System.Collections.IEnumerator> asyncLoadOperationsToRemove = new List<System.Collections.IEnumerator>();

			private int totalPrefabsCount;
			/// <summary>
			/// Recomputed in planPreloadResources as a tenth of the planned entries, with a minimum
			/// of 1.
			/// </summary>
			private int maxConcurrentLoadingOperations = 10;
			private float preloadProgress = 0;

			private float totalPrefabsPreloadTimer = 0;

			public StateLoadBattle(BattleStateMachine context) : base(context)
			{
			}

			public override void Enter()
			{
				stage = Stage.Init;

				// Entry takes one of three paths. After a completed load, everything is reused and
				// the state only waits for the start. If an earlier load got as far as creating
				// the viewer, the scenes and viewer are kept and only the preloads are planned
				// again. Otherwise loading starts with the battle scene.
				if (_context.canReconnect)
				{
					loadDescriptions();

					readyToStart();
				}
				else if (_context.viewer != null)
				{
					// A first load cut short after the viewer was created keeps its scenes and
					// viewer, and only plans the preloads again.
					loadDescriptions();
					planPreloadResources();
					totalPrefabsPreloadTimer = 0f;
					preloadProgress = 0;
					stage = Stage.LoadResources;
				}
				else
				{
					// Start asynchronous load of battle and ui scenes
					loadScenes();
				}
			}

			public override void Execute(float deltaTime = 0)
			{
				// Wait both scenes load and activation
				if (stage == Stage.WaitForSceneActivations)
				{
					//Temporaty load synchronously because _context.mapData is required for planPreloadResources
					loadDescriptions();

					ResourceSystem.Instance.LoadMainSoundBanks();

					if (_context.battleType == Shared.Meta.BattleType.PVE_SCENARIO)
					{
						ResourceSystem.Instance.LoadPVEAdditionalSoundBanks();
					}

					createViewer(_context.clientRole);

					planPreloadResources();
					totalPrefabsPreloadTimer = 0f;

					preloadProgress = 0;
					stage = Stage.LoadResources;
				}
				else if (stage == Stage.LoadBattleScene && battleSceneLoadOperation.isDone)
				{
					// The scene is looked up by the file name of the mission's visual scene path,
					// without its extension; "Maps/Arena.unity" becomes "Arena". Making it active
					// means new objects are created in it.
					_context.battleScene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(System.IO.Path.GetFileNameWithoutExtension(_context.missionInfo.PathToVisualScene));
					UnityEngine.SceneManagement.SceneManager.SetActiveScene(_context.battleScene);

					string battleUISceneName = BattleStateMachine.StateLoadBattle.battleUISceneName(_context.battleType);
					// The UI scene is loaded only after the battle scene has finished, so the two
					// loads never overlap.
					uiSceneLoadOperation = ResourceSystem.Instance.LoadLevelAsync(battleUISceneName, true);

					stage = Stage.LoadUIScene;
				}
				else if (stage == Stage.LoadUIScene && uiSceneLoadOperation.isDone)
				{
					_context.uiScene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(BattleStateMachine.StateLoadBattle.battleUISceneName(_context.battleType));
					stage = Stage.WaitForSceneActivations;
				}
				else if (stage == Stage.LoadResources)
				{
					// Each frame advances the running loads and starts new ones. The combined
					// progress is sent to the nest as a rounded percentage; for example, a
					// progress of 0.834 sends (int)(83.4 + 0.5) = 83.
					preloadResourcesIteration();
					totalPrefabsPreloadTimer += deltaTime;
					_context.battleNest.UpdateLoadingProgress((int)(Progress * 100 + 0.5f));
					// Done only when nothing is left to start and nothing is still running. After
					// that, both pools log misses, since every planned asset should now be cached.
					if (this.prefabsToLoad.Count == 0 && asyncLoadOperations.Count == 0)
					{
						Log.d("Total Prefabs load time: {0}", totalPrefabsPreloadTimer);
						var battlePool = GameObjectsPool.InstanceForScene(_context.battleScene);
						battlePool.LogPoolMiss = true;
						var uiPool = GameObjectsPool.InstanceForScene(_context.uiScene);
						uiPool.LogPoolMiss = true;
						readyToStart();
					}
				}
			}

			public override void Exit()
			{
				// Stops listening for the start. Clearing and trimming the lists releases their
				// capacity, because this state object stays registered for the whole session.
				_context.battleNest.BattleStarted -= onStartBattle;
				this.asyncLoadOperations.Clear();
				this.asyncLoadOperations.TrimExcess();
				this.asyncLoadOperationsToRemove.Clear();
				this.asyncLoadOperationsToRemove.TrimExcess();
				this.prefabsToLoad = null;
				this.removeFromPrefabsToLoad.Clear();
				this.removeFromPrefabsToLoad.TrimExcess();
				this.battleSceneLoadOperation = null;
				this.uiSceneLoadOperation = null;
			}

			void readyToStart()
			{
				stage = Stage.WaitingForStart;
				// The handler is attached before ReadyForBattle is called, so a BattleStarted
				// raised during or after that call reaches onStartBattle.
				_context.battleNest.BattleStarted += onStartBattle;
				_context.battleNest.ReadyForBattle();

				// From here on, every new entry into the load state takes the reuse path.
				_context.canReconnect = true;
			}

			void loadScenes()
			{
				battleSceneLoadOperation = ResourceSystem.Instance.LoadLevelAsync(_context.missionInfo.PathToVisualScene, true);
				stage = Stage.LoadBattleScene;
			}

			void loadDescriptions()
			{
				_context.templateDescriptions = ResourceSystem.LoadAiTemplatesData();
			}

			void createViewer(BattleTopology.PlayerRole clientRole)
			{
				Client.Visual.Viewer viewer = new Client.Visual.Viewer(
					clientRole,
					_context.battleType,
					_context.mapData.Camera,
					GameObjectsPool.InstanceForScene(_context.battleScene),
					GameObjectsPool.InstanceForScene(_context.uiScene)
				);

				// The viewer's quality changes and surrender requests are routed back into the
				// machine. visualEventListener is filled at the same time, so the battle events
				// start reaching the viewer.
				viewer.OnQualityParametersChangeEvent += _context.OnQualityParametersChange;
				viewer.OnPlayerSurrender += _context.OnSurrender;

				_context.viewer = viewer;

				_context.visualEventListener = viewer;
			}


			void planPreloadResources()
			{
				// The dictionary is created once and emptied on each planning run, so replanning
				// after an interrupted load starts from a fresh list.
				if (this.prefabsToLoad == null)
				{
					this.prefabsToLoad = new Dictionary<string, PrefabPreloadInfo>();
				}
				this.prefabsToLoad.Clear();


				var battlePool = GameObjectsPool.InstanceForScene(_context.battleScene);
				var uiPool = GameObjectsPool.InstanceForScene(_context.uiScene);

				// A mission named battlescene_3x3, in any letter case, is planned from serialized
				// requirements. Every other mission is planned by walking the map's spawn data.
				if (_context.missionInfo.Name.ToLower() == "battlescene_3x3")
				{
					planPreloadResources3x3(this.prefabsToLoad);
				}
				else
				{
					planPreloadResourcesOld(this.prefabsToLoad);
				}

				// These fixed entries are added without summing. Any count planned earlier for the
				// same path is replaced, and at least nine distinct entries always exist.
				safeAdd("Assets/_DATA/GUI/ingame/hero_indicators/FlyOffText.prefab", PrefabPreloadInfo.PrefabPool.Battle, 20, this.prefabsToLoad, false);
				safeAdd("Assets/_DATA/Decals/TowerAggro.prefab", PrefabPreloadInfo.PrefabPool.Battle, 6, this.prefabsToLoad, false);
				safeAdd("Assets/_DATA/GUI/controls/gui_button_ability_minijoystick/AbilityButton.prefab", PrefabPreloadInfo.PrefabPool.UI, 3, this.prefabsToLoad, false);
				safeAdd("Assets/_DATA/GUI/controls/gui_button_ability_minijoystick/MiniJoystickAbilityButton.prefab", PrefabPreloadInfo.PrefabPool.UI, 3, this.prefabsToLoad, false);
				safeAdd("Assets/_DATA/Decals/TargetSelectors/StrongTargetIndicator.prefab", PrefabPreloadInfo.PrefabPool.UI, 1, this.prefabsToLoad, false);
				safeAdd("Assets/_DATA/Decals/TargetSelectors/TargetIndicator.prefab", PrefabPreloadInfo.PrefabPool.UI, 1, this.prefabsToLoad, false);

				safeAdd("Assets/_DATA/GUI/controls/gui_minimap/Ping.prefab", PrefabPreloadInfo.PrefabPool.UI, 3, this.prefabsToLoad, false);

				//Caches ranger creeps' attack
				safeAdd("Assets/_DATA/FX/Creep/RangerCreep_Attack01_Projectile.prefab", PrefabPreloadInfo.PrefabPool.Battle, 30, this.prefabsToLoad, true);
				safeAdd("Assets/_DATA/FX/Creep/HeavyCreep_Attack01_Projectile.prefab", PrefabPreloadInfo.PrefabPool.Battle, 6, this.prefabsToLoad, true);

				totalPrefabsCount = this.prefabsToLoad.Count;
				// For example, 45 planned entries allow 4 new loads per frame, and 9 entries give
				// 0, which is raised to 1.
				maxConcurrentLoadingOperations = totalPrefabsCount / 10;
				if (maxConcurrentLoadingOperations == 0)
				{
					maxConcurrentLoadingOperations = 1;
				}
			}

			void planPreloadResources3x3(Dictionary<string, PrefabPreloadInfo> prefabsToLoad)
			{
				var resourceRequirements3x3 = new Shared.Battle.Common.ResourceRequirements();
				TextAsset resourceRequirement3x3TextPrefab = Resources.Load<TextAsset>("ResourceRequirements");
				if (resourceRequirement3x3TextPrefab != null)
				{
					string serializedData = resourceRequirement3x3TextPrefab.text;
					if (serializedData != null)
					{
						try
						{
							// The text asset holds Base64 data that is read into the requirements
							// object. A decode or read failure is logged, and planning goes on
							// with the default-constructed requirements.
							byte[] data = Convert.FromBase64String(serializedData);
							var reader = DataStreamReader.ThreadInstance(data, 0);
							resourceRequirements3x3.ReadFrom(reader);
						}
						catch (Exception e)
						{
							Log.wtf(e);
						}
					}
				}
				// Requirements are enumerated for the heroes present, and each one becomes a
				// pooled battle prefab count.
				foreach (KeyValuePair<Shared.Battle.Common.ResourceRequirements.ResourceInfo, double> pair in resourceRequirements3x3.Enumerate(_context.playerHeroSet.GetPresentHeroesList(), _context.AllDescriptions))
				{
					// Fractional needs are rounded up with a 0.999 bias. For example, 2.3 becomes
					// (int)3.299 = 3 and 2.0 becomes (int)2.999 = 2.
					int count = (int)(pair.Value + 0.999);
					PrefabPreloadInfo thisPrefabsInfo;
					// A requirement for a prefab that is already planned adds to its count and
					// keeps the pool already chosen. A new prefab goes to the battle pool.
					if (prefabsToLoad.TryGetValue(pair.Key.PrefabName, out thisPrefabsInfo))
					{
						// Exists a prefab (or several) from this resource; preload more of them
						thisPrefabsInfo.Count += count;
						prefabsToLoad[pair.Key.PrefabName] = thisPrefabsInfo;
					}
					else
					{
						prefabsToLoad.Add(pair.Key.PrefabName, new PrefabPreloadInfo(count, PrefabPreloadInfo.PrefabPool.Battle));
					}
					// Each unit requirement also reserves the same number of unit UI indicators.
					if (pair.Key.Type == ResourceRequirements.ResourceType.Unit)
					{
						safeAdd("Assets/_DATA/GUI/ingame/hero_indicators/UnitUI.prefab", PrefabPreloadInfo.PrefabPool.UI, count, prefabsToLoad, true);
					}
				}
				foreach (BattleTopology.PlayerRole role in _context.playerHeroSet.PlayerRoles)
				{
					PlayerData heroes = _context.playerHeroSet.GetPlayerRoleHeroes(role);
					foreach (PlayerHero hero in heroes.Heroes)
					{
						// Heroes here load only their UI and icon, not their battle model or
						// ability effects. Because loadBattle is false, the FX multiplier of 5 has
						// no effect.
						preloadUnit(hero.HeroId, 1, 5, prefabsToLoad, _context.AllDescriptions, true, false, true);
					}
				}
			}

			private void planPreloadResourcesOld(Dictionary<string, PrefabPreloadInfo> prefabsToLoad)
			{
				// Enemy creeps
				for (int i = 0; i < _context.mapData.SpawnPoints.Count; i++)
				{
					// Hero spawn points are skipped here, because heroes are planned from the
					// player set below.
					if (_context.mapData.SpawnPoints[i].SpawnPointType == SpawnPointType.Hero) continue;

					for (int u = 0; u < _context.mapData.SpawnPoints[i].SpawnData.Count; u++)
					{
						short id = _context.mapData.SpawnPoints[i].SpawnData[u].UnitPreset.UnitDescriptionID;
						int count = _context.mapData.SpawnPoints[i].SpawnData[u].UnitsCount;
						// Each spawn entry preloads its unit count, and the ability effects are
						// multiplied by 1.
						preloadUnit(id, count, 1, prefabsToLoad, _context.AllDescriptions, true, true, true);
					}
				}

				// Player heroes
				foreach (BattleTopology.PlayerRole role in _context.playerHeroSet.PlayerRoles)
				{
					PlayerData heroes = _context.playerHeroSet.GetPlayerRoleHeroes(role);
					foreach (PlayerHero hero in heroes.Heroes)
					{
						// One of each hero, with five copies of each ability's battle effects.
						preloadUnit(hero.HeroId, 1, 5, prefabsToLoad, _context.AllDescriptions, true, true, true);
					}
				}
			}

			public float PreloadProgress()
			{
				return preloadProgress;
			}

			private void preloadUnit(short descID, int count, int fxMult, Dictionary<string, PrefabPreloadInfo> prefabs, Shared.Battle.Common.Descriptions descriptions, bool followSummons, bool loadBattle, bool loadUI)
			{
				// Planning works in several steps. A hero's role icon is added once without
				// summing. The UI indicator and model are then added count times, summing with
				// earlier entries. Finally every ability slot item adds its UI resources, its
				// battle resources (count × fxMult) and, optionally, the units it can summon.
				var unit = descriptions.GetUnitDescription(descID);

				if (unit.ClassType == UnitClassType.Hero)
				{
					string icon = unit.GetIconRolePath();
					if (icon != null)
					{
						safeAdd(icon, PrefabPreloadInfo.PrefabPool.UI, 1, prefabs, false);
					}
				}

				if (loadUI)
				{
					safeAdd("Assets/_DATA/GUI/ingame/hero_indicators/UnitUI.prefab", PrefabPreloadInfo.PrefabPool.UI, count, prefabs, true);
				}

				if (loadBattle)
				{
					// The model path comes from the unit's skin data and is added to the battle
					// pool.
					safeAdd(unit.GetSkinData(UnitSkinDataKind.Model), PrefabPreloadInfo.PrefabPool.Battle, count, prefabs, true);
				}

				// Creep and hero abilities
				if (unit.Abilities != null)
				{
					foreach (var slot in unit.Abilities.Slots)
					{
						foreach (var slotItem in slot.SlotItems)
						{
							//Attempt to cache vfx resources needed for UI
							if (loadUI)
							{
								ushort[] abilityUI = ResourceFactory.Instance.GetAbilityUsedGuiResources(slotItem.AbilityId);
								if (abilityUI != null)
								{
									for (int i = 0; i < abilityUI.Length; i++)
									{
										string newPrefabLocation = ResourcesHelper.GetGuiResource(abilityUI[i]);
										// Resource ids that give an empty path are logged and
										// skipped.
										if (!String.IsNullOrEmpty(newPrefabLocation))
										{
											safeAdd(newPrefabLocation, PrefabPreloadInfo.PrefabPool.UI, count, prefabs, true);
										}
										else
										{
											Log.e("Empty resource path. Unit desc ID: {0} abilityID: {1} resourceID {2}", descID, slotItem.AbilityId, abilityUI[i]);
										}
									}
								}
							}

							//Attempt to cache vfx resources needed for battle
							if (loadBattle)
							{
								ushort[] abilityResources = ResourceFactory.Instance.GetAbilityUsedResources(slotItem.AbilityId);
								if (abilityResources != null)
								{
									for (int i = 0; i < abilityResources.Length; i++)
									{
										string newPrefabLocation = ResourcesHelper.GetResource(abilityResources[i]);
										if (!String.IsNullOrEmpty(newPrefabLocation))
										{
											// For example, a hero planned with count 1 and fxMult
											// 5 reserves five copies of each effect of each
											// ability.
											safeAdd(newPrefabLocation, PrefabPreloadInfo.PrefabPool.Battle, count * fxMult, prefabs, true);
										}
										else
										{
											Log.e("Empty resource path. Unit desc ID: {0} abilityID: {1} resourceID {2}", descID, slotItem.AbilityId, abilityResources[i]);
										}
									}
								}
							}

							//Cache summons monsters which can summon from this ability
							if (followSummons)
							{
								short[] summonMonsters = ResourceFactory.Instance.GetAbilitySummonIds(slotItem.AbilityId);
								if (summonMonsters != null)
								{
									foreach (short summonMonsterId in summonMonsters)
									{
										// Summons are planned one at a time with followSummons
										// off. Units summoned by a summon are therefore not
										// followed, and the recursion always stops after one
										// level.
										preloadUnit(summonMonsterId, 1, 1, prefabs, descriptions, false, loadBattle, true);
									}
								}
							}
						}
					}
				}
			}

			void safeAdd(string id, PrefabPreloadInfo.PrefabPool pool, int count, Dictionary<string, PrefabPreloadInfo> collection, bool sum)
			{
				PrefabPreloadInfo preloadInfo;
				// If the key exists and summing is on, the count grows and the first pool is kept;
				// for example, 3 plus 2 gives 5. Otherwise the entry is written fresh, so a
				// non-summing add of an existing key replaces both its count and its pool.
				if (collection.TryGetValue(id, out preloadInfo) && sum)
				{
					preloadInfo.Count += count;
					collection[id] = preloadInfo;
				}
				else
				{
					collection[id] = new PrefabPreloadInfo
					{
						Count = count,
						Pool = pool
					};
				}
			}

			void preloadResourcesIteration()
			{
				// single iteration per worker
				int asyncLoadOperationsCount = asyncLoadOperations.Count;
				// Each running load enumerator is advanced once per call. Those that report
				// completion are removed afterwards, because the list cannot be changed while it
				// is being walked.
				for (var i = 0; i < asyncLoadOperationsCount; i++)
				{
					if (!asyncLoadOperations[i].MoveNext()) //Load operation has already been finished, remove it
					{
						asyncLoadOperationsToRemove.Add(asyncLoadOperations[i]);
					}
				}
				for (int i = 0, l = asyncLoadOperationsToRemove.Count; i < l; i++)
				{
					asyncLoadOperations.Remove(asyncLoadOperationsToRemove[i]);
				}

				int freeWorkerSlots = maxConcurrentLoadingOperations - this.asyncLoadOperations.Count;
				int started = 0;
				// Starts up to maxConcurrentLoadingOperations new loads in each call, whatever is
				// still running. Keys are collected and removed after the loop, because a
				// dictionary cannot be changed while it is being enumerated.
				foreach (var resourceName in this.prefabsToLoad)
				{
					// Prefab paths are preloaded into the chosen scene pool with the planned
					// instance count. Any other path, such as an icon, is loaded once as a plain
					// asset. A null operation means there is nothing to wait on, and the entry is
					// still marked as started.
					if (resourceName.Key.EndsWith(".prefab"))
					{
						var prefabInfo = resourceName.Value;
						PrefabPreloadInfo.PrefabPool pool = prefabInfo.Pool;
						var targetPool = GameObjectsPool.InstanceForScene(pool == PrefabPreloadInfo.PrefabPool.UI ? _context.uiScene : _context.battleScene);
						GameObjectsPool.PreloadAsyncOperation preloadAsyncResult = targetPool.PreloadAsync(resourceName.Key, resourceName.Value.Count);
						if (preloadAsyncResult != null)
						{
							asyncLoadOperations.Add(preloadAsyncResult);
						}
					}
					else
					{
						ObjectLoadOperation<UnityEngine.Object> resLoad = ResourceSystem.Instance.LoadAssetAsync<UnityEngine.Object>(resourceName.Key);
						if (resLoad != null)
						{
							asyncLoadOperations.Add(resLoad);
						}
					}

					this.removeFromPrefabsToLoad.Add(resourceName.Key);
					if (++started == maxConcurrentLoadingOperations) break;
				}

				foreach (string resourceName in removeFromPrefabsToLoad)
				{
					prefabsToLoad.Remove(resourceName);
				}
				removeFromPrefabsToLoad.Clear();

				// The share of entries that are neither waiting nor running. For example, with 40
				// planned, 20 not yet started and 4 running, the result is 16/40 = 0.4.
				preloadProgress = (float)(totalPrefabsCount - prefabsToLoad.Count - asyncLoadOperations.Count) / totalPrefabsCount;
			}

			static string battleUISceneName(Shared.Meta.BattleType type)
			{
				// PVE scenario battles use their own UI scene; every other battle type shares the
				// default one.
				switch (type)
				{
					case Shared.Meta.BattleType.PVE_SCENARIO:
						return "BattleUI_PVE";
					default:
						return "BattleUI";
				}
			}

			void onStartBattle(IBattle battle)
			{
				// The battle object is stored before switching, because StateBattle.Enter uses it
				// right away.
				_context.battle = battle;
				_context.SwitchState(BattleStateType.Battle);
			}

			// ILoadBattleInfo implementation

			public float Progress
			{
				get
				{
					// Three equally weighted parts: preloading and the two scene loads, each from
					// 0 to 1. For example, preload 0.5 with both scenes at 1 gives 2.5/3 ≈ 0.83. A
					// null operation counts as 0 here.
					float progress = this.preloadProgress;
					if (battleSceneLoadOperation != null) progress += battleSceneLoadOperation.progress;
					if (uiSceneLoadOperation != null) progress += uiSceneLoadOperation.progress;
					return progress / 3;
				}
			}

			public float ProgressForPlayer(BattleTopology.PlayerRole role)
			{
				if (role == _context.clientRole)
				{
					return Progress;
				}

				// Other players report their progress through the nest as a percentage, so 75
				// becomes 0.75.
				return (float)_context.battleNest.GetLoadingProgress(role) / 100;
			}

			public PlayerDataSet PlayerHeroSet
			{
				get
				{
					return _context.playerHeroSet;
				}
			}

			public BattleTopology.PlayerRole PlayerRole
			{
				get
				{
					return _context.clientRole;
				}
			}

			public BattleTopology Topology
			{
				get
				{
					return _context.topology;
				}
			}

			public void HeroData(short heroID, byte[] runes, out string name, out UnityEngine.Sprite tex, out UnityEngine.Sprite roleTex, out UnityEngine.Sprite[] runeIcons, out UnityEngine.Color[] runeColors)
			{
				UnitDescription uDesc = null;
				runeIcons = null;
				runeColors = null;

				// A negative id never reaches the description lookup, so it gets the null outputs.
				if (heroID >= 0)
				{
					uDesc = _context.AllDescriptions.GetUnitDescription(heroID);
				}

				if (uDesc != null)
				{
					name = uDesc.DisplayName;

					tex = ResourceSystem.Instance.LoadAsset<Sprite>(uDesc.GetSkinData(UnitSkinDataKind.Icon116x116));
					roleTex = ResourceSystem.Instance.LoadAsset<Sprite>(uDesc.GetIconRolePath());
					if (runes != null)
					{
						runeIcons = new Sprite[runes.Length];
						runeColors = new Color[runes.Length];

						for (int r = 0; r < runes.Length; ++r)
						{
							byte runeIndex = runes[r];
							// An index outside the description's runes is logged and ends the
							// method early. The earlier outputs stay set, and the rune slots not
							// yet filled keep their default values.
							if (runeIndex >= uDesc.UnitRunes.Runes.Count)
							{
								Log.e("Unit " + uDesc.DescriptionId + " dont have rune in description with index " + runeIndex + "  but have it rune in battle. he has name " + uDesc.Name);
								return;
							}

							UnityEngine.Color32 rColor = uDesc.UnitRunes.Runes[runes[r]].RuneColor;
							// 8-bit channels are scaled to the 0–1 range; for example, 255 becomes
							// 1.0 and 128 becomes about 0.502.
							runeColors[r] = new UnityEngine.Color(rColor.r / 255f, rColor.g / 255f, rColor.b / 255f, rColor.a / 255f);

							int runeLevel = uDesc.UnitRunes.Runes[runes[r]].Level;
							int runeOrderInLevel = uDesc.UnitRunes.Runes[runes[r]].OrderInLevel;
							runeIcons[r] = ResourceSystem.Instance.LoadAsset<Sprite>(uDesc.GetRuneIcon50(runeLevel, runeOrderInLevel));
						}
					}
				}
				else
				{
					name = null;
					tex = null;
					roleTex = null;
				}
			}


		}

		private class StateReadyToLoadBattle : BaseState
		{
			public StateReadyToLoadBattle(BattleStateMachine context) : base(context)
			{
			}

			public override void Enter()
			{
				// The disconnect timer is cleared here because preparation has succeeded again.
				_context.resetDisconnectTimer();
				// A reconnect skips the outside confirmation and switches to LoadBattle straight
				// from this Enter.
				if (_context.reconnect)
				{
					_context.LoadBattle();
				}
				else
				{
					if (_context.OnReadyToLoadBattle != null)
					{
						_context.OnReadyToLoadBattle();
					}
				}
			}
		}

		private class StateWaitingPrepareForBattle : BaseState
		{
			public StateWaitingPrepareForBattle(BattleStateMachine context) : base(context)
			{
			}

			public override void Enter()
			{
				// A fresh nest is created and hooked up on every entry, including each reconnect
				// attempt.
				createBattleNest();

				_context.battleNest.PreparedForBattle += OnPrepareForBattle;

				string reason;
				// A failed connect is treated as a fatal error but still asks for a reconnect, so
				// the disconnect state retries until the timeout.
				if (!_context.battleNest.Connect(out reason))
				{
					Log.e("BattleNest connect error {0}", reason);
					_context.Disconnect(ExitReason.ServerFatalError, true);
				}
			}

			public override void Exit()
			{
				// Unhooked on leaving, so a repeated prepare from this nest cannot force the
				// machine back to ReadyToLoadBattle.
				_context.battleNest.PreparedForBattle -= OnPrepareForBattle;
			}

			void OnPrepareForBattle(BattleTopology topology, BattleTopology.PlayerRole clientRole, MissionInfo missionInfo, MapData mapData, Descriptions descriptions, PlayerDataSet playerHeroSet, SummonersPowerDescriptions summonersPower)
			{
				// Fills the shared fields that later states and the load planning read: topology
				// and role, map and mission, descriptions, player set and summoner powers.
				_context.topology = topology;
				_context.clientRole = clientRole;

				_context.mapData = mapData;
				_context.missionInfo = missionInfo;
				_context.AllDescriptions = descriptions;
				_context.playerHeroSet = playerHeroSet;
				_context.SummonersPower = summonersPower;

				_context.SwitchState(BattleStateType.ReadyToLoadBattle);
			}

			void createBattleNest()
			{
				// The nest type follows the battle type. Synchronous PVP uses the server
				// connection data, and the other two use the mission, heroes and battle id. The
				// machine itself is passed as each listener argument.
				switch (_context.battleType)
				{
					case Shared.Meta.BattleType.SYNC_PVP:
						_context.battleNest = Untrusted.CreateSyncBattleNest(
							_context.playerID,
							_context.serverInfo.ServerAddress,
							_context.serverInfo.ServerName,
							_context.serverInfo.ServerKey,
							_context,
							_context);
						break;
					case Shared.Meta.BattleType.SINGLE_PVP:
						_context.battleNest = Mixed.CreateAsyncPvpBattleNest(
							_context.playerID,
							_context.missionInfo,
							_context.playerHeroes,
							_context,
							_context,
							_context.PveBattleId);
						break;
					case Shared.Meta.BattleType.PVE_SCENARIO:
						_context.battleNest = Mixed.CreateAsyncPveBattleNest(
							_context.playerID,
							_context.missionInfo,
							_context.playerHeroes,
							_context,
							_context,
							_context,
							_context.PveBattleId);
						break;
				}

				// Subscribe to network errors
				_context.battleNest.Disconnected += _context.onDisconnected;
				_context.battleNest.BattleFinished += _context.onBattleFinished;
			}
		}
	}
}
