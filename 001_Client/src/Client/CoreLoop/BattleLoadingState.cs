/*
 * Drives the step between choosing a battle and playing it. Enter loads a loading scene picked by
 * battle type. When that scene reports loaded, the state creates a BattleStateMachine on the
 * shared core-loop context, hooks its callbacks, and either connects to a battle server (PvP) or
 * starts a local load. It also shows a PvP or PvE loading window. The battle machine then calls
 * back: ready-to-load triggers LoadBattle, start switches to the Battle state, and exit tears the
 * battle down and returns to the menu. SetParameters must come before Enter, and Exit undoes each
 * hook.
 */
using Shared;
using Shared.Meta;
using Photon;
using ExitGames.Client.Photon;
using Network.Client;
using Network;
using Common.MetaGame;
using Shared.Protocol;
using UISystem;
using Client.Battle;
using Client.Utils;
using Client.UI;
using I2.Loc;


namespace Client.CoreLoop
{
	/// <summary>
	/// Same fields as BattleContext; onStartBattle copies them across one by one when switching to
	/// the Battle state.
	/// </summary>
	public class BattleLoadingContext
	{
		public string SceneName;
		public BattleType Type;
		public Shared.Battle.PlayerData SelectedHeroes;
		public long BattleId;
	}

	public class BattleLoadingState: BaseState<CoreLoopStateMachine, CoreLoopState>, ICoreLoopState, INetworkResponseListener, IMetaNetworkDisconnectHandler, IParametrizedState<BattleLoadingContext>
	{
		private enum Stage
		{
			Init,
			LoadBattleLoadingScene,
			BattleLoadingSceneLoaded,
			LoadBattle,
			StartBattle,
		}
		/// <summary>
		/// Enter moves it from Init to LoadBattleLoadingScene, the loaded-scene callback moves it
		/// to BattleLoadingSceneLoaded, and Exit resets it to Init.
		/// </summary>
		private Stage stage = Stage.Init;

		private BattleLoadingContext _stateContext;
		const float MIN_LOAD_TIME = 1.0f;
		const float LOADING_PROGRESS_DONE = 0.9f;
		/// <summary>
		/// Reset to zero in Enter and accumulated every Update.
		/// </summary>
		private float _timer;
        GUIBattleLoadingScreenController _guiBattleLoadingScreenController;

		public BattleLoadingState(CoreLoopStateMachine context)
			:base(context)
		{
		}

		/// <summary>
		/// The window and battle machine are both null until the loading scene has loaded, so
		/// progress is only forwarded after that point.
		/// </summary>
		void ICoreLoopState.Update(float deltaTime)
		{
			_timer += deltaTime;

			if(_guiBattleLoadingScreenController != null && _context.BattleStateMachine != null)
			{
				ILoadBattleInfo loadBattleInfo = _context.BattleStateMachine.LoadBattleInfo;
				if(loadBattleInfo != null)
				{
					_guiBattleLoadingScreenController.UpdateLoadBattleInfo(loadBattleInfo);
				}
			}
			
		}

		void ICoreLoopState.FixedUpdate(float deltaTime)
		{

		}

		/// <summary>
		/// Returning false tells CoreLoopStateMachine not to switch to Loading, so a meta
		/// disconnect does not interrupt battle loading; the disconnect text is still recorded
		/// there and shown on the next level load.
		/// </summary>
		bool IMetaNetworkDisconnectHandler.OnMetaDisconnect(PhotonSystemMessage msg)
		{
			return false;
		}

		/// <summary>
		/// Enter, the level-loaded callback and Exit all dereference this, so it has to be set
		/// before Enter; Exit clears it back to null.
		/// </summary>
		void IParametrizedState<BattleLoadingContext>.SetParameters(BattleLoadingContext parameters)
		{
			_stateContext = parameters;
		}

