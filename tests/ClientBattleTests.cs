using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Client;
using Client.Battle;
using Client.Control;
using Client.Control.Gesture;
using Client.Visual;
using Network.Client;
using Services.Statistic;
using Shared;
using Shared.Battle;
using Shared.Meta;
using Shared.Protocol;
using Common.MetaGame;
using Network.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Shared.Battle.Common;

namespace Tests
{
	public class ClientBattleTests : IDisposable
	{
		/// <summary>
		/// The bundles a battle loads stay with the process-wide bundle manager; the next test gets
		/// a fresh one, as a fresh start of the game would.
		/// </summary>
		public void Dispose()
		{
			typeof(AssetBundles.AssetBundlesManager).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
		}

		class NoStatistic : IBattleStatistic
		{
			public void BeginBattle(PlayerData player, BattleType type, long battleId, int teamId, Descriptions AllDescriptions, SummonersPowerDescriptions summonersPower, INetworkStatDataProvider statData) { }
			public void EndSyncBattle(PlayerData player, long playerId, BattleResult result, BattleType type, Descriptions AllDescriptions, SummonersPowerDescriptions summonersPower) { }
			public void EndAsyncBattle(PlayerData player, long playerId, BattleResult result, BattleType type, Descriptions AllDescriptions, SummonersPowerDescriptions summonersPower) { }
			public void SendQualityStatistic(IDashboard dashboard, long battleId, BattleType type) { }
		}

		const float Frame = 0.02f;

		/// <summary>A fresh engine whose scenes, as the battle opens them, get their shipped prefabs as the player puts them in.</summary>
		static void Engine()
		{
			UiViews.Engine();
			UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => UnityPlayer.Player.AddScenePrefab(scene);
		}

		/// <summary>One frame as the core loop gives it to the battle: logic ticks at the fixed step, then the view.</summary>
		static void Step(BattleStateMachine battle, int frames)
		{
			for (int i = 0; i < frames; i++)
			{
				battle.FixedUpdate(Frame);
				battle.Update(Frame);
				EngineLoop.Step(Frame);
			}
		}

		/// <summary>
		/// The game as InitState leaves it (resources of the start ball, the battle's protocol models)
		/// and a battle state machine made as BattleLoadingState makes it for a local battle (with
		/// the team the lobby hands on, or none; in a developers' build or not), run until the
		/// battle has started.
		/// </summary>
		static BattleStateMachine StartLocalBattle(BattleType type, string sceneName, PlayerData team = null, bool developersBuild = false)
		{
			Engine();
			((BindType<bool>)Director.Instance.GameConfig.DevelopersBuild).Set(developersBuild);
			UiViews.LoadBundles();
			ResourceSystem.ReloadBlobs();
			Shared.Battle.Common.RegistrateProtoModels();
			Untrusted.ExtendProtoModels();

			var battle = new BattleStateMachine(ResourceSystem.LoadMissionData(), new NoStatistic());
			bool started = false;
			battle.OnReadyToLoadBattle = () => battle.LoadBattle();
			battle.OnStartBattle = () => started = true;
			battle.LoadBattleAsync(IDLong<IClient>.DeserializeFrom(7), type, sceneName, team, 0);
			for (int i = 0; i < 500 && !started; i++)
				Step(battle, 1);
			Assert.True(started, "battle state " + battle.CurrentStateType);
			return battle;
		}

