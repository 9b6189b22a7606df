using System;
using System.Linq;
using System.Reflection;
using Client;
using Client.Battle;
using Client.Control;
using Client.Control.Gesture;
using Client.Visual;
using Client.Visual.Modules;
using Shared;
using Shared.Battle;
using Shared.Meta;
using UISystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Shared.Battle.Common;

namespace Tests
{
	/// <summary>
	/// The battle HUD as the player uses it in a local battle started as ClientBattleTests starts
	/// one, its shipped views in the BattleUI scenes.
	/// </summary>
	public class BattleHudTests : IDisposable
	{
		public void Dispose()
		{
			new ClientBattleTests().Dispose();
			// A test's developers' build is not left to the tests after it (the lobby's return button reads it).
			((BindType<bool>)Game.GameConfig.DevelopersBuild).Set(false);
		}

		static object Call(string name, params object[] args)
		{
			return typeof(ClientBattleTests).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
		}

		static BattleStateMachine Battle(BattleType type, string map, bool developersBuild = false) => (BattleStateMachine)Call("StartLocalBattle", type, map, null, developersBuild);

		static void Step(BattleStateMachine battle, int frames) => Call("Step", battle, frames);

		static HUDModule Hud(BattleStateMachine battle) => ((IBlueprintViewer)(Viewer)Call("ViewerOf", battle)).HUD;

		static IUnit Hero(HUDModule hud) => UiViews.Field<IUnit>(hud, "playerUnit");

		static T ViewOf<T>(object controller) where T : View => (T)UiViews.Field<View>(controller, "_view");

		/// <summary>The HUD's settings button tapped: the in-game settings' view.</summary>
		static GUIIngameSettingsScreenView OpenSettings(HUDModule hud)
		{
			Tap(ViewOf<UIButtonView>(UiViews.Field<GUIButtonController>(hud, "_settingsButton")));
			return ViewOf<GUIIngameSettingsScreenView>(hud.InGameSettings);
		}

		/// <summary>A touch on a stick or button as the event system hands it to its gestures: down, a move of (dx, dy) over frames, up.</summary>
		static void Touch(BattleStateMachine battle, TapJoystick control, Vector2 at, float dx, float dy, int frames)
		{
			IPointerDownHandler gestures = UiViews.Field<GestureController>(control, "_gController");
			gestures.OnPointerDown(new PointerEventData(null) { pointerId = 3, position = at });
			Step(battle, 1);
			for (int i = 1; i <= frames; i++)
			{
				((IDragHandler)gestures).OnDrag(new PointerEventData(null) { pointerId = 3, position = at + new Vector2(dx, dy) * i / frames });
				Step(battle, 1);
			}
			((IPointerUpHandler)gestures).OnPointerUp(new PointerEventData(null) { pointerId = 3, position = at + new Vector2(dx, dy) });
			Step(battle, 1);
		}

		static TapJoystick[] Buttons() => UiViews.Field<TapJoystick[]>(UnityEngine.Object.FindObjectOfType<JoystickView>().ControlPanel.ButtonPanel, "_abilityButtons");

		static Director Game => MonoSingleton<Director>.Instance;

		static void Tap(Component toggleOrButton)
		{
			var e = new PointerEventData(null) { button = PointerEventData.InputButton.Left };
			if (toggleOrButton is UIToggleView toggle)
				toggle.GetToggle().OnPointerClick(e);
			else
				UiViews.Click(toggleOrButton);
		}

		static IngameControlPanel Panel => UnityEngine.Object.FindObjectOfType<JoystickView>().ControlPanel;