		public override void Enter()
		{
			_timer = 0;
			// A stage other than Init means the previous Exit did not reset it; the error is
			// logged and loading carries on anyway.
			if(stage != Stage.Init)
			{
				Log.e("Wrong battle loading state stage! {0}", stage);
			}

            CoreLoopStateMachine context = StateMachine as CoreLoopStateMachine;
            // Subscribing before the async load starts ensures the loaded notification for the
            // loading scene is not missed.
            context.OnLevelWasLoadedEvent += OnLevelWasLoaded;
			ResourceSystem.Instance.LoadLevelAsync(loadingSceneName(_stateContext.Type));
			stage = Stage.LoadBattleLoadingScene;

			// Keeps the device screen awake while the battle loads.
			UnityEngine.Screen.sleepTimeout = UnityEngine.SleepTimeout.NeverSleep;
		}

		void OnLevelWasLoaded(string levelName)
		{
			// Matching uses Contains, not equality: for a PvP battle the name "BattleLoading" also
			// matches a loaded "BattleLoading_PVE".
			if(levelName.Contains(loadingSceneName(_stateContext.Type)))
			{
				// Any repeat notification after the first one is logged and ignored, so only one
				// battle machine is created per Enter.
				if( stage == Stage.LoadBattleLoadingScene )
				{
					
					MissionsData missionsData = _context.MissionsData;

					// Stored on the shared context so CoreLoopStateMachine ticks it every frame
					// and Update here can read its load progress.
					_context.BattleStateMachine = new BattleStateMachine(missionsData, _context.StatisticProv.BattleStatistic); 
					_context.BattleStateMachine.OnStartBattle = onStartBattle;
					_context.BattleStateMachine.OnReadyToLoadBattle = onReadyToLoadBattle;
					_context.BattleStateMachine.OnExit = onBattleExit;
									
					// Only PvP connects to a battle server taken from player data; every other
					// type, PvPWithClient included, loads locally using the scene, heroes and
					// battle id.
					if(_stateContext.Type == BattleType.PvP)
					{
                        _context.BattleStateMachine.Connect(IDLong<IClient>.DeserializeFrom(_context.PlayerData.PlayerID.Get()), _context.PlayerData.BattleServerInfo.Get());
					}
					else
						_context.BattleStateMachine.LoadBattleAsync(IDLong<IClient>.DeserializeFrom(_context.PlayerData.PlayerID.Get()), _stateContext.Type, _stateContext.SceneName, _stateContext.SelectedHeroes, _stateContext.BattleId);

                    // show loading screen
					if(_stateContext.Type == BattleType.PvP || _stateContext.Type == BattleType.PvPWithClient)
                        _guiBattleLoadingScreenController = new GUIBattleLoadingPVPScreenController(null, _stateContext.Type);
                    else
                        _guiBattleLoadingScreenController = new GUIBattleLoadingPVEScreenController(null);
                    // PvP and PvPWithClient get the PvP loading screen, all other types the PvE
                    // one, shown at High priority.
                    WindowsPool.Instance.ShowWindow(_guiBattleLoadingScreenController, UISystem.Constants.WindowsPriority.High);

					stage = Stage.BattleLoadingSceneLoaded;
				}
				else
				{
					Log.e("Wrong stage {0}", stage);
				}
			}
			
		}

		/// <summary>
		/// Builds the same BattleContext as onStartBattle and switches to the Battle state.
		/// </summary>
		void ShowBattle()
		{
			var newStateContext = new BattleContext
			{
				Type = _stateContext.Type,
				SceneName = _stateContext.SceneName,
				SelectedHeroes = _stateContext.SelectedHeroes,
                BattleId = _stateContext.BattleId
            };
			StateMachine.SwitchStateWithParameters<BattleContext>(CoreLoopState.Battle, newStateContext);		    
		}