		static Viewer ViewerOf(BattleStateMachine battle)
		{
			return (Viewer)typeof(BattleStateMachine).GetField("viewer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(battle);
		}

		[Fact]
		public void AsyncPvpBattleStartsAndTicksThroughTheBattleStateMachine()
		{
			var battle = StartLocalBattle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			var clock = System.Diagnostics.Stopwatch.StartNew();
			Step(battle, 100);

			Assert.Equal(BattleStateType.Battle, battle.CurrentStateType);
			Assert.True(UnityEngine.Object.FindObjectsOfType<Visual.UnitBehaviour>().Length >= 6);
			// The untrusted logic adds each visual tick's length (wall-clock time) to the dashboard
			// the view gave it.
			Assert.InRange(ViewerOf(battle).GetDashboard().GetIntParam("Time"), 1, (int)clock.ElapsedMilliseconds + 100);
		}

		/// <summary>
		/// A drag on the move joystick, as the event system hands it to the gesture controller the
		/// joystick's gestures sit on, turns into move commands the battle logic carries out: the
		/// player's hero walks.
		/// </summary>
		[Fact]
		public void JoystickDragMovesTheControlledHero()
		{
			var battle = StartLocalBattle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 25);
			// The hero the HUD's input handler (the logic's human input strategy) steers.
			IUnit hero = UiViews.Field<IUnit>(UiViews.Field<IUserInputHandler>(((IBlueprintViewer)ViewerOf(battle)).HUD, "_userInputHandler"), "mControlledUnit");
			Geom2d.Vector start = hero.Position;

			var panel = UnityEngine.Object.FindObjectOfType<JoystickView>().ControlPanel;
			IPointerDownHandler gestures = UiViews.Field<GestureController>(UiViews.Field<TapJoystick>(panel, "_moveControl"), "_gController");
			gestures.OnPointerDown(new PointerEventData(null) { pointerId = 1, position = new Vector2(300f, 300f) });
			for (int i = 1; i <= 50; i++)
			{
				((IDragHandler)gestures).OnDrag(new PointerEventData(null) { pointerId = 1, position = new Vector2(300f + 10f * i, 300f) });
				Step(battle, 1);
			}
			((IPointerUpHandler)gestures).OnPointerUp(new PointerEventData(null) { pointerId = 1, position = new Vector2(800f, 300f) });
			Step(battle, 5);

			Assert.True(Geom2d.Vector.Distance(start, hero.Position) > 2f, "the hero stayed at " + start);
		}

		/// <summary>
		/// A drag on an ability button aims the ability and the release casts it: the logic puts
		/// the hero's ability slot on its cooldown.
		/// </summary>
		[Fact]
		public void AbilityButtonDragCastsTheAbility()
		{
			var battle = StartLocalBattle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 25);
			IUnit hero = UiViews.Field<IUnit>(UiViews.Field<IUserInputHandler>(((IBlueprintViewer)ViewerOf(battle)).HUD, "_userInputHandler"), "mControlledUnit");
			var panel = UnityEngine.Object.FindObjectOfType<JoystickView>().ControlPanel;
			var buttons = UiViews.Field<TapJoystick[]>(panel.ButtonPanel, "_abilityButtons");

			var casts = new List<string>();
			for (int button = (int)JoystickButtonType.BUTTON_1; button <= (int)JoystickButtonType.BUTTON_3; button++)
			{
				IAbilitySlotInfo slot = hero.AbilitySet.GetSlotInfo(AbilitySlotType.Active, button);
				Shared.Time before = slot.Readiness;
				IPointerDownHandler gestures = UiViews.Field<GestureController>(buttons[button], "_gController");
				Vector2 at = buttons[button].transform.position;
				gestures.OnPointerDown(new PointerEventData(null) { pointerId = 2, position = at });
				for (int i = 1; i <= 20; i++)
				{
					((IDragHandler)gestures).OnDrag(new PointerEventData(null) { pointerId = 2, position = at + new Vector2(5f * i, 0f) });
					Step(battle, 1);
				}
				((IPointerUpHandler)gestures).OnPointerUp(new PointerEventData(null) { pointerId = 2, position = at + new Vector2(100f, 0f) });
				Step(battle, 40);
				casts.Add(slot.AbilityId + ": " + before + " -> " + slot.Readiness);
				if (slot.Readiness > before)
					return;
			}
			Assert.Fail("no ability went on cooldown: " + string.Join(", ", casts));
		}