		/// <summary>
		/// Tap-to-target: with the camera moved over an enemy hero in sight (as the minimap moves
		/// it), a tap on him where the camera shows him makes him the hero's target; a touch on the
		/// HUD's catch-all layer brings the camera back to the hero.
		/// </summary>
		[Fact]
		public void ATapOnAnEnemyMakesHimTheTarget()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 25);
			var hud = Hud(battle);
			IUnit hero = Hero(hud);
			var world = UiViews.Field<IWorldView>(hud, "_world");
			IUnit enemy = null;
			for (int id = 1; enemy == null; id++)
			{
				IUnit unit = world.FindUnit(ID<IEntity>.DeserializeFrom(id));
				if (unit != null && unit.Role.TeamId != hero.Role.TeamId && unit.ClassType.Matches(UnitClassType.Hero))
					enemy = unit;
			}
			// The hero walks (as the move stick walks him) till the enemy hero is in his sight.
			var input = UiViews.Field<IUserInputHandler>(hud, "_userInputHandler");
			for (int i = 0; i < 3000 && Geom2d.Vector.Distance(hero.Position, enemy.Position) > hero.VisibilityRadius - 3; i++)
			{
				input.Move((enemy.Position - hero.Position).Normalized(), 1f);
				Step(battle, 1);
			}
			input.Move(new Geom2d.Vector(0, 0), 0f);
			var camera = UiViews.Field<CameraModule2>(hud, "cameraModule");
			Transform heroBody = UnityEngine.Object.FindObjectsOfType<Visual.UnitBehaviour>().First(u => u.ID == hero.Id).transform;
			Vector3 toHero = camera.Camera.transform.position - heroBody.position;
			Transform body = UnityEngine.Object.FindObjectsOfType<Visual.UnitBehaviour>().First(u => u.ID == enemy.Id).transform;
			camera.MoveToPosition(body.position);
			Step(battle, 2);