		/// <summary>
		/// Order matters: the loading scene name is derived from _stateContext.Type, so the context
		/// is cleared only at the very end.
		/// </summary>
		public override void Exit()
		{
			CoreLoopStateMachine context = StateMachine as CoreLoopStateMachine;
			context.OnLevelWasLoadedEvent -= OnLevelWasLoaded;

			if(_context.BattleStateMachine != null)
			{
				// The battle machine stays on the shared context after this state exits, so its
				// callbacks are cleared to stop it calling into an inactive state.
				_context.BattleStateMachine.OnExit = null;
				_context.BattleStateMachine.OnReadyToLoadBattle = null;
				_context.BattleStateMachine.OnStartBattle = null;

			}


			if (_guiBattleLoadingScreenController != null)
			{
				_guiBattleLoadingScreenController.HideWindow();
				_guiBattleLoadingScreenController = null;
			}

			ResourceSystem.Instance.UnloadLevel(loadingSceneName(_stateContext.Type));
			stage = Stage.Init;

			// Drops any pending handlers registered with this state as listener, such as the
			// battle status query from AfterBattleCheck.
			if (NetworkLayer.Exists && NetworkLayer.Instance.IsMetaConnected && NetworkLayer.Instance.MetaNetwork != null)
			{
				NetworkLayer.Instance.MetaNetwork.CommandHandler.RemoveLocalCommandHandlers(this, MetaCommand.NO_COMMAND, 0);
			}


			_stateContext = null;
		}

		// loading process
		private void checkAndProceedToLoadBattle()
		{

		}

		/// <summary>
		/// Called by the battle machine once it can load; the load itself is delegated back to it.
		/// </summary>
		private void onReadyToLoadBattle()
		{
			_context.BattleStateMachine.LoadBattle();
		}

		// battle start
		private void onStartBattle()
		{
			// Copies the loading parameters into a BattleContext for the Battle state.
			var newStateContext = new BattleContext
			{
				Type = _stateContext.Type,
				SceneName = _stateContext.SceneName,
				SelectedHeroes = _stateContext.SelectedHeroes,
                BattleId = _stateContext.BattleId
            };
			StateMachine.SwitchStateWithParameters<BattleContext>(CoreLoopState.Battle, newStateContext);
		}  

        /// <summary>
        /// PvP and PvPWithClient map to "BattleLoading"; SimpleTraining and every other type map to
        /// "BattleLoading_PVE".
        /// </summary>
        private string loadingSceneName(BattleType type)
		{
			switch(type)
            {
                case BattleType.PvP:
                case BattleType.PvPWithClient:
                    return "BattleLoading";
                case BattleType.SimpleTraining:
                    return "BattleLoading_PVE";
                default:
				    return "BattleLoading_PVE";
			}		
		}

		private void onBattleExit(BattleStateMachine.ExitReason exitReason)
		{
			// Runs first: it resets the stored battle server info and nulls the battle machine, so
			// the core loop stops ticking it.
			_context.DestroyBattleState();

			// Without a meta connection there is no one to ask for the battle status, so the
			// client goes straight to Loading.
			if (!NetworkLayer.Instance.IsMetaConnected)
			{
				StateMachine.SwitchState(CoreLoopState.Loading);
				return;
			}
			
			if (exitReason == BattleStateMachine.ExitReason.ServerFatalError)
			{
				// On a fatal server error the alert's button runs AfterBattleCheck, so the main
				// menu appears only after the player dismisses the alert.
				GUIAlertController gui = GUIAlertController.CreateErrorAlert(ScriptLocalization.errors.battleserver_connection_failed_title, ScriptLocalization.errors.battleserver_connection_failed_text, ScriptLocalization.common.cancel_button_text, AfterBattleCheck);
				WindowsPool.Instance.ShowWindow(gui, UISystem.Constants.WindowsPriority.Blocker);
				return;
			}
			
			AfterBattleCheck();
		}
		
		private void AfterBattleCheck()
		{
			// The switch to the main menu waits for the battle status response; the response
			// content itself is not read.
			NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.COMMAND_BATTLE_STATUS, 17, null, this).ResponseHandler((ClientMessage msg) => 
			{
				_context.SwitchToMainMenu();
			});			
		}
	}
}
