/*
 * Runs the main menu as one state of the core loop state machine. On Enter it makes sure the
 * "startup" level is loaded, then builds the background and main menu windows and binds player
 * data to them. After that it either asks a new player for a name or runs the regular entry
 * checks. Screens are created on first request per ScreenType and cached in _screens, while the
 * visible ones sit in _screenStack: a non-modal screen clears the stack before showing, a modal
 * one is layered on top. The state also acts as the context holder and description providers
 * handed to every screen. It routes battle requests to other states or the game-search screen, and
 * Exit removes the bindings and windows it set up.
 */
using System;
using System.Collections.Generic;
using Client.UI;
using Services.Statistic;
using Shared;
using Shared.Meta;
using static Shared.Battle.Common;
using static Shared.Meta.Quests.Client;
using I2.Loc;
using UISystem;
using static UISystem.Constants;
using UnityEngine;
using UnityEngine.Events;

namespace Client.CoreLoop
{
	/// <summary>
	/// Parameters passed in through SetParameters; only activeScreen is read here, by
	/// OnEnterRegularCheck, which opens that screen once and then discards the context.
	/// </summary>
	public class MainMenuContext
	{
		public ScreenType activeScreen;
		public bool isPlayerInGroup;
		public bool isPlayerGroupOwner;
	}