			object target = UiViews.Field<object>(UiViews.Field<object>(input, "_microAI"), "MicroAITarget");
			Vector3 at = camera.Camera.WorldToScreenPoint(body.position + Vector3.up);
			Touch(battle, UiViews.Field<TapJoystick>(Panel, "_fullScreenTapControl"), at, 0f, 0f, 0);
			Assert.Same(enemy, target.GetType().GetProperty("StrongTarget").GetValue(target));
			((IPointerDownHandler)ViewOf<CatchAllTouchesView>(UiViews.Field<CatchAllTouchesController>(hud, "catchAllTouches"))).OnPointerDown(new PointerEventData(null));
			Step(battle, 2);
			Assert.True(Vector3.Distance(heroBody.position + toHero, camera.Camera.transform.position) < 1f);
		}

		/// <summary>
		/// A tap on an ability button casts it at once (a ShortTap); with no enemy in its range
		/// the cast is refused and the message widget says so, then hides.
		/// </summary>
		[Fact]
		public void ARefusedCastShowsItsMessage()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 25);
			var hud = Hud(battle);
			IAbilitySlotInfo slot = Hero(hud).AbilitySet.GetSlotInfo(AbilitySlotType.Active, 1);
			Shared.Time ready = slot.Readiness;
			var events = new System.Collections.Generic.List<JoystickButtonEventArgs.EventType>();
			Panel.AbilityButtonEvent += e => events.Add(e.Event);
			Touch(battle, Buttons()[(int)JoystickButtonType.BUTTON_1], Buttons()[1].transform.position, 0f, 0f, 0);
			Assert.Equal(JoystickButtonEventArgs.EventType.ShortTap, events.Last());
			var message = ViewOf<MessageWidgetView>(UiViews.Field<MobaUI.MessageWidgetController>(hud, "_messageWidget"));
			Assert.True(message.TextLabel.gameObject.activeInHierarchy);
			Assert.Equal("No targets in range", message.TextLabel.text);
			Assert.Equal(ready, slot.Readiness);
			Step(battle, 50);
			Assert.False(message.TextLabel.gameObject.activeInHierarchy);
		}

		/// <summary>
		/// The summoner's power button: a drag aims the power and the release casts it. The hero
		/// the lobby hands on with the power SP_Flash (in a battle the core loop loads) blinks its
		/// range the way he was dragged, and the power goes on its cooldown.
		/// </summary>
		[Fact]
		public void ThePowerButtonCastsTheSummonersPower()
		{
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(Client.CoreLoop.CoreLoopState.MainMenu);
				var team = new Shared.Battle.PlayerData(1, 1, 1, 0, null, "Guest1", 2, null, 0, string.Empty, string.Empty, 0, 0, 0, 0);
				team.Heroes.Add(new PlayerHero(2, 0, 1, null, 2, null));
				team.Heroes.Add(new PlayerHero(3, 0, 1, null, 2, null));
				run.Machine.SwitchStateWithParameters(Client.CoreLoop.CoreLoopState.BattleLoading,
					new Client.CoreLoop.BattleLoadingContext { Type = BattleType.AsyncPVP, SceneName = "BattleScene_3x3", SelectedHeroes = team });
				run.StepUntil(Client.CoreLoop.CoreLoopState.Battle);
				BattleStateMachine battle = run.Machine.BattleStateMachine;
				run.StepUntil(() => battle.CurrentStateType == BattleStateType.Battle);
				for (int i = 0; i < 25; i++)
					EngineLoop.Step(0.02f);
				IUnit hero = Hero(Hud(battle));
				IAbilitySlotInfo power = hero.AbilitySet.GetSlotInfo(AbilitySlotType.SummonersPower, 0);
				Shared.Time ready = power.Readiness;
				Geom2d.Vector start = hero.Position;

				TapJoystick button = Buttons()[(int)JoystickButtonType.SPECIAL];
				IPointerDownHandler gestures = UiViews.Field<GestureController>(button, "_gController");
				Vector2 at = button.transform.position;
				gestures.OnPointerDown(new PointerEventData(null) { pointerId = 4, position = at });
				for (int i = 1; i <= 10; i++)
				{
					((IDragHandler)gestures).OnDrag(new PointerEventData(null) { pointerId = 4, position = at + new Vector2(10f * i, 0f) });
					EngineLoop.Step(0.02f);
				}
				((IPointerUpHandler)gestures).OnPointerUp(new PointerEventData(null) { pointerId = 4, position = at + new Vector2(100f, 0f) });
				for (int i = 0; i < 40; i++)
					EngineLoop.Step(0.02f);

				Assert.True(power.Readiness > ready);
				Assert.Equal(6f, Geom2d.Vector.Distance(start, hero.Position), 1);
			}
		}

		/// <summary>
		/// A sync battle's rewards: the player and a second guest in a duel the meta handed to the
		/// battle node; the core loop plays it from BattleLoading, and when the player has won (by
		/// the settings' cheat line) and left the results screen, the meta's rewards take it to
		/// BattleRewards and the balance grows.
		/// </summary>
		[Fact]
		public void ASyncBattleWonGoesToItsRewards()
		{
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(Client.CoreLoop.CoreLoopState.MainMenu);
				int uncom = run.Me.Balance.UncomValue;
				var battle = WinSyncDuel(run, 11);
				Tap(ViewOf<GUIScoreboardAfterbattleScreenView>(Hud(battle).AfterbattleScoreboardScreen).BtnContinue);
				run.StepUntil(Client.CoreLoop.CoreLoopState.BattleRewards);

				Assert.NotEmpty(run.Machine.lastBattleRewardsResponse.WinRewards);
				Assert.Equal(1, run.Me.SyncPvpWins);
				Assert.True(run.Me.Balance.UncomValue > uncom);
			}
		}

		/// <summary>
		/// The player and a second guest in a duel the meta handed to the battle node, played by the
		/// core loop from BattleLoading and won by the settings' cheat line: the finished battle.
		/// </summary>
		static BattleStateMachine WinSyncDuel(CoreLoopRun run, int battleId)
		{
			var players = new[] { run.Me, run.Server.Players.CreateGuest("b", run.Server.Catalog) };
			var lobby = new GameServer.Lobby { BattleId = battleId, Type = BattleScriptType.Duel, State = Shared.Protocol.JoinBattleState.State.ProcessBattle, Players = players.ToList() };
			lobby.Teams = players.Select((p, t) => new Shared.Protocol.BattleTeam((byte)t, new[] { new Shared.Protocol.BattleTeam.Player(p.Id, false) }, 0)).ToArray();
			foreach (var p in players)
			{
				lobby.Selected[p.Id] = p.Heroes.Keys.First();
				lobby.Tokens[p.Id] = GameServer.Players.NewSecret();
				p.Lobby = lobby;
			}
			Assert.True(run.Server.StartBattle(lobby));
			// The opponent as BattleNodeTests plays him.
			Type client = typeof(BattleNodeTests).GetNestedType("PlayerClient", BindingFlags.NonPublic);
			object opponent = Activator.CreateInstance(client, players[1].Id, new Shared.Protocol.AcceptBattleResponse(battleId, run.Server.BattleApplication, run.Server.BattleHost, lobby.Tokens[players[1].Id]), true);
			MethodInfo service = client.GetMethod("Service");

			((Client.CoreLoop.PlayerData)run.Machine.PlayerData).battleServerInfo.Set(new ServerInfo { ServerAddress = run.Server.BattleHost, ServerName = run.Server.BattleApplication, ServerKey = lobby.Tokens[run.Me.Id] });
			run.Machine.SwitchStateWithParameters(Client.CoreLoop.CoreLoopState.BattleLoading,
				new Client.CoreLoop.BattleLoadingContext { Type = BattleType.PvP, SceneName = "BattleScene_3x3" });
			BattleStateMachine battle = null;
			run.StepUntil(() => { service.Invoke(opponent, null); battle = run.Machine.BattleStateMachine; return battle != null && battle.CurrentStateType == BattleStateType.Battle; });
			run.StepUntil(() => { service.Invoke(opponent, null); return Hero(Hud(battle)) != null; });
			Hud(battle).InGameSettings.CheatEnterDelegate("/cmd win");
			run.StepUntil(() => { service.Invoke(opponent, null); return battle.CurrentStateType == BattleStateType.BattleFinished; });
			return battle;
		}

		/// <summary>
		/// When the player's last hero dies the death widget shows and counts down to his respawn;
		/// when he is back, it hides.
		/// </summary>
		[Fact]
		public void DeathWidgetCountsDownTheRespawn()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 25);
			var hud = Hud(battle);
			var death = UiViews.Field<GUIDeathWidgetController>(hud, "_deathWidget");
			// The player's team: control passes to a living hero until none is left.
			for (int i = 0; i < 5 && Hero(hud).IsAlive; i++)
			{
				hud.InGameSettings.CheatEnterDelegate("/cmd killentity self");
				Step(battle, 10);
			}
			IUnit hero = Hero(hud);
			Assert.False(hero.IsAlive);
			var view = ViewOf<GUIDeathWidgetView>(death);
			Assert.True(view.gameObject.activeInHierarchy);
			Text countdown = UiViews.Field<Text>(view.LblCountdown, "_label");
			int first = int.Parse(countdown.text.Replace(" s", ""));
			Assert.InRange(first, 1, 60);
			Step(battle, 60);
			Assert.Equal(string.Format("{0:D2} s", first - 1), countdown.text);
			for (int i = 0; i < 60 * 50 && !hero.IsAlive; i++)
				Step(battle, 1);
			Step(battle, 5);
			Assert.True(hero.IsAlive);
			Assert.False(view != null && view.gameObject.activeInHierarchy);
		}

		/// <summary>
		/// The in-game settings, opened by the HUD's settings button: the joystick type toggle
		/// sets the game's config and the HUD's move stick, the autoattack toggle the config,
		/// return closes the window, and surrender leaves the battle.
		/// </summary>
		[Fact]
		public void InGameSettingsSetTheControlsAndSurrenderLeavesTheBattle()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 25);
			var hud = Hud(battle);
			var settings = OpenSettings(hud);
			Assert.True(settings.gameObject.activeInHierarchy);

			// Each toggle flips its setting whichever way the game config starts (kept between starts).
			bool tapJoystick = Game.GameConfig.UseJoystickWithTap.Get();
			Tap(settings.TglExperimentalJoystick);
			Assert.Equal(!tapJoystick, Game.GameConfig.UseJoystickWithTap.Get());
			Assert.Equal(!tapJoystick, Panel.UseExperimentalJoystick);
			bool autoattack = Game.GameConfig.UseAutoattack.Get();
			Tap(settings.TglEnableAutoattack);
			Assert.Equal(!autoattack, Game.GameConfig.UseAutoattack.Get());

			Tap(settings.BtnReturn);
			Assert.False(settings.gameObject.activeInHierarchy);

			OpenSettings(hud);
			Tap(settings.BtnSurrenderButton);
			Step(battle, 5);
			Assert.NotEqual(BattleStateType.Battle, battle.CurrentStateType);
		}

		/// <summary>
		/// The PvP results screen after a won battle: its Continue button leaves the battle.
		/// </summary>
		[Fact]
		public void ResultsScreenContinueLeavesTheBattle()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 25);
			var hud = Hud(battle);
			hud.InGameSettings.CheatEnterDelegate("/cmd win");
			for (int i = 0; i < 500 && battle.CurrentStateType == BattleStateType.Battle; i++)
				Step(battle, 1);
			Assert.Equal(BattleStateType.BattleFinished, battle.CurrentStateType);
			var results = ViewOf<GUIScoreboardAfterbattleScreenView>(hud.AfterbattleScoreboardScreen);
			Assert.True(results.gameObject.activeInHierarchy);
			Tap(results.BtnContinue);
			Step(battle, 5);
			Assert.NotEqual(BattleStateType.BattleFinished, battle.CurrentStateType);
		}

		/// <summary>
		/// The PvE mission: its dialogue shows a second in and taps page through it until it
		/// closes; its side quest counts the creeps the hero slays and the victory screen lists it;
		/// the victory screen's Continue leaves the battle.
		/// </summary>
		[Fact]
		public void PveDialogueSideQuestAndVictoryScreen()
		{
			var battle = Battle(BattleType.PVE, "BattleScene_PVE_1");
			var hud = Hud(battle);
			var dialogs = UiViews.Field<PVEDialogsModule>(hud, "_pveDialogs");
			for (int i = 0; i < 200 && UiViews.Field<View>(dialogs, "_view")?.gameObject.activeInHierarchy != true; i++)
				Step(battle, 1);
			var dialog = ViewOf<PVEDialogView>(dialogs);
			Assert.True(dialog.gameObject.activeInHierarchy);
			Assert.Contains(dialog.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text.Length > 0);
			for (int i = 0; i < 10 && dialog.gameObject.activeInHierarchy; i++)
				UiViews.Click(UiViews.Field<Button>(dialog, "button"));
			Assert.False(dialog.gameObject.activeInHierarchy);
			Step(battle, 25);
			var quests = UiViews.Field<System.Collections.Generic.List<Trusted.PVEBattleScriptEvents.QuestInfo>>(hud, "_quests");
			Assert.Single(quests);

			hud.InGameSettings.CheatEnterDelegate("/cmd win");
			for (int i = 0; i < 500 && battle.CurrentStateType == BattleStateType.Battle; i++)
				Step(battle, 1);
			var victory = ViewOf<GUIVictoryPVEView>(hud.GUIAfterBattlePveController);
			Assert.True(victory.gameObject.activeInHierarchy);
			Assert.Contains(victory.GetComponentsInChildren<VictoryScreenQuestItem>(), q => q.gameObject.activeInHierarchy);
			Tap(UiViews.Field<UIButtonView>(victory, "_continueButton"));
			Step(battle, 5);
			Assert.NotEqual(BattleStateType.BattleFinished, battle.CurrentStateType);
		}

		/// <summary>
		/// A hit the player's hero deals or takes floats its number over the struck unit from the
		/// unit's fly-off anchor: the hero walks to the enemy heroes till one strikes, and the
		/// shipped fly-off text shows the number, text and shadow drawn.
		/// </summary>
		[Fact]
		public void AHitOfThePlayersHeroFloatsItsNumber()
		{
			var errors = new Errors();
			Log.AddConsumer(errors, false);
			try
			{
				var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3");
				Step(battle, 25);
				var hud = Hud(battle);
				var world = UiViews.Field<IWorldView>(hud, "_world");
				var input = UiViews.Field<IUserInputHandler>(hud, "_userInputHandler");
				Visual.FlyOffText flyOff = null;
				for (int i = 0; i < 3000 && flyOff == null; i++)
				{
					IUnit hero = Hero(hud);
					IUnit enemy = Enumerable.Range(1, 20).Select(id => world.FindUnit(ID<IEntity>.DeserializeFrom(id)))
						.FirstOrDefault(u => u != null && u.IsAlive && u.Role.TeamId != hero.Role.TeamId && u.ClassType.Matches(UnitClassType.Hero));
					input.Move(enemy == null ? new Geom2d.Vector(0, 0) : (enemy.Position - hero.Position).Normalized(), 1f);
					Step(battle, 1);
					flyOff = UnityEngine.Object.FindObjectsOfType<Visual.FlyOffText>().FirstOrDefault(f => f.gameObject.activeInHierarchy);
				}
				Assert.NotNull(flyOff);
				foreach (TextMesh text in new[] { UiViews.Field<TextMesh>(flyOff, "_text"), UiViews.Field<TextMesh>(flyOff, "_shadow") })
				{
					Assert.Matches("^[0-9]+$", text.text);
					Assert.True(text.GetComponent<MeshRenderer>().enabled);
				}
				Assert.DoesNotContain(errors.Lines, e => e.Contains("FlyOffText"));
			}
			finally
			{
				Log.RemoveConsumer(errors);
			}
		}

		/// <summary>
		/// The HUD's debug button opens the camera's presets (the battle camera's own, picked in its
		/// list), the joystick picker and the network quality picker.
		/// </summary>
		[Fact]
		public void TheDebugButtonOpensItsWidgets()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3", true);
			Step(battle, 25);
			var hud = Hud(battle);
			Tap(ViewOf<UIButtonView>(UiViews.Field<GUIButtonController>(hud, "_debugButton")));
			foreach (string widget in new[] { "_cameraPresetController", "_joystickSelector", "_changeNetworkQuality" })
				Assert.True(ViewOf<View>(UiViews.Field<BaseWindowController>(hud, widget)).gameObject.activeInHierarchy, widget);
			Dropdown presets = ViewOf<GUICameraPresetView>(UiViews.Field<BaseWindowController>(hud, "_cameraPresetController")).DrpDnPresets.GetComponent<Dropdown>();
			Assert.Equal("Preset 16_9", presets.options[presets.value].text);
		}

		/// <summary>
		/// The in-game settings' player debug toggle shows the controlled hero's figures over the
		/// screen, as the battle sends them.
		/// </summary>
		[Fact]
		public void ThePlayerDebugToggleShowsTheHerosFigures()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3", true);
			Step(battle, 25);
			var hud = Hud(battle);
			var settings = OpenSettings(hud);
			if (Game.GameConfig.GameSettings.ShowPlayerDebugInfo.Get())
				Tap(settings.TglShowPlayerDebugInfo);
			Tap(settings.TglShowPlayerDebugInfo);
			Step(battle, 25);
			IUnit hero = Hero(hud);
			Text health = GameObject.Find("XDebug").transform.Find("ControlledHeroData/Data/Health").GetComponent<Text>();
			Assert.True(health.isActiveAndEnabled);
			Assert.Equal(hero.Health + "/" + hero.MaxHealth, health.text);
		}

		/// <summary>
		/// The in-game settings' id toggle shows each unit's name and id over it (the heroes' at
		/// their health bar's anchor), and hides them again.
		/// </summary>
		[Fact]
		public void TheIdToggleShowsAndHidesTheUnitsIds()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3", true);
			Step(battle, 25);
			var hud = Hud(battle);
			var settings = OpenSettings(hud);
			if (Game.GameConfig.GameSettings.ShowUnitsIds.Get())
				Tap(settings.TglEnableId);
			Tap(settings.TglEnableId);
			Step(battle, 1);
			Text[] labels = UnityEngine.Object.FindObjectsOfType<Visual.UnitUIView>().Select(v => UiViews.Field<Text>(v, "_textName")).ToArray();
			Assert.Contains(labels, t => t.isActiveAndEnabled && t.text.EndsWith(" id: " + Hero(hud).Id));
			Assert.All(labels, t => Assert.True(t.isActiveAndEnabled && t.text.Contains(" id: "), t.text));
			Tap(settings.TglEnableId);
			Assert.DoesNotContain(labels, t => t.isActiveAndEnabled);
		}

		/// <summary>
		/// The player debug overlay shows the hero's DPS once he strikes, and keeps its peak after he
		/// stops; the fast cheat ResetDPS takes it back to 0.0/0.0 at once.
		/// </summary>
		[Fact]
		public void TheOverlayShowsTheHerosDpsAndResetDpsClearsIt()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3", true);
			Step(battle, 25);
			var hud = Hud(battle);
			Game.GameConfig.SetUseAutoattack(true);
			var settings = OpenSettings(hud);
			if (Game.GameConfig.GameSettings.ShowPlayerDebugInfo.Get())
				Tap(settings.TglShowPlayerDebugInfo);
			Tap(settings.TglShowPlayerDebugInfo);
			Step(battle, 1);
			Transform data = GameObject.Find("XDebug").transform.Find("ControlledHeroData/Data");
			Text dps = data.Find("DPS").GetComponent<Text>();
			var world = UiViews.Field<IWorldView>(hud, "_world");
			var input = UiViews.Field<IUserInputHandler>(hud, "_userInputHandler");
			IUnit hero = Hero(hud);
			IUnit[] enemies = Enumerable.Range(1, 20).Select(id => world.FindUnit(ID<IEntity>.DeserializeFrom(id)))
				.Where(u => u != null && u.Role.TeamId != hero.Role.TeamId && u.ClassType.Matches(UnitClassType.Hero)).ToArray();
			for (int i = 0; i < 3000 && !(dps.text.Length > 0 && !dps.text.StartsWith("0.0/")); i++)
			{
				IUnit enemy = enemies.FirstOrDefault(u => u.IsAlive);
				input.Move(enemy == null ? new Geom2d.Vector(0, 0) : (enemy.Position - hero.Position).Normalized(), 1f);
				Step(battle, 1);
			}
			Assert.Matches("^[1-9][0-9]*\\.[0-9]/", dps.text);
			// He stops striking and the enemy heroes and creeps are killed (a kill by cheat is no hit), for longer
			// than the long count (10 s).
			Game.GameConfig.SetUseAutoattack(false);
			foreach (IUnit enemy in enemies)
				hud.InGameSettings.CheatEnterDelegate("/cmd killentity " + enemy.Id);
			hud.InGameSettings.CheatEnterDelegate("/cmd killallunits");
			Step(battle, 600);
			Assert.Matches("^[1-9][0-9]*\\.[0-9]/", dps.text);
			Tap(settings.GetComponentsInChildren<UICheatButtonView>().First(b => b.ButtonText == "ResetDPS"));
			Step(battle, 5);
			Assert.Equal("0.0/0.0", dps.text);
		}

		/// <summary>The game's errors as its log gives them.</summary>
		class Errors : Log.ILogConsumer
		{
			public readonly System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();

			public void Write(Log.Severity severity, string message, string stackTrace)
			{
				if (severity >= Log.Severity.error)
					Lines.Add(message);
			}
		}

		/// <summary>
		/// The attack button held: with no enemy in reach nothing is struck; with the enemy's
		/// tower in reach the hero strikes it while the button is down. Autoattack is off and the
		/// cheat line keeps anyone else from striking or coming near: the enemy heroes' AI
		/// stopped, the player's other heroes and the creeps killed.
		/// </summary>
		[Fact]
		public void TheHeldAttackButtonStrikesTheEnemyInReach()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 25);
			var hud = Hud(battle);
			Game.GameConfig.SetUseAutoattack(false);
			IUnit hero = Hero(hud);
			var world = UiViews.Field<IWorldView>(hud, "_world");
			IUnit tower = null;
			for (int id = 1; id < 20; id++)
			{
				IUnit unit = world.FindUnit(ID<IEntity>.DeserializeFrom(id));
				if (unit == null || unit.Id.Equals(hero.Id))
					continue;
				bool enemy = unit.Role.TeamId != hero.Role.TeamId;
				if (unit.ClassType.Matches(UnitClassType.Hero))
					hud.InGameSettings.CheatEnterDelegate(enemy ? "/cmd stopai true " + id : "/cmd killentity " + id);
				else if (enemy && (tower == null || Geom2d.Vector.Distance(hero.Position, unit.Position) < Geom2d.Vector.Distance(hero.Position, tower.Position)))
					tower = unit;
			}
			IAbilitySlotInfo attack = hero.AbilitySet.GetSlotInfo(AbilitySlotType.Active, 0);
			Shared.Time ready = attack.Readiness;
			TapJoystick button = Buttons()[(int)JoystickButtonType.ATTACK];
			Touch(battle, button, button.transform.position, 0f, 0f, 50);
			Assert.Equal(ready, attack.Readiness);

			var input = UiViews.Field<IUserInputHandler>(hud, "_userInputHandler");
			for (int i = 0; i < 3000 && Geom2d.Vector.Distance(hero.Position, tower.Position) > 3.5f; i++)
			{
				if (i % 25 == 0)
					hud.InGameSettings.CheatEnterDelegate("/cmd killallunits");
				input.Move((tower.Position - hero.Position).Normalized(), 1f);
				Step(battle, 1);
			}
			input.Move(new Geom2d.Vector(0, 0), 0f);
			Step(battle, 25);
			int health = tower.Health;
			Assert.Equal(ready, attack.Readiness);
			Touch(battle, button, button.transform.position, 0f, 0f, 50);
			Assert.True(attack.Readiness > ready);
			Assert.True(tower.Health < health, "the tower's health " + health + " -> " + tower.Health);
		}

		/// <summary>A drag along the camera presets' distance slider sets its value where the finger is and moves the battle camera.</summary>
		[Fact]
		public void ADragOnTheDistanceSliderMovesTheCamera()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3", true);
			Step(battle, 25);
			var hud = Hud(battle);
			Tap(ViewOf<UIButtonView>(UiViews.Field<GUIButtonController>(hud, "_debugButton")));
			Slider distance = ViewOf<GUICameraPresetView>(UiViews.Field<BaseWindowController>(hud, "_cameraPresetController")).SldrDistance.GetComponent<Slider>();
			float value = distance.value;
			Vector3 camera = Camera.main.transform.position;
			UiViews.Slide(distance, 100f);
			Step(battle, 5);
			Assert.NotEqual(value, distance.value);
			Assert.True(Vector3.Distance(camera, Camera.main.transform.position) > 1f, "the camera stayed at " + camera);
		}

		/// <summary>A drag along the in-game settings' time speed slider sets the battle's time scale.</summary>
		[Fact]
		public void ADragOnTheTimeSpeedSliderSetsTheTimeScale()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3", true);
			Step(battle, 25);
			var hud = Hud(battle);
			Slider speed = OpenSettings(hud).TimeSpeedSlider;
			UiViews.Slide(speed, -100f);
			Assert.Equal(speed.value, UnityEngine.Time.timeScale);
			Assert.InRange(UnityEngine.Time.timeScale, 0.1f, 0.9f);
		}

		/// <summary>
		/// The in-game settings' fast cheats show in their panel in a developers' build, the
		/// template being the first ("KillAllUnits"); a release build hides them all.
		/// </summary>
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void TheFastCheatsShowInTheirPanelOnlyInADevelopersBuild(bool developersBuild)
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3", developersBuild);
			Step(battle, 25);
			var hud = Hud(battle);
			var settings = OpenSettings(hud);
			var shown = settings.GetComponentsInChildren<UICheatButtonView>().Where(b => b.gameObject.activeInHierarchy).ToList();
			if (!developersBuild)
				Assert.Empty(shown);
			else
				Assert.Contains(shown, b => b.ButtonText == "KillAllUnits" && b.transform.parent == settings.FastCheatsPanel.transform);
		}

		/// <summary>
		/// A stick's gestures are found by their type, as the HUD's set-up takes the full-screen tap
		/// control's off by it: the long press the tap control adds is found as a LongPress.
		/// </summary>
		[Fact]
		public void AStickFindsItsLongPressGestureByItsType()
		{
			var battle = Battle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 5);
			var tapControl = UiViews.Field<TapJoystick>(Panel, "_fullScreenTapControl");
			var longPresses = UiViews.Field<GestureController>(tapControl, "_gController").GetGesturesForHandler(tapControl, GestureType.LongPress);
			Assert.NotNull(longPresses);
			Assert.IsType<LongPressGesture>(Assert.Single(longPresses));
		}

		/// <summary>
		/// A sync battle won while the meta connection is down: leaving the results screen takes the
		/// core loop on to Loading (and from there to a new login), with no exception on the way.
		/// </summary>
		[Fact]
		public void ASyncBattleWonWithTheMetaDownGoesToLoading()
		{
			var exceptions = new System.Collections.Generic.List<string>();
			Application.LogCallback log = (text, stack, type) => { if (type == LogType.Exception) exceptions.Add(text); };
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(Client.CoreLoop.CoreLoopState.MainMenu);
				var battle = WinSyncDuel(run, 12);
				GameServer.MetaSession.Close(run.Me.Session.Peer, Network.Core.CloseReason.SERVER_SHUTDOWN, null);
				run.StepUntil(() => !Network.NetworkLayer.Instance.IsMetaConnected);
				Application.logMessageReceived += log;
				try
				{
					Tap(ViewOf<GUIScoreboardAfterbattleScreenView>(Hud(battle).AfterbattleScoreboardScreen).BtnContinue);
					run.StepUntil(() => !run.Machine.CurrentStateType.Equals(Client.CoreLoop.CoreLoopState.Battle));
				}
				finally
				{
					Application.logMessageReceived -= log;
				}
				Assert.Empty(exceptions);
			}
		}
	}
}
