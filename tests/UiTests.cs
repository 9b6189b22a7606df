using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Client;
using Client.CoreLoop;
using Client.UI;
using Shared.Meta;
using Services.Statistic;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Builds a window's view as its prefab would hold it: a GameObject with the view class, and a
	/// child object for each serialized field of a component or GameObject type, wired into the field
	/// and built the same way in turn. Arrays get one element unless a count is given by field name.
	/// </summary>
	static class UiViews
	{
		const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		class NoStatistic : IAssetStatistic
		{
			public void BeginBundleLoad(bool fromInet, string name, bool isWiFi)
			{
			}

			public void EndBundleLoad(bool status, bool fromInet, string name, bool isWiFi, ulong sizeInBytes, float progress)
			{
			}
		}

		/// <summary>
		/// A fresh engine, and the resource system the controllers load their icons through.
		/// </summary>
		public static void Engine()
		{
			EngineLoop.Reset();
			PlayerPrefs.DeleteAll();
			// The bundle manager is a process-wide singleton: a fresh one, as at start-up.
			typeof(AssetBundles.AssetBundlesManager).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
			ResourceSystem.Initialize(null, new NoStatistic());
		}

		/// <summary>
		/// Opens a game scene as the game does, and puts into it what the player does: the scene's
		/// shipped root UI panel with its windows.
		/// </summary>
		public static void Scene(string name)
		{
			UnityEngine.SceneManagement.SceneManager.LoadScene(name);
			UnityPlayer.Player.AddScenePrefab(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
		}

		public static void StepUntil(Func<bool> done, int seconds = 20)
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
				EngineLoop.Step(0.02f);
				System.Threading.Thread.Sleep(2);
			}
		}

		/// <summary>
		/// The resource system with the shipped bundles of the START ball (a new player's) loaded
		/// from the streaming assets.
		/// </summary>
		public static void LoadBundles()
		{
			StepUntil(() => ResourceSystem.Instance.IsReady);
			bool loaded = false;
			ResourceSystem.Instance.LoadBundleBall("START", () => loaded = true);
			StepUntil(() => loaded);
		}

		public static T Field<T>(object owner, string name)
		{
			for (Type t = owner.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo field = t.GetField(name, DeclaredFields);
				if (field != null)
					return (T)field.GetValue(owner);
			}
			throw new ArgumentException(name);
		}

		/// <summary>
		/// A tap as the event system delivers it: only an active, interactable button calls its
		/// listeners, and an exception of a listener is logged, as the engine logs it.
		/// </summary>
		public static void Click(Component button)
		{
			try
			{
				button.GetComponent<Button>().OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>A finger put on a slider's middle and moved dx along it, handed to each handler on its object the slider's own first, as the player hands them on.</summary>
		public static void Slide(Component slider, float dx)
		{
			RectTransform rect = (RectTransform)slider.transform;
			Vector2 at = rect.TransformPoint(rect.rect.center);
			var e = new PointerEventData(null) { button = PointerEventData.InputButton.Left, position = at, pressPosition = at };
			foreach (IPointerDownHandler handler in slider.GetComponents<IPointerDownHandler>().OrderBy(h => h is Slider ? 0 : 1))
				handler.OnPointerDown(e);
			e.position = at + new Vector2(dx, 0f);
			foreach (IDragHandler handler in slider.GetComponents<IDragHandler>().OrderBy(h => h is Slider ? 0 : 1))
				handler.OnDrag(e);
		}
	}

	/// <summary>
	/// The core loop as MonoCoreLoop runs it, from the start against the server stand-in on free
	/// ports. Each scene the states load holds its shipped root UI panel with its windows, put in as
	/// the player does; a run is not done before the engine sends the loaded-level message.
	/// </summary>
	sealed class CoreLoopRun : IDisposable
	{
		public readonly GameServer.Server Server;
		public readonly CoreLoopStateMachine Machine;
		readonly MonoCoreLoop mLoop;

		public CoreLoopRun()
		{
			UiViews.Engine();
			PlayerPrefs.DeleteAll();
			Server = new GameServer.Server(FreePort(), 0, 0);
			Server.Start();
			// The player starts in the game's start scene, as the README's run does.
			UnityEngine.SceneManagement.SceneManager.SetActiveScenePath("Assets/Scenes/startup.unity");
			UnityPlayer.Player.AddScenePrefab(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
			UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
			mLoop = new GameObject("MonoCoreLoop").AddComponent<MonoCoreLoop>();
			typeof(MonoCoreLoop).GetMethod("Init", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mLoop, null);
			Machine = (CoreLoopStateMachine)typeof(MonoCoreLoop).GetField("_coreLoopSM", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(mLoop);
			// The config's auth server is the one the README starts; the test's is on a free port.
			MonoSingleton<HttpClient.HttpClient>.Instance.SetUrlRoot("http://127.0.0.1:" + Server.HttpPort + "/");
		}

		readonly Queue<string> mLoadedScenes = new Queue<string>();

		/// <summary>
		/// The next step sends the loaded-level message; the run is not done before it.
		/// </summary>
		void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
		{
			// The scene's shipped root panel with its windows, as the player puts it in.
			UnityPlayer.Player.AddScenePrefab(scene);
			mLoadedScenes.Enqueue(scene.name);
		}

		public void StepUntil(Func<bool> done, int seconds = 30)
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (true)
			{
				bool loaded = mLoadedScenes.Count > 0;
				mLoadedScenes.Clear();
				if (!loaded && done())
					return;
				Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
				EngineLoop.Step(0.02f);
				System.Threading.Thread.Sleep(2);
			}
		}

		public GameServer.Player Me
		{
			get { return Server.Players.ById(Machine.PlayerData.PlayerID.Get()); }
		}

		public void StepUntil(CoreLoopState state)
		{
			StepUntil(() => Machine.CurrentStateType.Equals(state));
		}

		public void Dispose()
		{
			UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
			if (Network.NetworkLayer.Exists)
				Network.NetworkLayer.Instance.CloseAllConnections();
			Server.Stop();
		}

		static int FreePort()
		{
			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	public class UiTests
	{
		[Fact]
		public void ErrorAlertShowsItsTextAndItsButtonHidesItAndCallsBack()
		{
			UiViews.Engine();
			UiViews.Scene("startup");
			UiViews.LoadBundles();

			int calls = 0;
			GUIAlertController alert = GUIAlertController.CreateErrorAlert("Connection lost", "Try again later", "Retry", () => calls++);
			WindowsPool.Instance.ShowWindow(alert, UISystem.Constants.WindowsPriority.Blocker);
			EngineLoop.Step(0.02f);
			GUIAlertView view = UnityEngine.Object.FindObjectOfType<GUIAlertView>();

			Assert.True(view.gameObject.activeSelf);
			Assert.Contains(alert, WindowsPool.Instance.GetAllActiveWindows());
			Assert.Equal("<color=#ffa5ac>Connection lost</color>:Try again later", alert.ToString());
			Assert.Equal("Retry", UiViews.Field<TextMeshProUGUI>(view, "_lblCancelButton").text);

			UiViews.Click(UiViews.Field<UIButtonView>(view, "_btnCancel"));
			Assert.Equal(1, calls);
			Assert.False(view.gameObject.activeSelf);
			Assert.DoesNotContain(alert, WindowsPool.Instance.GetAllActiveWindows());

			UiViews.Click(UiViews.Field<UIButtonView>(view, "_btnCancel"));
			Assert.Equal(1, calls);
		}
	
		/// <summary>
		/// The lobby as the core loop enters it for an async PvP battle: its scene loads, the hero
		/// select screen lists the heroes, three taps fill the team and unlock the ready button, and
		/// ready goes to BattleLoading with the three heroes.
		/// </summary>
		[Fact]
		public void HeroSelectPicksThreeHeroesAndGoesToBattleLoading()
		{
			UiViews.Engine();
			UiViews.LoadBundles();
			var sm = new CoreLoopStateMachine(new SheduledTaskQueue());
			sm.StatisticProv = new Statistic(sm.PlayerData);
			sm.SummonersPower = ResourceSystem.LoadSummonersPowerData();
			var playerData = (Client.CoreLoop.PlayerData)sm.PlayerData;
			playerData.commonData.Set(new CommonData { PlayerName = "Tester", PlayerLevel = 1 });
			playerData.heroesPowersSet.Set(new HeroesPowers());
			var lobby = new LobbyState(sm);
			sm.AddState(CoreLoopState.Lobby, lobby);
			sm.AddState(CoreLoopState.BattleLoading, new BattleLoadingState(sm));
			sm.SwitchStateWithParameters(CoreLoopState.Lobby, new LobbyContext { Type = BattleType.ASYNC_PVP, SceneName = "BattleScene_3x3" });
			Assert.Equal("__Lobby", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

			UnityPlayer.Player.AddScenePrefab(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
			sm.OnLevelWasLoaded("__Lobby");
			EngineLoop.Step(0.02f);

			GUISelectHeroScreenView view = UnityEngine.Object.FindObjectOfType<GUISelectHeroScreenView>();
			LobbyHeroScrollView list = UiViews.Field<LobbyHeroScrollView>(view, "_heroesScrollView");
			LobbyCell[] cells = UiViews.Field<ScrollRect>(list, "_scroll").content.GetComponentsInChildren<LobbyCell>();
			Assert.True(cells.Length >= 3);
			Assert.False(view.BtnContinue.Enable);
			for (int i = 0; i < 3; i++)
				((IPointerDownHandler)cells[i]).OnPointerDown(new PointerEventData(null));
			Assert.True(view.BtnContinue.Enable);

			UiViews.Click(view.BtnContinue);
			Assert.Equal(CoreLoopState.BattleLoading, sm.CurrentStateType);
			var selected = (LobbyContext)typeof(LobbyState).GetField("_stateContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(lobby);
			Assert.Equal(new[] { cells[0].CellData.DescriptionId, cells[1].CellData.DescriptionId, cells[2].CellData.DescriptionId },
				selected.SelectedHeroes.Heroes.ConvertAll(hero => hero.HeroId).ToArray());
		}
	
		/// <summary>
		/// The main menu as the core loop enters it in the start scene (a returning player, no meta
		/// connection): the home screen's async card leads to the lobby of an async PvP battle, and
		/// its campaign card (a release build) to the lobby of the PvE mission.
		/// </summary>
		[Fact]
		public void HomeScreenAsyncAndCampaignCardsLeadToTheLobbyOfThatBattle()
		{
			foreach (bool campaign in new[] { false, true })
			{
				UiViews.Engine();
				var sm = new CoreLoopStateMachine(new SheduledTaskQueue());
				// The services as InitState sets them up (outside a game scene it goes no further).
				sm.AddState(CoreLoopState.Init, new InitState(sm));
				sm.SetStartState(CoreLoopState.Init);
				UiViews.LoadBundles();
				((Client.CoreLoop.PlayerData)sm.PlayerData).commonData.Set(new CommonData { PlayerName = "Tester", PlayerLevel = 1 });
				var lobby = new LobbyState(sm);
				sm.AddState(CoreLoopState.MainMenu, new MainMenuState(sm));
				sm.AddState(CoreLoopState.Lobby, lobby);
				UiViews.Scene("startup");
				sm.OnLevelWasLoaded("startup");
				sm.SwitchState(CoreLoopState.MainMenu);
				EngineLoop.Step(0.02f);
				GUIMenuHomeScreenView home = UnityEngine.Object.FindObjectOfType<GUIMenuHomeScreenView>();

				UiViews.Click(campaign ? home.BtnMainmenuToCampaign : home.BtnMainmenuToASync);
				Assert.Equal(CoreLoopState.Lobby, sm.CurrentStateType);
				var context = (LobbyContext)typeof(LobbyState).GetField("_stateContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(lobby);
				Assert.Equal(campaign ? BattleType.AsyncPVE : BattleType.AsyncPVP, context.Type);
				Assert.Equal(campaign ? "BattleScene_a1e4_S1_SpaceBase_D" : "BattleScene_3x3", context.SceneName);
			}
		}
		/// <summary>
		/// A developers' build's debug panels start hidden and open on their buttons: the home screen's holds
		/// the Polygon buttons and hides on its own tap; the settings' meta cheat panel holds the preset
		/// buttons, whose tap puts the cheat it maps in the panel's line.
		/// </summary>
		[Fact]
		public void DebugPanelsStartHiddenAndOpenOnTheirButtons()
		{
			UiViews.Engine();
			var sm = new CoreLoopStateMachine(new SheduledTaskQueue());
			sm.AddState(CoreLoopState.Init, new InitState(sm));
			sm.SetStartState(CoreLoopState.Init);
			UiViews.LoadBundles();
			((Client.CoreLoop.PlayerData)sm.PlayerData).commonData.Set(new CommonData { PlayerName = "Tester", PlayerLevel = 1 });
			sm.AddState(CoreLoopState.MainMenu, new MainMenuState(sm));
			var developersBuild = (BindType<bool>)Director.Instance.GameConfig.DevelopersBuild;
			bool wasDevelopersBuild = developersBuild.Get();
			developersBuild.Set(true);
			try
			{
				UiViews.Scene("startup");
				sm.OnLevelWasLoaded("startup");
				sm.SwitchState(CoreLoopState.MainMenu);
				EngineLoop.Step(0.02f);
				GUIMenuHomeScreenView home = UnityEngine.Object.FindObjectOfType<GUIMenuHomeScreenView>();
				Assert.False(home.BtnMainmenuToPolygon.gameObject.activeInHierarchy);
				UiViews.Click(home.BtnShowDebugPanel);
				Assert.True(home.BtnMainmenuToPolygon.gameObject.activeInHierarchy && home.BtnMainmenuToDesignerPolygon.gameObject.activeInHierarchy);
				UiViews.Click(home.BtnDebugPanel);
				Assert.False(home.BtnMainmenuToPolygon.gameObject.activeInHierarchy);

				UiViews.Click(UnityEngine.Object.FindObjectOfType<GUIMainMenuScreenView>().GetButtonForType(MainMenuButtonType.Settings));
				GUISettingsScreenView settings = UnityEngine.Object.FindObjectOfType<GUISettingsScreenView>();
				Assert.False(settings.CheatsPanel.gameObject.activeSelf);
				UiViews.Click(settings.BtnShowCheatPanel);
				EngineLoop.Step(0.02f);
				FastCheat uncom = settings.CheatsPanel.GetComponentsInChildren<FastCheat>().Single(c => c.Name == "Uncom");
				UiViews.Click(uncom);
				Assert.Equal("adduncom 100", settings.CheatsPanel.InputField.text);
			}
			finally
			{
				developersBuild.Set(wasDevelopersBuild);
			}
		}

		/// <summary>
		/// A new player enters the main menu with the rename dialog: a 2-letter name is refused
		/// there, and a 3-12 letter/digit name goes to the meta stand-in, which takes it.
		/// </summary>
		[Fact]
		public void RenameDialogRefusesTwoLettersAndSendsAValidNameToTheMeta()
		{
			MsgBoxInputView dialog = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<MsgBoxInputView>()) != null);
				InputField input = UiViews.Field<InputField>(dialog, "_inputField");
				TextMeshProUGUI message = UiViews.Field<TextMeshProUGUI>(dialog, "_message");

				input.text = "Ab";
				UiViews.Click(UiViews.Field<Button>(dialog, "_confirmButton"));
				Assert.Equal(I2.Loc.ScriptLocalization.Get("setup_name_dialog/name_invalid_length"), message.text);
				Assert.True(dialog.gameObject.activeSelf);

				input.text = "Hero42";
				UiViews.Click(UiViews.Field<Button>(dialog, "_confirmButton"));
				run.StepUntil(() => !dialog.gameObject.activeSelf);
				Assert.Contains(run.Server.Players.All(), player => player.Name == "Hero42");
			}
		}
		
		/// <summary>
		/// The friends screen opened from the main menu's bar (its title in the header) lists what the meta stand-in answers:
		/// the request the player received first, with its accept button, then the friend; the
		/// accept confirms the friendship on the meta.
		/// </summary>
		[Fact]
		public void FriendsScreenFillsFromTheMetasFriendList()
		{
			GUIMainMenuScreenView menu = null;
			FriendsView friends = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => (menu = UnityEngine.Object.FindObjectOfType<GUIMainMenuScreenView>()) != null);
				GameServer.Player friend, asking;
				lock (run.Server.Players.Sync)
				{
					friend = run.Server.Players.CreateGuest("friend-device", run.Server.Catalog);
					friend.Name = "Friend";
					asking = run.Server.Players.CreateGuest("asking-device", run.Server.Catalog);
					asking.Name = "Asking";
					run.Me.Friends[friend.Id] = friend.Friends[run.Me.Id] = Shared.Protocol.FriendRequestStatus.Confirmed;
					run.Me.Friends[asking.Id] = Shared.Protocol.FriendRequestStatus.Incoming;
					asking.Friends[run.Me.Id] = Shared.Protocol.FriendRequestStatus.Outgoing;
				}

				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Friends));
				run.StepUntil(() => (friends = UnityEngine.Object.FindObjectOfType<FriendsView>()) != null);
				Assert.Equal("Friends", UiViews.Field<TextMeshProUGUI>(menu.header, "_lblHeader").text);
				ScrollRect list = UiViews.Field<ScrollRect>(UiViews.Field<FriendScrollView>(friends, "_scroll"), "_scroll");
				run.StepUntil(() => list.content.GetComponentsInChildren<FriendCell>().Length == 2);
				FriendCell[] cells = list.content.GetComponentsInChildren<FriendCell>();
				Assert.Equal("Asking", UiViews.Field<TextMeshProUGUI>(cells[0], "_lblPlayerName").text);
				Assert.True(UiViews.Field<UIButtonView>(cells[0], "_btnAccept").gameObject.activeSelf);
				Assert.Equal("Friend", UiViews.Field<TextMeshProUGUI>(cells[1], "_lblPlayerName").text);
				Assert.False(UiViews.Field<UIButtonView>(cells[1], "_btnAccept").gameObject.activeSelf);

				UiViews.Click(UiViews.Field<UIButtonView>(cells[0], "_btnAccept"));
				run.StepUntil(() => run.Me.Friends[asking.Id] == Shared.Protocol.FriendRequestStatus.Confirmed);
			}
		}
	
		/// <summary>
		/// The quests screen opened from the main menu's bar (its title in the header) lists the meta's daily slots of the
		/// shipped quests, each at 0.
		/// </summary>
		[Fact]
		public void QuestsScreenFillsFromTheMetasSlots()
		{
			GUIMainMenuScreenView menu = null;
			Client.UI.Quests.GUIQuestsView quests = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => (menu = UnityEngine.Object.FindObjectOfType<GUIMainMenuScreenView>()) != null);
				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Quests));
				run.StepUntil(() => (quests = UnityEngine.Object.FindObjectOfType<Client.UI.Quests.GUIQuestsView>()) != null && quests.gameObject.activeSelf && !quests.StatusLabel.gameObject.activeSelf);

				Assert.True(quests.ScrollView.gameObject.activeSelf);
				Assert.Equal("Daily quests", UiViews.Field<TextMeshProUGUI>(menu.header, "_lblHeader").text);
				var slots = UiViews.Field<ScrollRect>(quests.ScrollView, "_scroll").content.GetComponentsInChildren<Client.UI.Quests.GUIQuestSlot>();
				Assert.Equal(new[] { "Daily victory", "Hero training" }, slots.Select(s => UiViews.Field<TextMeshProUGUI>(s, "titleLabel").text));
				Assert.Equal("0/3", UiViews.Field<TextMeshProUGUI>(slots[0], "progressBarLabel").text);
			}
		}
	
		/// <summary>
		/// After an async battle the meta stand-in saves its result and answers the rewards; the
		/// rewards screen the core loop opens shows them (base and win uncommon in one slot, the hero's
		/// experience), and its button returns to the main menu, whose header shows the currencies won.
		/// </summary>
		[Fact]
		public void RewardsScreenShowsTheSavedBattlesRewardsAndReturnsToTheMenu()
		{
			GUIBattleRewardsView rewards = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(CoreLoopState.MainMenu);
				short hero = run.Me.Heroes.Keys.First();
				int uncom = run.Me.Balance.UncomValue, rare = run.Me.Balance.RareValue;
				Shared.Protocol.SaveAsyncBattleResultResponse saved = null;
				var win = new Shared.Meta.BattlePlayerResult { PlayerId = run.Me.Id, ResultType = Shared.Meta.BattleResultType.Win, HeroDescriptionId = hero };
				Network.NetworkLayer.Instance.MetaNetwork.SendQuery(Common.MetaGame.MetaCommand.Game, (byte)Common.MetaGame.ArenaMessages.SAVE_ASYNC_BATTLE_RESULT,
					new Shared.Protocol.SaveAsyncBattleResultRequest(BattleType.AsyncPVP, new[] { win }), run.Machine)
					.ResponseHandler(msg => saved = (Shared.Protocol.SaveAsyncBattleResultResponse)msg.ResponseData);
				run.StepUntil(() => saved != null);
				Func<Shared.Protocol.Rewards.RewardType, short, int> sum = (type, subtype) => saved.Rewards.BaseRewards.Concat(saved.Rewards.WinRewards).Where(x => x.Type == type && x.Subtype == subtype).Sum(x => x.Value);
				int won = sum(Shared.Protocol.Rewards.RewardType.Resources, (short)Shared.Protocol.Rewards.RewardResourcesSubtype.Uncom);
				int wonRare = sum(Shared.Protocol.Rewards.RewardType.Resources, (short)Shared.Protocol.Rewards.RewardResourcesSubtype.Rare);
				int experience = sum(Shared.Protocol.Rewards.RewardType.HeroExperience, hero);
				Assert.True(won > 0 && wonRare > 0 && experience > 0);
				run.Machine.lastBattleRewardsResponse = saved.Rewards;
				run.Machine.SwitchState(CoreLoopState.BattleRewards);
				run.StepUntil(() => (rewards = UnityEngine.Object.FindObjectOfType<GUIBattleRewardsView>()) != null);

				SmallRewardSlot uncomSlot = UiViews.Field<SmallRewardSlot[]>(rewards, "currencyRewardSlots")[0];
				Assert.True(uncomSlot.gameObject.activeSelf);
				Assert.Equal(won.ToString(), UiViews.Field<TMPro.TextMeshProUGUI>(uncomSlot, "quantityLabel").text);
				Client.UI.Quests.ExperienceRewardSlot heroSlot = UiViews.Field<Client.UI.Quests.ExperienceRewardSlot[]>(rewards, "experienceRewardSlots")[0];
				Assert.Equal(string.Format("+{0}xp", experience), UiViews.Field<TMPro.TextMeshProUGUI>(heroSlot, "experienceLabel").text);

				UiViews.Click(rewards.ProceedButton);
				run.StepUntil(CoreLoopState.MainMenu);
				GUIHeaderView header = null;
				run.StepUntil(() => (header = UnityEngine.Object.FindObjectOfType<GUIHeaderView>()) != null);
				Assert.Equal((uncom + won).ToString(), UiViews.Field<TextMeshProUGUI>(header, "_lblUncomCurrency").text);
				Assert.Equal((rare + wonRare).ToString(), UiViews.Field<TextMeshProUGUI>(header, "_lblRareCurrency").text);
			}
		}
	
		/// <summary>
		/// The home screen's quick card opens the matchmaking search of a synchronous battle: the
		/// search window shows the meta's average wait and the meta queues the player; a developer
		/// build's force start makes the match at once, and the accepted match leads to the sync lobby.
		/// </summary>
		[Fact]
		public void HomeScreenQuickCardSearchesTheSynchronousBattleAndLeadsToItsLobby()
		{
			GUIMenuHomeScreenView home = null;
			GUIMatchMakingView search = null;
			GUIAcceptBattleView accept = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => (home = UnityEngine.Object.FindObjectOfType<GUIMenuHomeScreenView>()) != null);
				Assert.Null(run.Me.Lobby);
				// A developer build's search window has the force start (the config outlives the test).
				var developersBuild = (BindType<bool>)Director.Instance.GameConfig.DevelopersBuild;
				bool wasDevelopersBuild = developersBuild.Get();
				developersBuild.Set(true);
				try
				{
					UiViews.Click(home.BtnMainmenuToSyncSolo);
					run.StepUntil(() => run.Me.Lobby != null && (search = UnityEngine.Object.FindObjectOfType<GUIMatchMakingView>()) != null);
					Assert.Equal(CoreLoopState.MainMenu, run.Machine.CurrentStateType);
					Assert.Equal(Shared.Battle.BattleScriptType.pvp, run.Me.Lobby.Type);
					// The meta's matchmaking figures: the queue's average wait (not timed by the stand-in).
					run.StepUntil(() => UiViews.Field<TextMeshProUGUI>(search, "_lblAvgWaitingTime").text == "00 : 00");

					UiViews.Click(UiViews.Field<UIButtonView>(search, "_btnForceStart"));
					run.StepUntil(() => (accept = UnityEngine.Object.FindObjectOfType<GUIAcceptBattleView>()) != null);
					UiViews.Click(UiViews.Field<UIButtonView>(accept, "_btnAccept"));
					run.StepUntil(() => UnityEngine.Object.FindObjectOfType<GUISelectHeroScreenView>() != null);
					Assert.Equal(CoreLoopState.SyncLobby, run.Machine.CurrentStateType);
					Assert.Equal(Shared.Protocol.JoinBattleState.State.WaitAcceptHeroes, run.Me.Lobby.State);
				}
				finally
				{
					developersBuild.Set(wasDevelopersBuild);
				}
			}
		}
}
}