	public class MainMenuState : BaseState<CoreLoopStateMachine, CoreLoopState>, IContextHolder, IScreenHolder, IQuestsDescriptionProvider, 
		IHeroDescriptionProvider, ISummonerPowerDescriptionProvider, IInBattleInvitationTaskHandler,
		Network.Client.INetworkResponseListener, IParametrizedState<MainMenuContext>
	{
		/// <summary>
		/// Rename dialog created by ShowRenameAlert and kept so the validation steps and the server
		/// response can change its message or hide it.
		/// </summary>
		private GUIMsgBoxInputController _enterNameDialog;

		/// <summary>
		/// Daily event window; null while none is open, and closeDailyEvent resets it so the next
		/// event builds a new controller.
		/// </summary>
		private DailyEventController _dailyEventController;


		private GUIMainMenuScreenController _mainMenuScreenController;
		private GUIMainMenuBackgroundController _backgroundController;

		/// <summary>
		/// Every screen created by GetScreenForType, one per type; cleared on Exit so the next
		/// entry builds fresh screen objects.
		/// </summary>
		private List<MainMenuBaseScreen> _screens;
		/// <summary>
		/// Screens currently shown, in the order they were shown; the first is normally the
		/// non-modal base and any later ones are modal screens on top of it.
		/// </summary>
		private List<MainMenuBaseScreen> _screenStack;

		/// <summary>
		/// Fallback returned by MetaNetwork when no connected network layer exists; created once
		/// and reused.
		/// </summary>
		private Network.IMetaNetwork _dummyNetwork;
		private Shared.Battle.Common.Descriptions _heroDescriptions;
		private Shared.Meta.Quests.Client.Descriptions _questsDescription;

		private MainMenuContext _stateContext;


		public MainMenuState(CoreLoopStateMachine context) : base(context)
		{
			_screens = new List<MainMenuBaseScreen>();
			_screenStack = new List<MainMenuBaseScreen>();
		}

		/// <summary>
		/// Loaded from the hero description blob on first access and then cached for the lifetime
		/// of this state object.
		/// </summary>
		Shared.Battle.Common.Descriptions IHeroDescriptionProvider.HeroDescription
		{
			get
			{
				if (_heroDescriptions == null)
				{
					_heroDescriptions = ResourceSystem.LoadUnitsDescriptions("Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes");
				}
				return _heroDescriptions;
			}
		}

		/// <summary>
		/// Building quest descriptions needs the hero descriptions, so the first read of this
		/// property also loads and caches them.
		/// </summary>
		Shared.Meta.Quests.Client.Descriptions IQuestsDescriptionProvider.QuestsDescription
		{
			get
			{
				if (_questsDescription == null)
				{
					_questsDescription = ResourceSystem.Instance.LoadQuestDescriptions(((IHeroDescriptionProvider)this).HeroDescription);
				}
				return _questsDescription;
			}
		}

		ISummonersPowerDescriptions ISummonerPowerDescriptionProvider.SummonerPowerDescription
		{
			get { return _context.SummonersPower; }
		}

		#region IParametrizedState implementation

		/// <summary>
		/// Stored until OnEnterRegularCheck consumes it; if the new-player path runs instead, the
		/// value stays unused until a later entry.
		/// </summary>
		void IParametrizedState<MainMenuContext>.SetParameters(MainMenuContext context)
		{
			_stateContext = context;
		}

		#endregion

		#region IScreenHolder implementation

		void IScreenHolder.ShowScreen(ScreenType type)
		{
			ShowScreen(GetScreenForType(type));
		}

		void IScreenHolder.ShowScreen<T>(ScreenType type, T parameters)
		{
			ShowScreen(GetScreenForType(type), parameters);
		}

		/// <summary>
		/// Hides and removes only the first stack entry of the given type; if that type is not on
		/// the stack nothing happens.
		/// </summary>
		void IScreenHolder.HideScreen(ScreenType type)
		{
			for (int i = 0; i < _screenStack.Count; i++)
			{
				if (_screenStack[i].Type == type)
				{
					_screenStack[i].Hide();
					_screenStack.RemoveAt(i);
					break;
				}
			}
		}

		void IScreenHolder.HideAllScreen()
		{
			HideAllScreens();
		}

		/// <summary>
		/// Rebuilds the stack from scratch; a modal target gets Home shown under it first, e.g.
		/// Reload(Settings), a modal screen, leaves the stack as [Home, Settings], while
		/// Reload(Quests), non-modal, leaves [Quests].
		/// </summary>
		void IScreenHolder.Reload(ScreenType type)
		{
			HideAllScreens();
			var screen = GetScreenForType(type);

            if(screen.IsScreenModal)
            {
                ShowScreen(GetScreenForType(ScreenType.Home));
            }

			ShowScreen(screen);
		}

		/// <summary>
		/// Same as Reload above, but the parameters go only to the target screen, never to the Home
		/// screen placed under it.
		/// </summary>
		void IScreenHolder.Reload<T>(ScreenType type, T parameters)
		{
			HideAllScreens();
			var screen = GetScreenForType(type);

			if(screen.IsScreenModal)
			{
				ShowScreen(GetScreenForType(ScreenType.Home));
			}

			ShowScreen(screen, parameters);
		}
		#endregion

		#region IContextHolder implementation

		IFacebookWrapper IContextHolder.facebook
		{
			get { return _context.FBWrapper; }
		}

		IHeroDescriptionProvider IContextHolder.heroInfoProvider
		{
			get { return this; }
		}

		ISummonerPowerDescriptionProvider IContextHolder.summonerPowerInfoProvider
		{
			get { return this; }
		}

		IQuestsDescriptionProvider IContextHolder.questsInfoProvider
		{
			get { return this; }
		}

		IStatisticProvider IContextHolder.statistics
		{
			get { return _context.StatisticProv; }
		}

		Network.IMetaNetwork IContextHolder.network
		{
			// May be the dummy network when the meta connection is down, so screens always receive
			// a non-null object.
			get { return MetaNetwork; }
		}


		IPlayerData IContextHolder.playerData
		{
			get { return _context.PlayerData; }
		}

		Services.Support.ISupportService IContextHolder.support
		{
			get { return _context.SupportService; }
		}

		/// <summary>
		/// Routing order matters: scene name "Polygon" wins whatever the battle type; Tutorial or
		/// the balance polygon scene go to Lobby; Story goes to Lobby in non-developer builds and
		/// to the PVE missions menu in developer builds; Quick stays in this state and opens
		/// GameSearch; any other type does nothing.
		/// </summary>
		void IContextHolder.SwitchToBattle(BattleType battleType, string sceneName)
		{
			if(sceneName == "Polygon")
			{
				StateMachine.SwitchState(CoreLoopState.Polygon);
			}
			else if(battleType == BattleType.Tutorial || sceneName == "BattleScene_BalancePolygon")
			{
				LobbyContext parameters = new LobbyContext();
				parameters.Type = battleType;
				parameters.SceneName = sceneName;

				StateMachine.SwitchStateWithParameters(CoreLoopState.Lobby, parameters);
			}
			else if(battleType == BattleType.Story)
			{
				if (!MonoSingleton<Director>.Instance.GameConfig.DevelopersBuild.Get())
				{
					LobbyContext parameters = new LobbyContext();
					parameters.Type = battleType;
					parameters.SceneName = sceneName;

					StateMachine.SwitchStateWithParameters(CoreLoopState.Lobby, parameters);
				}
				else
				{
					MissionsContext missionsContext = new MissionsContext();
					missionsContext.Type = battleType;
					missionsContext.SceneName = sceneName;

					StateMachine.SwitchStateWithParameters(CoreLoopState.PVEMenuState, missionsContext);
				}
			}
			else if(battleType == BattleType.Quick)
			{
				GameSearchContext parameters = new GameSearchContext();
				parameters.Type = battleType;
				parameters.SceneName = sceneName;

				this.ShowScreen(GetScreenForType(ScreenType.GameSearch), parameters);
			}
		}

		/// <summary>
		/// Copies type, scene name and battle state from the game search parameters into a
		/// LobbyContext and switches to the synchronized lobby state.
		/// </summary>
		void IContextHolder.GoToPartyLobby(GameSearchContext parameters)
		{
			LobbyContext lobbyParameters = new LobbyContext();
			lobbyParameters.Type = parameters.Type;
			lobbyParameters.SceneName = parameters.SceneName;
			lobbyParameters.BattleState = parameters.BattleState;

			StateMachine.SwitchStateWithParameters(CoreLoopState.SyncLobby, lobbyParameters);
		}

		#endregion

		#region IInBattleInvitationTaskHandler implementation

		/// <summary>
		/// Returns false while a Party or GameSearch screen is anywhere on the stack, true
		/// otherwise, including when the stack is empty.
		/// </summary>
		bool IInBattleInvitationTaskHandler.CanShow()
		{
			List<ScreenType> excludedScreens = new List<ScreenType>(2);
			excludedScreens.Add(ScreenType.Party);
			excludedScreens.Add(ScreenType.GameSearch);

			for (int i = 0; i < _screenStack.Count; i++)
			{
				if (excludedScreens.Contains(_screenStack[i].Type))
				{
					return false;
				}
			}
			return true;
		}

		#endregion

		/// <summary>
		/// Returns the real meta network only when the NetworkLayer singleton exists and reports a
		/// meta connection; otherwise the lazily created dummy.
		/// </summary>
		private Network.IMetaNetwork MetaNetwork
		{
			get
			{
				if (MonoSingleton<Network.NetworkLayer>.Exists && MonoSingleton<Network.NetworkLayer>.Instance.IsMetaConnected)
				{
					return MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork;
				}

				if (_dummyNetwork == null)
				{
					_dummyNetwork = new Network.DummyMetaNetwork();
				}

				return _dummyNetwork;
			}
		}

		/// <summary>
		/// When already in the startup scene, Init runs at once; otherwise the level is loaded and
		/// Init waits for OnLevelWasLoaded.
		/// </summary>
		public override void Enter()
		{
			if (_context.CurrentSceneName.Equals("startup"))
			{
				Init();
			}
			else
			{
				_context.OnLevelWasLoadedEvent += OnLevelWasLoaded;
				ResourceSystem.Instance.LoadLevel("startup");
			}
		}

		/// <summary>
		/// Player data is detached first so no binding callback reaches the controllers after they
		/// are hidden and nulled below.
		/// </summary>
		public override void Exit()
		{
			UnsubscribeFromPlayerData();
			HideAllScreens();

			_screens.Clear();

			_mainMenuScreenController.RemoveScreenShowListener(HandleOnScreenShow);

			// WindowsPool and NetworkLayer are checked for existence here because Exit may run
			// when these singletons are gone.
			if (MonoSingleton<WindowsPool>.Exists)
			{
				MonoSingleton<WindowsPool>.Instance.HideWindow(_mainMenuScreenController);
				MonoSingleton<WindowsPool>.Instance.HideWindow(_backgroundController);
			}
			_context.BattleResultsStorage.StopSend();

			_mainMenuScreenController = null;
			_backgroundController = null;

			if (MonoSingleton<Network.NetworkLayer>.Exists)
			{
				MonoSingleton<Network.NetworkLayer>.Instance.StopCheckingDailyEvent();
			}
			// Closing the daily event also reports its end to statistics with a false flag.
			closeDailyEvent();
		}

		/// <summary>
		/// Loads of other scenes are ignored; the handler detaches itself once startup is current
		/// so Init runs only once per entry.
		/// </summary>
		private void OnLevelWasLoaded(string levelName)
		{
			if (_context.CurrentSceneName.Equals("startup"))
			{
				_context.OnLevelWasLoadedEvent -= OnLevelWasLoaded;
				Init();
			}
		}

		/// <summary>
		/// The background window is shown at Low priority and passed to the menu controller, so it
		/// must exist before that controller is created.
		/// </summary>
		private void Init()
		{
			_backgroundController = new GUIMainMenuBackgroundController();
			MonoSingleton<WindowsPool>.Instance.ShowWindow(_backgroundController, WindowsPriority.Low);

			_mainMenuScreenController = new GUIMainMenuScreenController(_backgroundController, ScreenType.Home);

			_mainMenuScreenController.RegisterScreenShowListener(HandleOnScreenShow);

			// Quest and friend-request indicators get the current values directly here, ahead of
			// the bindings made in SubscribeToPlayerData.
			_mainMenuScreenController.UpdateQuestsData(_context.PlayerData.HasNewQuests.Get());
			_mainMenuScreenController.UpdateFriendRequestData(_context.PlayerData.FriendsData.Get().hasUnconfirmInvite);

			SubscribeToPlayerData();

			MonoSingleton<WindowsPool>.Instance.ShowWindow(_mainMenuScreenController);

			_mainMenuScreenController.SwitchToScreen(ScreenType.Home);

			// New players only get the rename dialog; saved Facebook data, the requested screen,
			// the daily event check and battle result sending run for returning players.
			bool isNewPlayer = _context.IsNewPlayer();
			if(isNewPlayer)
			{
				ShowRenameAlert();		
			}
			else
			{
				OnEnterRegularCheck();
			}
		}

		/// <summary>
		/// Screen switches requested by the menu controller go through ShowScreen so _screenStack
		/// stays in step with what is visible.
		/// </summary>
		private void HandleOnScreenShow(ScreenType type)
		{
			ShowScreen(GetScreenForType(type));
		}

		/// <summary>
		/// Unlike MetaNetwork, the daily event check and battle result sending use the NetworkLayer
		/// singleton directly, so it must exist at this point.
		/// </summary>
		private void OnEnterRegularCheck()
		{
			if (_context.FBWrapper.HasSavedData())
			{
				_context.FBWrapper.SendSavedData();
			}

			if (_stateContext != null)
			{
				MainMenuBaseScreen screen = GetScreenForType(_stateContext.activeScreen);
				ShowScreen(screen);

				// Cleared so the requested screen is opened only on this entry and not again on
				// later ones.
				_stateContext = null;
			}

			MonoSingleton<Network.NetworkLayer>.Instance.CheckDailyEvent(_context.PlayerData, showDailyEventHandler);


			_context.BattleResultsStorage.SendBattleResults(MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork);
			TryShowFbInitialLoginRequest();
		}

		/// <summary>
		/// Shown only while IsFirstFBRequestDidShow is false and at least one battle has been
		/// started; notifications are requested at the same moment.
		/// </summary>
		private void TryShowFbInitialLoginRequest()
		{
			if (!_context.PlayerData.IsFirstFBRequestDidShow.Get() && _context.PlayerData.StartedBattlesCount.Get() > 0)
			{
				_context.HandlerFirstFBRequestShow();
				_context.PushNotificationManager.RequestNotifications();
				_context.FBWrapper.ShowLoginRequest(true);
			}
		}

		/// <summary>
		/// A null screen, which GetScreenForType returns for unsupported types, is ignored; Init
		/// runs on every show, before Show.
		/// </summary>
		private void ShowScreen(MainMenuBaseScreen screen)
		{
			if(screen != null)
			{
				if(!screen.IsScreenModal)
				{
					HideAllScreens();
				}
				screen.Init();
				screen.Show();
				_screenStack.Add(screen);
			}
		}

		/// <summary>
		/// Parameters are applied after Init and before Show, so the screen is displayed with them
		/// already in place.
		/// </summary>
		private void ShowScreen<T>(MainMenuBaseScreen screen, T parameters)
		{
			if(screen != null)
			{
				if(!screen.IsScreenModal)
				{
					HideAllScreens();
				}
				screen.Init();
				screen.SetupParameters(parameters);
				screen.Show();
				_screenStack.Add(screen);
			}
		}

		/// <summary>
		/// Hides every stacked screen in show order and then empties the stack.
		/// </summary>
		private void HideAllScreens()
		{
			for (int i = 0, count = _screenStack.Count; i < count; i++)
			{
				_screenStack[i].Hide();
			}
			_screenStack.Clear();
		}

		/// <summary>
		/// Returns the cached screen for the type or creates and caches a new one. Types without a
		/// case show a "section locked" warning at Blocker priority and return null without
		/// caching, so the alert appears again on every request.
		/// </summary>
		private MainMenuBaseScreen GetScreenForType(ScreenType type)
		{
			MainMenuBaseScreen screen = null;

			for (int i = 0; i < _screens.Count; i++)
			{
				if (_screens[i].Type == type)
				{
					screen = _screens[i];
					break;
				}
			}

			if (screen == null)
			{
				GUIAlertController alert;
				switch (type)
				{
					case ScreenType.Home:
						screen = new MainMenuHomeScreen(this, this);
						break;
					case ScreenType.HeroRoster:
						screen = new MainMenuHeroRosterScreen(this, this);
						break;
					case ScreenType.HeroInfo:
						screen = new MainMenuHeroInfoScreen(this, this);
						break;
					case ScreenType.Settings:
						screen = new MainMenuSettingsScreen(this, this);
						break;
					case ScreenType.Powers:
						screen = new MainMenuPowersScreen(this, this);
						break;
					case ScreenType.Quests:
						screen = new MainMenuQuestsScreen(this, this);
						break;
					case ScreenType.GameSearch:
						screen = new MainMenuGameSearchScreen(this, this);
						break;
					case ScreenType.Friends:
						screen = new MainMenuFriendsScreen(this, this);
						break;
					case ScreenType.FindFriend:
						screen = new MainMenuFindFriendScreen(this, this);
						break;
					case ScreenType.Party:
						screen = new MainMenuPartyScreen(this, this);
						break;
					case ScreenType.InviteFBFriends:
						screen = new MainMenuInviteFBFriendsScreen(this, this);
						break;
					default:
						alert = GUIAlertController.CreateWarningAlert(
							ScriptLocalization.warnings.section_locked_title,
							ScriptLocalization.warnings.section_locked_text,
							I2.Loc.ScriptLocalization.common.ok_button_text
						);
						MonoSingleton<WindowsPool>.Instance.ShowWindow(alert, WindowsPriority.Blocker);
						break;
				}

				if (screen != null)
				{
					_screens.Add(screen);
				}
			}

			return screen;
		}

		/// <summary>
		/// The dialog is prefilled with the current player name, and a beginNickRename statistic
		/// event is sent.
		/// </summary>
		private void ShowRenameAlert()
		{
			_enterNameDialog = new GUIMsgBoxInputController(null, WindowType.MsgboxInput);
			MonoSingleton<WindowsPool>.Instance.ShowWindow(_enterNameDialog, WindowsPriority.Blocker);

			_enterNameDialog.Setup(
				ScriptLocalization.Get("setup_name_dialog/enter_name_title"),
				ScriptLocalization.Get("setup_name_dialog/enter_name_text"),
				_context.PlayerData.CommonData.Get().PlayerName);
			_enterNameDialog.OnConfirmClicked += OnChangeNameConfirmed;

			var rData = new Dictionary<string, object>();
			_context.StatisticProv.CommonStatistic.SendEvent(
				"beginNickRename",
				rData,
				StatisticExtraDataFlags.PlayerId | 
				StatisticExtraDataFlags.PlayerName | 
				StatisticExtraDataFlags.SessionOrderId);
		}

		/// <summary>
		/// Name must be 3 to 12 characters, each a letter or digit by char.IsLetterOrDigit, so "ab"
		/// fails on length and "ab_c" on symbol. Each local failure keeps the dialog open with a
		/// message and sends endNickRename with status false.
		/// </summary>
		private void OnChangeNameConfirmed(string newName)
		{
			var rData = new Dictionary<string, object>
			{
				{ "playerName", newName },
				{ "oldValue", _context.PlayerData.CommonData.Get().PlayerName },
				{ "status", false }
			};

			if (newName.Length < 3 ||
				newName.Length > 12)
			{
				_enterNameDialog.SetMessage(
					ScriptLocalization.Get("setup_name_dialog/enter_name_title"),
					ScriptLocalization.Get("setup_name_dialog/name_invalid_length"));
				
				_context.StatisticProv.CommonStatistic.SendEvent(
					"endNickRename",
					rData,
					StatisticExtraDataFlags.PlayerId | 
					StatisticExtraDataFlags.SessionOrderId);

				return;
			}

			for (int i = 0; i < newName.Length; i++)
			{
				if (!char.IsLetterOrDigit(newName, i))
				{
					_enterNameDialog.SetMessage(
						ScriptLocalization.Get("setup_name_dialog/enter_name_title"),
						ScriptLocalization.Get("setup_name_dialog/name_invalid_symbol"));
					
					_context.StatisticProv.CommonStatistic.SendEvent(
						"endNickRename",
						rData,
						StatisticExtraDataFlags.PlayerId | 
						StatisticExtraDataFlags.SessionOrderId);
					
					return;
				}
			}

			// Only names that pass both local checks are sent to the server for the final
			// decision.
			var request = new Shared.Protocol.PlayerNameRequest(newName);

			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork
				.SendQuery(Common.MetaGame.MetaCommand.COMMON, (byte)Shared.Protocol.MetaMethod.UPDATE_PLAYER_NAME, request, this)
				.ResponseHandler(msg =>
					{
						Log.i("PlayerRename; response = {0}", msg.ResponseState);

						// Only OK closes the dialog and finishes first launch; known and unknown
						// errors keep it open with a message.
						switch (msg.ResponseState)
						{
							case Common.MetaGame.Error.PlayerAlreadyExists:
								_enterNameDialog.SetMessage(
									I2.Loc.ScriptLocalization.errors.player_already_exists_title,
									I2.Loc.ScriptLocalization.errors.player_already_exists_text);
								break;
							case Common.MetaGame.Error.PlayerIncorrectName:
								_enterNameDialog.SetMessage(
									I2.Loc.ScriptLocalization.errors.player_incorrect_name_title,
									I2.Loc.ScriptLocalization.errors.player_incorrect_name_text);
								break;
							case Common.MetaGame.Error.OK:
								MonoSingleton<WindowsPool>.Instance.HideWindow(_enterNameDialog);
								FirstLaunchComplete(newName);
								break;
							default:
								_enterNameDialog.SetMessage(
									I2.Loc.ScriptLocalization.errors.player_incorrect_name_title,
									I2.Loc.ScriptLocalization.errors.player_incorrect_name_text);
								break;
						}

						// The recorded status follows the response's IsOk, and endNickRename is
						// sent after every response.
						rData["status"] = msg.IsOk;
						
						_context.StatisticProv.CommonStatistic.SendEvent(
							"endNickRename",
							rData,
							StatisticExtraDataFlags.PlayerId | 
							StatisticExtraDataFlags.SessionOrderId);
					});
		}

		/// <summary>
		/// Registers the new name with the support service and sets up the Home screen, created if
		/// not cached yet, to show the tutorial.
		/// </summary>
		private void FirstLaunchComplete(string name)
		{
			SetSupportServiceVisitorInfo(name);

			HomeContext parameters = new HomeContext()
			{
				isTutorialShow = true
			};

			MainMenuHomeScreen homeScreen = GetScreenForType(ScreenType.Home) as MainMenuHomeScreen;
			homeScreen.SetupParameters(parameters);
		}

		private void OnCommonDataUpdate(CommonData data)
		{
			_mainMenuScreenController.SetupPlayerInfo(data.PlayerName, data.PlayerLevel, null);
			_mainMenuScreenController.UpdateCurrencies(data.UncomBalance, data.RareBalance);
		}

		private void OnQuestsDataChanged(bool hasNewQuests)
		{
			_mainMenuScreenController.UpdateQuestsData(hasNewQuests);
		}

		private void OnFriendsDataChanged(FriendsData data)
		{
			_mainMenuScreenController.UpdateFriendRequestData(data.hasUnconfirmInvite);
		}

		private void SubscribeToPlayerData()
		{
			// Detaching first means a repeated call replaces the handlers instead of binding them
			// twice.
			UnsubscribeFromPlayerData();

			_context.PlayerData.CommonData.Bind(OnCommonDataUpdate, true);
			_context.PlayerData.HasNewQuests.Bind(OnQuestsDataChanged);
			_context.PlayerData.FriendsData.Bind(OnFriendsDataChanged);
		}

		private void UnsubscribeFromPlayerData()
		{
			_context.PlayerData.CommonData.Detach(OnCommonDataUpdate);
			_context.PlayerData.HasNewQuests.Detach(OnQuestsDataChanged);
			_context.PlayerData.FriendsData.Detach(OnFriendsDataChanged);
		}

		/// <summary>
		/// Visitor name is the player name followed by the player ID in parentheses, e.g. "Hero1"
		/// with ID 42 gives "Hero1(42)".
		/// </summary>
		private void SetSupportServiceVisitorInfo(string newName)
		{
			var strBuilder = new System.Text.StringBuilder();
			strBuilder.Append(newName);
			strBuilder.Append("(");
			strBuilder.Append(_context.PlayerData.PlayerID.Get().ToString());
			strBuilder.Append(")");

			_context.SupportService.SetVisitorsInfo(
				strBuilder.ToString(),
				string.Empty,
				string.Empty);
		}

		/// <summary>
		/// While a controller is open it is reused and shown again at High priority; each call
		/// starts a daily event statistic with the event's tag.
		/// </summary>
		private void showDailyEventHandler(DailyEvent.DailyEventData dailyEvent, Texture image)
		{
			Log.d("DAILY EVENT DATA: {0} {1}", dailyEvent.ImageFilename, image);

			if (_dailyEventController == null)
			{
				_dailyEventController = new DailyEventController(dailyEvent, image);
				_dailyEventController.OnClose = closeDailyEvent;
				_dailyEventController.OnBeforeOpenUrl = beforeOpenUrl;
			}

			MonoSingleton<WindowsPool>.Instance.ShowWindow(_dailyEventController, WindowsPriority.High);

			_context.StatisticProv.UiStatistic.BeginDailyEvent(dailyEvent.StatisticTag);
		}

		/// <summary>
		/// Does nothing when no daily event is open; otherwise hides it if the pool still exists
		/// and reports its end with a false flag.
		/// </summary>
		private void closeDailyEvent()
		{
			if (_dailyEventController != null)
			{
				if (MonoSingleton<WindowsPool>.Exists)
				{
					MonoSingleton<WindowsPool>.Instance.HideWindow(_dailyEventController);
				}
				_context.StatisticProv.UiStatistic.EndDailyEvent(_dailyEventController.Tag, false);
				_dailyEventController = null;
			}
		}

		/// <summary>
		/// Reports the event's end with a true flag before a link is opened, in contrast to the
		/// false flag sent on close.
		/// </summary>
		private void beforeOpenUrl(string tag)
		{
			_context.StatisticProv.UiStatistic.EndDailyEvent(tag, true);
		}
	}
}