		[Fact]
		public void PveBattleStartsAndTicksThroughTheBattleStateMachine()
		{
			var battle = StartLocalBattle(BattleType.PVE_SCENARIO, "BattleScene_PVE_1");
			Step(battle, 100);

			Assert.Equal(BattleStateType.Battle, battle.CurrentStateType);
			Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<Visual.UnitBehaviour>());
		}

		/// <summary>
		/// A local battle (async PvP, PVE) as the core loop plays it: BattleLoading loads and starts
		/// it, Battle runs it, and when it is won (by the settings' cheat line) and the results
		/// screen is left, the player's result is saved to the meta stand-in, whose rewards take the
		/// core loop to BattleRewards.
		/// </summary>
		[Theory]
		[InlineData(BattleType.AsyncPVP, "BattleScene_3x3")]
		[InlineData(BattleType.AsyncPVE, "BattleScene_PVE_1")]
		public void LocalBattleOfTheCoreLoopSavesItsResultAndGoesToTheRewards(BattleType type, string map)
		{
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(Client.CoreLoop.CoreLoopState.MainMenu);
				int uncom = run.Me.Balance.UncomValue;
				// The team as the lobby hands it on: the player's three picked heroes, each with the
				// summoner's power 1.
				var team = new Shared.Battle.PlayerData(1, 1, 1, 0, null, "Guest1", 1, null, 0, string.Empty, string.Empty, 0, 0, 0, 0);
				team.Heroes.Add(new PlayerHero(2, 0, 1, null, 1, null));
				team.Heroes.Add(new PlayerHero(3, 0, 1, null, 1, null));
				run.Machine.SwitchStateWithParameters(Client.CoreLoop.CoreLoopState.BattleLoading,
					new Client.CoreLoop.BattleLoadingContext { Type = type, SceneName = map, SelectedHeroes = team });
				run.StepUntil(Client.CoreLoop.CoreLoopState.Battle);
				BattleStateMachine battle = run.Machine.BattleStateMachine;
				run.StepUntil(() => battle.CurrentStateType == BattleStateType.Battle);
				for (int i = 0; i < 25; i++)
					EngineLoop.Step(Frame);

				((IBlueprintViewer)ViewerOf(battle)).HUD.InGameSettings.CheatEnterDelegate("/cmd win");
				run.StepUntil(() => battle.CurrentStateType == BattleStateType.BattleFinished);
				ViewerOf(battle).OnContinueAfterBattleResults();
				run.StepUntil(Client.CoreLoop.CoreLoopState.BattleRewards);

				Assert.NotEmpty(run.Machine.lastBattleRewardsResponse.WinRewards);
				Assert.True(run.Me.Balance.UncomValue > uncom);
			}
		}

		/// <summary>
		/// The in-game scoreboard's boards show the kills and deaths the battle's statistics report:
		/// an enemy hero killed (by the settings' cheat line) counts one death on his board; the
		/// player's own dead hero counts down to his respawn on his while the board is shown (a
		/// creep's death before it, which has no board, stops it not).
		/// </summary>
		[Fact]
		public void TheScoreboardShowsTheDeathsTheBattleReports()
		{
			var battle = StartLocalBattle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 25);
			var hud = ((IBlueprintViewer)ViewerOf(battle)).HUD;
			var world = UiViews.Field<IWorldView>(hud, "_world");
			IUnit enemy = null;
			for (int id = 1; enemy == null; id++)
			{
				IUnit unit = world.FindUnit(ID<IEntity>.DeserializeFrom(id));
				if (unit != null && unit.ClassType.Matches(UnitClassType.Hero) && unit.Role.TeamId == (int)TeamIndex.Right)
					enemy = unit;
			}
			UISystem.WindowsPool.Instance.ShowWindow(hud.GuiIngameScoreboardScreenController);
			var boards = UiViews.Field<Dictionary<ID<IEntity>, UIUserScoreControlView>>(hud.GuiIngameScoreboardScreenController, "_boards");
			Assert.Equal("0", UiViews.Field<TMPro.TextMeshProUGUI>(boards[enemy.Id], "_death").text);

			hud.InGameSettings.CheatEnterDelegate("/cmd killentity " + enemy.Id);
			Step(battle, 10);

			Assert.False(enemy.IsAlive);
			Assert.Equal("1", UiViews.Field<TMPro.TextMeshProUGUI>(boards[enemy.Id], "_death").text);
			Assert.Equal("0", UiViews.Field<TMPro.TextMeshProUGUI>(boards[enemy.Id], "_kills").text);

			IUnit creep = null;
			for (int i = 0; creep == null && i < 100; i++)
			{
				Step(battle, 10);
				creep = Enumerable.Range(1, 40).Select(id => world.FindUnit(ID<IEntity>.DeserializeFrom(id))).FirstOrDefault(u => u != null && u.ClassType.Matches(UnitClassType.Minion));
			}
			hud.InGameSettings.CheatEnterDelegate("/cmd killentity " + creep.Id);
			Step(battle, 10);
			// A hero killed by its id is gone for good; the player's own hero ("self") comes back,
			// and its board counts down to the respawn time the battle gives.
			IUnit player = UiViews.Field<IUnit>(hud, "playerUnit");
			hud.InGameSettings.CheatEnterDelegate("/cmd killentity self");
			Step(battle, 10);
			Assert.False(player.IsAlive);
			var respawn = UiViews.Field<TMPro.TextMeshProUGUI>(boards[player.Id], "_deathTimer");
			int left = int.Parse(respawn.text);
			Assert.InRange(left, 1, 60);
			Step(battle, 150);
			Assert.Equal(left - 3, int.Parse(respawn.text));
		}

		/// <summary>
		/// Both score boards, in the battle (opened by the HUD's score board button) and after it,
		/// show each hero's enabled runes: the player's heroes come with a rune of each level, and
		/// the bots of a local battle copy them.
		/// </summary>
		[Fact]
		public void TheScoreBoardsShowEachHerosRunes()
		{
			byte[] runes = { 0, 4, 8 };
			var team = new PlayerData(1, 1, 1, 0, runes, "Guest1", 1, null, 0, string.Empty, string.Empty, 0, 0, 0, 0);
			team.Heroes.Add(new PlayerHero(2, 0, 1, runes, 1, null));
			team.Heroes.Add(new PlayerHero(3, 0, 1, runes, 1, null));
			var battle = StartLocalBattle(BattleType.SINGLE_PVP, "BattleScene_3x3", team);
			Step(battle, 25);
			var hud = ((IBlueprintViewer)ViewerOf(battle)).HUD;
			var widget = (GUIScoreBoardView)UiViews.Field<UISystem.View>(hud.Scoreboard, "_view");
			UiViews.Click(widget.OpenScoreBoardButton);
			Step(battle, 2);
			hud.InGameSettings.CheatEnterDelegate("/cmd win");
			for (int i = 0; i < 500 && battle.CurrentStateType == BattleStateType.Battle; i++)
				Step(battle, 1);
			foreach (object board in new object[] { hud.GuiIngameScoreboardScreenController, hud.AfterbattleScoreboardScreen })
			{
				var rows = UiViews.Field<Dictionary<ID<IEntity>, UIUserScoreControlView>>(board, "_boards");
				Assert.Equal(6, rows.Count);
				foreach (UIUserScoreControlView row in rows.Values)
					Assert.Equal(runes.Length, UiViews.Field<GUIScoreBoardRuneItemView[]>(row, "_runes").Count(r => r.gameObject.activeSelf));
			}
		}

		/// <summary>
		/// The second player of a duel, speaking the battle messages himself: ready as soon as he
		/// is told of the battle.
		/// </summary>
		class Opponent : IRCallProcessor
		{
			public readonly ClientNetwork Network;

			public Opponent(long playerId, AcceptBattleResponse battle)
			{
				Network = new ClientNetwork(playerId, 10000);
				Network.SetRCallProcessor(this);
				string error;
				Assert.True(Network.ConnectToFrontServer(battle.battleHost, battle.battleNode, battle.token, out error), error);
			}

			public void ProcessRCall(Network.Core.IEndPoint endPoint, byte[] data)
			{
				var msg = ProtocolSerializer.fromArray<MessageWrapper>(data);
				if (msg.messageType == MessageType.PrepareForBattle)
				{
					var ready = new MessageWrapper(MessageType.ReadyForBattle, null);
					Network.Send(ProtocolSerializer.toArray(ref ready));
				}
			}
		}

		/// <summary>
		/// A synchronous PvP battle: the state machine connects through the sync battle nest to the
		/// battle node of the server stand-in, loads once the node has prepared the battle, plays it
		/// from the node's ticks and ends with the node's result.
		/// </summary>
		[Fact]
		public void SyncPvpBattleIsPlayedOnTheBattleNode()
		{
			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int httpPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var server = new GameServer.Server(httpPort, 0, 0);
			server.Start();
			try
			{
				Engine();
				UiViews.LoadBundles();
				ResourceSystem.ReloadBlobs();
				Untrusted.ExtendProtoModels();

				var players = new[] { server.Players.CreateGuest("a", server.Catalog), server.Players.CreateGuest("b", server.Catalog) };
				var lobby = new GameServer.Lobby { BattleId = 9, Type = BattleScriptType.Duel, State = JoinBattleState.State.ProcessBattle, Players = players.ToList() };
				lobby.Teams = players.Select((p, t) => new BattleTeam((byte)t, new[] { new BattleTeam.Player(p.Id, false) }, 0)).ToArray();
				foreach (var p in players)
				{
					lobby.Selected[p.Id] = p.Heroes.Keys.First();
					lobby.Tokens[p.Id] = GameServer.Players.NewSecret();
					p.Lobby = lobby;
				}
				Assert.True(server.StartBattle(lobby));
				var opponent = new Opponent(players[1].Id, new AcceptBattleResponse(9, server.BattleApplication, server.BattleHost, lobby.Tokens[players[1].Id]));

				var battle = new BattleStateMachine(ResourceSystem.LoadMissionData(), new NoStatistic());
				bool started = false;
				battle.OnReadyToLoadBattle = () => battle.LoadBattle();
				battle.OnStartBattle = () => started = true;
				battle.Connect(IDLong<IClient>.DeserializeFrom(players[0].Id),
					new ServerInfo { ServerAddress = server.BattleHost, ServerName = server.BattleApplication, ServerKey = lobby.Tokens[players[0].Id] });
				var clock = System.Diagnostics.Stopwatch.StartNew();
				while (!started && clock.Elapsed.TotalSeconds < 20)
				{
					opponent.Network.Service();
					Step(battle, 1);
					System.Threading.Thread.Sleep(2);
				}
				Assert.True(started, "battle state " + battle.CurrentStateType);

				var hud = ((IBlueprintViewer)ViewerOf(battle)).HUD;
				for (int i = 0; i < 50; i++)
				{
					opponent.Network.Service();
					Step(battle, 1);
					System.Threading.Thread.Sleep(2);
				}
				Assert.NotNull(UiViews.Field<IUnit>(hud, "playerUnit"));

				hud.InGameSettings.CheatEnterDelegate("/cmd win");
				while (battle.CurrentStateType == BattleStateType.Battle && clock.Elapsed.TotalSeconds < 30)
				{
					opponent.Network.Service();
					Step(battle, 1);
					System.Threading.Thread.Sleep(2);
				}
				Assert.Equal(BattleStateType.BattleFinished, battle.CurrentStateType);
				Assert.Equal(9, battle.BattleResult.BattleId);
				Assert.Equal(BattleResultType.Win, battle.BattleResult.PlayerResults.Single(r => r.PlayerId == players[0].Id).ResultType);
			}
			finally
			{
				server.Stop();
			}
		}

		/// <summary>
		/// The animation test scene: the hero picked on its screen is spawned at the current
		/// spawn point, and a drag on its blob joystick walks him away from it.
		/// </summary>
		[Fact]
		public void PolygonSpawnsThePickedHeroAndWalksHimOnTheJoystick()
		{
			Engine();
			UnityEngine.SceneManagement.SceneManager.LoadScene("Polygon");
			var polygon = UnityEngine.Object.FindObjectOfType<Polygon.Polygon>();
			// The blended animation type: its controller switches the animator's Idle and Run as
			// the hero walks and stops.
			typeof(Polygon.Polygon).GetField("_animationType", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(polygon, Polygon.AnimationType.Blended);
			EngineLoop.Step(Frame);

			// The screen lists the storage's heroes in its pick widget; one is picked and accepted.
			var pick = UnityEngine.Object.FindObjectOfType<Polygon.SelectPrefabWidget>();
			Assert.True(pick.gameObject.activeSelf);
			Toggle entry = pick.GetComponentsInChildren<Toggle>(true).First(t => t.name == "Avenger");
			entry.isOn = true;
			UiViews.Click(UiViews.Field<Button>(pick, "_buttonOk"));
			EngineLoop.Step(Frame);

			var spawner = UnityEngine.Object.FindObjectOfType<Polygon.Spawner>();
			Polygon.ModelController model = spawner.CurrentModelController;
			Assert.NotNull(model);
			Assert.Equal("Avenger", model.Name);
			Vector3 start = model.transform.position;
			Assert.Equal(UiViews.Field<List<Polygon.Spawner.SpawnPointData>>(spawner, "_spawnPoints")[spawner.CurrentPoint].SpawnPoint.transform.position, start);

			var joystick = UnityEngine.Object.FindObjectOfType<Control.BlobJoystick>();
			joystick.OnPointerDown(new PointerEventData(null) { pointerId = 1, position = new Vector2(300f, 300f) });
			for (int i = 1; i <= 30; i++)
			{
				joystick.OnDrag(new PointerEventData(null) { pointerId = 1, position = new Vector2(300f + 10f * i, 300f) });
				EngineLoop.Step(Frame);
			}
			joystick.OnPointerUp(new PointerEventData(null) { pointerId = 1, position = new Vector2(600f, 300f) });
			EngineLoop.Step(Frame);
			EngineLoop.Step(Frame);

			// A drag to the right walks him to the right of the camera the joystick steers by.
			Vector3 right = UiViews.Field<Transform>(joystick, "_cameraTransform").TransformDirection(Vector3.right);
			right.y = 0f;
			Vector3 walked = model.transform.position - start;
			Assert.True(walked.magnitude > 1f, "the hero stayed at " + start);
			Assert.True(Vector3.Dot(walked.normalized, right.normalized) > 0.9f, "the hero walked " + walked + ", the camera's right is " + right);
			// Released, the joystick stops the hero and his idle animation plays again.
			Assert.Equal("Idle", model.CurrentAnimationController.CurrentAnimation);
			Assert.True(model.GetComponent<Animator>().GetBool("Idle"));
		}

		/// <summary>
		/// The animation test scene's model buttons: add puts a second picked hero on the free
		/// spawn point, and remove takes the current model away and moves back to the one left.
		/// </summary>
		[Fact]
		public void PolygonAddsAndRemovesModels()
		{
			Engine();
			UnityEngine.SceneManagement.SceneManager.LoadScene("Polygon");
			EngineLoop.Step(Frame);
			var screen = UnityEngine.Object.FindObjectOfType<Polygon.PolygonScreen>();
			var pick = UnityEngine.Object.FindObjectOfType<Polygon.SelectPrefabWidget>();
			var spawner = UnityEngine.Object.FindObjectOfType<Polygon.Spawner>();
			var points = UiViews.Field<List<Polygon.Spawner.SpawnPointData>>(spawner, "_spawnPoints");
			void PickAvenger()
			{
				Toggle entry = pick.GetComponentsInChildren<Toggle>(true).First(t => t.name == "Avenger");
				entry.isOn = true;
				UiViews.Click(UiViews.Field<Button>(pick, "_buttonOk"));
				EngineLoop.Step(Frame);
			}
			PickAvenger();
			Polygon.ModelController first = spawner.CurrentModelController;

			UiViews.Click(UiViews.Field<Button>(screen, "_addModelButton"));
			Assert.True(pick.gameObject.activeSelf);
			PickAvenger();
			Assert.Equal(1, spawner.CurrentPoint);
			Polygon.ModelController second = spawner.CurrentModelController;
			Assert.NotSame(first, second);
			Assert.Equal(points[1].SpawnPoint.transform.position, second.transform.position);

			UiViews.Click(UiViews.Field<Button>(screen, "_removeModelButton"));
			EngineLoop.Step(Frame);
			Assert.True(second == null);
			Assert.Equal(0, spawner.CurrentPoint);
			Assert.Same(first, spawner.CurrentModelController);
		}

		/// <summary>
		/// The animation test scene plays the picked hero's clips: the clip picked in the screen's
		/// animations list plays, its time going on in the clip widget's time text; the pause button
		/// stops it there and the play button lets it go on.
		/// </summary>
		[Fact]
		public void PolygonPlaysThePickedAnimationAndPausesIt()
		{
			Engine();
			UnityEngine.SceneManagement.SceneManager.LoadScene("Polygon");
			EngineLoop.Step(Frame);
			var screen = UnityEngine.Object.FindObjectOfType<Polygon.PolygonScreen>();
			var pick = UnityEngine.Object.FindObjectOfType<Polygon.SelectPrefabWidget>();
			Toggle entry = pick.GetComponentsInChildren<Toggle>(true).First(t => t.name == "Avenger");
			entry.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
			UiViews.Click(UiViews.Field<Button>(pick, "_buttonOk"));
			EngineLoop.Step(Frame);
			// The scene's first animation type plays the hero's clips; his idle one first.
			Polygon.ModelController model = UnityEngine.Object.FindObjectOfType<Polygon.Spawner>().CurrentModelController;
			Assert.Equal("idle", model.CurrentAnimationController.CurrentAnimation);
			// The other type's animations are the ones the hero's animator switches: Idle and Run first.
			Assert.Equal(new[] { "Idle", "Run" }, model.BlendedAnimationController.AnimationKeys);

			Dropdown animations = UiViews.Field<MobaUI.DropdownAdapter>(screen, "_animationsDropdown").Dropdown;
			Assert.Equal(new[] { "idle", "run" }, animations.options.Select(o => o.text));
			// The picked item of the dropdown's list.
			animations.value = 1;
			Assert.Equal("run", model.CurrentAnimationController.CurrentAnimation);
			var clips = UiViews.Field<Polygon.ClippedAnimationsWidget>(screen, "_clippedAnimationsWidget");
			Text time = UiViews.Field<Text>(clips, "_timeText");
			for (int i = 0; i < 25; i++)
				EngineLoop.Step(Frame);
			Assert.Equal("00.48", time.text);

			UiViews.Click(UiViews.Field<Button>(clips, "_pauseButton"));
			for (int i = 0; i < 10; i++)
				EngineLoop.Step(Frame);
			Assert.Equal("00.50", time.text);

			UiViews.Click(UiViews.Field<Button>(clips, "_playButton"));
			for (int i = 0; i < 10; i++)
				EngineLoop.Step(Frame);
			Assert.Equal("00.68", time.text);
		}

		/// <summary>The state the core loop falls back to; it only records its entries.</summary>
		class RecordingState : BaseState<Client.CoreLoop.CoreLoopStateMachine, Client.CoreLoop.CoreLoopState>
		{
			public int Entered;
			public RecordingState(Client.CoreLoop.CoreLoopStateMachine context) : base(context) { }
			public override void Enter() { Entered++; }
		}

		/// <summary>
		/// The core loop's Polygon state loads the animation test level, and the level's return
		/// button takes the core loop back towards the main menu (without a meta connection, by way
		/// of the Loading state).
		/// </summary>
		[Fact]
		public void PolygonStateLoadsTheLevelAndItsReturnButtonLeavesIt()
		{
			Engine();
			UiViews.LoadBundles();
			var sm = new Client.CoreLoop.CoreLoopStateMachine(new SheduledTaskQueue());
			var loading = new RecordingState(sm);
			sm.AddState(Client.CoreLoop.CoreLoopState.Polygon, new Client.CoreLoop.PolygonState(sm));
			sm.AddState(Client.CoreLoop.CoreLoopState.Loading, loading);
			sm.SwitchState(Client.CoreLoop.CoreLoopState.Polygon);
			Assert.Equal("Polygon", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
			EngineLoop.Step(Frame);
			sm.OnLevelWasLoaded("Polygon");

			UiViews.Click(UiViews.Field<Button>(UnityEngine.Object.FindObjectOfType<Polygon.PolygonScreen>(), "_returnButton"));
			Assert.Equal(1, loading.Entered);
			Assert.Equal(Client.CoreLoop.CoreLoopState.Loading, sm.CurrentStateType);
		}

		/// <summary>
		/// The billboard set's dev scene: two sprites of one atlas registered as billboard types,
		/// three billboards circling on the set's plane; each rendering of the set writes their
		/// quads into its mesh around where they are.
		/// </summary>
		[Fact]
		public void PlanarBillboardSetTestMovesItsBillboardsInTheSetsMesh()
		{
			UiViews.Engine();
			var atlas = new Texture2D(256, 256) { name = "atlas" };
			var scene = new GameObject("BillboardScene");
			scene.SetActive(false);
			var set = new GameObject("BillboardSet");
			set.transform.SetParent(scene.transform, false);
			set.AddComponent<MeshRenderer>();
			set.AddComponent<MeshFilter>();
			var behaviour = set.AddComponent<PlanarBillboardSetBehaviour>();
			var test = scene.AddComponent<PlanarBillboardSetTest>();
			test.BillboardSet = behaviour;
			test.sprite1 = Sprite.Create(atlas, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
			test.sprite2 = Sprite.Create(atlas, new Rect(64f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
			scene.SetActive(true);

			// The engine calls OnRenderObject after the camera has rendered the frame; the stand-in
			// renders nothing, so the test calls it.
			MethodInfo render = typeof(PlanarBillboardSetBehaviour).GetMethod("OnRenderObject", BindingFlags.Instance | BindingFlags.NonPublic);
			List<Vector3> Quads()
			{
				render.Invoke(behaviour, null);
				Mesh mesh = set.GetComponent<MeshFilter>().mesh;
				return new List<Vector3>((List<Vector3>)typeof(Mesh).GetField("m_Vertices", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(mesh));
			}

			EngineLoop.Step(Frame);
			Assert.True(behaviour.enabled);
			List<Vector3> first = Quads();
			// Two pools of five slots, four vertices a slot.
			Assert.Equal(40, first.Count);
			// The third billboard (of the second type, slot 5) sits on its ellipse around (0.5, 0.5).
			Vector3 centre = (first[20] + first[23]) / 2f;
			Assert.InRange(centre.x, 0.19f, 0.81f);
			Assert.InRange(centre.y, 0.39f, 0.61f);
			Assert.Equal(32f / 1f, first[21].x - first[20].x, 3);

			for (int i = 0; i < 25; i++)
				EngineLoop.Step(Frame);
			List<Vector3> later = Quads();
			Assert.NotEqual(first[20], later[20]);
			// The first type's color (red) is packed into the quads' z.
			Assert.Equal(254f / 255f, later[0].z, 3);
		}

		/// <summary>
		/// A dev-scene behaviour as UnityPlayer --component starts it: its object holds what the
		/// scene would give it (the billboard set with the mesh parts it requires, two sprites of
		/// one atlas), so its Start registers both billboard types and its Update moves them.
		/// </summary>
		[Fact]
		public void UnityPlayerStartsADevSceneBehaviourWithWhatItsSceneHolds()
		{
			EngineLoop.Reset();
			UnityPlayer.Player.FromArgs(new[] { "--scene", "Assets/DevScenes/PlanarBillboardSetTest.unity", "--component", "PlanarBillboardSetTest" }).Boot();
			var test = UnityEngine.Object.FindObjectOfType<PlanarBillboardSetTest>();
			for (int i = 0; i < 5; i++)
				EngineLoop.Step(Frame);

			Assert.True(test.BillboardSet.enabled);
			Assert.NotNull(UiViews.Field<PlanarBillboardSet.BillboardType>(test, "type2"));
			Assert.NotNull(UiViews.Field<PlanarBillboardSet.Billboard>(test, "billboard3"));
		}

		/// <summary>
		/// The animation test scene's "Open Presets" toggle shows the camera presets over the
		/// scene's camera (its preset's values on the sliders), and a second tap hides them.
		/// </summary>
		[Fact]
		public void PolygonOpensAndClosesTheCameraPresets()
		{
			Engine();
			UiViews.LoadBundles();
			UnityEngine.SceneManagement.SceneManager.LoadScene("Polygon");
			EngineLoop.Step(Frame);
			var screen = UnityEngine.Object.FindObjectOfType<Polygon.PolygonScreen>();
			Toggle presets = UiViews.Field<Toggle>(UiViews.Field<Polygon.CameraModeWidget>(screen, "_cameraModeWidget"), "_modeToggle");
			presets.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
			var view = UnityEngine.Object.FindObjectOfType<GUICameraPresetView>();
			Assert.True(view.gameObject.activeInHierarchy);
			Assert.Equal(20f, view.SldrDistance.GetComponent<Slider>().value);

			presets.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
			Assert.False(view.gameObject.activeInHierarchy);
		}

		/// <summary>The animation test scene with its hero picked on its screen.</summary>
		static Polygon.PolygonScreen PolygonWithHero()
		{
			Engine();
			UnityEngine.SceneManagement.SceneManager.LoadScene("Polygon");
			EngineLoop.Step(Frame);
			var pick = UnityEngine.Object.FindObjectOfType<Polygon.SelectPrefabWidget>();
			pick.GetComponentsInChildren<Toggle>(true).First(t => t.name == "Avenger").isOn = true;
			UiViews.Click(UiViews.Field<Button>(pick, "_buttonOk"));
			EngineLoop.Step(Frame);
			return UnityEngine.Object.FindObjectOfType<Polygon.PolygonScreen>();
		}

		/// <summary>
		/// The animation test scene's lobby mode lists the hero that has a lobby model and spawns
		/// the current hero again as that model, whose own clips play: idle first, its time going on.
		/// </summary>
		[Fact]
		public void PolygonsLobbyModeShowsTheHerosLobbyModel()
		{
			var screen = PolygonWithHero();
			UiViews.Field<Toggle>(screen, "_sceneModeToggle").OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
			EngineLoop.Step(Frame);
			Dropdown lobby = UiViews.Field<MobaUI.DropdownAdapter>(screen, "_lobbyPrefabDropdown").Dropdown;
			Assert.True(lobby.gameObject.activeInHierarchy);
			Assert.Equal(new[] { "Avenger" }, lobby.options.Select(o => o.text));
			Polygon.ModelController model = UnityEngine.Object.FindObjectOfType<Polygon.Spawner>().CurrentModelController;
			Assert.Equal("idle", model.CurrentAnimationController.CurrentAnimation);
			Assert.Equal(new[] { "idle", "taunt" }, UiViews.Field<MobaUI.DropdownAdapter>(screen, "_animationsDropdown").Dropdown.options.Select(o => o.text));
			Text time = UiViews.Field<Text>(UiViews.Field<Polygon.ClippedAnimationsWidget>(screen, "_clippedAnimationsWidget"), "_timeText");
			for (int i = 0; i < 25; i++)
				EngineLoop.Step(Frame);
			Assert.Equal("00.50", time.text);
		}

		/// <summary>
		/// A drag along the animation test scene's clip slider puts the clip at the time under the
		/// finger, shown in its time text.
		/// </summary>
		[Fact]
		public void PolygonsClipSliderPutsTheClipAtItsTime()
		{
			var screen = PolygonWithHero();
			var clip = UiViews.Field<Polygon.ClippedAnimationsWidget>(screen, "_clippedAnimationsWidget");
			UiViews.Slide(UiViews.Field<MobaUI.SliderAdapter>(clip, "_slider"), 60f);
			EngineLoop.Step(Frame);
			// The idle clip (2 s) on a 300 wide slider: 60 past its middle is 1.4 s.
			Assert.Equal("01.40", UiViews.Field<Text>(clip, "_timeText").text);
		}
	}
}
