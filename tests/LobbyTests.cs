using System;
using System.Linq;
using System.Reflection;
using Client;
using Client.CoreLoop;
using Client.UI;
using Services.Statistic;
using Shared.Meta;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The lobby and matchmaking: the hero select screen's popups and team slots, the sync lobby
	/// against the server stand-in's battle lobby, the search's cancel and the PvE missions menu.
	/// </summary>
	public class LobbyTests : Network.Client.INetworkResponseListener
	{
		static T Find<T>() where T : Component
		{
			return UnityEngine.Object.FindObjectOfType<T>();
		}

		static LobbyCell[] Cells(GUISelectHeroScreenView view)
		{
			return UiViews.Field<ScrollRect>(UiViews.Field<LobbyHeroScrollView>(view, "_heroesScrollView"), "_scroll").content.GetComponentsInChildren<LobbyCell>();
		}

		static void Tap(LobbyCell cell)
		{
			((IPointerDownHandler)cell).OnPointerDown(new PointerEventData(null));
		}

		/// <summary>
		/// The async lobby as the core loop enters it (no meta connection), with the hero select
		/// screen shown in its shipped scene.
		/// </summary>
		static (CoreLoopStateMachine sm, GUISelectHeroScreenView view) AsyncLobby()
		{
			UiViews.Engine();
			var sm = new CoreLoopStateMachine(new SheduledTaskQueue());
			sm.AddState(CoreLoopState.Init, new InitState(sm));
			sm.SetStartState(CoreLoopState.Init);
			UiViews.LoadBundles();
			// All the bundles are there: the lobby's return button shows.
			bool loaded = false;
			ResourceSystem.Instance.LoadBundleBall("MAIN", () => loaded = true);
			UiViews.StepUntil(() => loaded);
			// What the loading state reads once the bundles are there.
			ResourceSystem.ReloadBlobs();
			sm.SummonersPower = ResourceSystem.LoadSummonersPowerData();
			var playerData = (Client.CoreLoop.PlayerData)sm.PlayerData;
			playerData.commonData.Set(new CommonData { PlayerName = "Tester", PlayerLevel = 10 });
			playerData.heroesPowersSet.Set(new HeroesPowers());
			sm.AddState(CoreLoopState.Lobby, new LobbyState(sm));
			sm.AddState(CoreLoopState.Loading, new LoadingState(sm));
			sm.SwitchStateWithParameters(CoreLoopState.Lobby, new LobbyContext { Type = BattleType.ASYNC_PVP, SceneName = "BattleScene_3x3" });
			UnityPlayer.Player.AddScenePrefab(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
			sm.OnLevelWasLoaded("__Lobby");
			EngineLoop.Step(0.02f);
			return (sm, Find<GUISelectHeroScreenView>());
		}

		/// <summary>
		/// The hero select screen's popups: a tap on a picked hero's ability shows its header and
		/// overview until closed; the summoner's power button lists the powers the level allows,
		/// and the one chosen there is the hero's in the team that goes to battle. A tap on a
		/// filled team slot's delete button empties it and locks ready again.
		/// </summary>
		[Fact]
		public void LobbyPopupsShowTheAbilityAndSetTheSummonersPowerAndATeammateIsRemoved()
		{
			var (sm, view) = AsyncLobby();
			LobbyCell[] cells = Cells(view);
			Tap(cells[0]);

			LobbyAbilityButton ability = UiViews.Field<LobbyAbilityButton[]>(view, "abilityButtons")[0];
			UiViews.Click(UiViews.Field<Button>(ability, "_button"));
			GUIPopupAbilityView abilityPopup = Find<GUIPopupAbilityView>();
			Assert.True(abilityPopup.gameObject.activeSelf);
			Assert.Equal(cells[0].CellData.AbilitiesInfo[0].AbilityOverviewHeader, UiViews.Field<TextMeshProUGUI>(abilityPopup, "_header").text);
			Assert.NotNull(UiViews.Field<Image>(abilityPopup, "_icon").sprite);
			Assert.Same(ability.IconImage.sprite, UiViews.Field<Image>(abilityPopup, "_icon").sprite);
			UiViews.Click(UiViews.Field<UIButtonView>(abilityPopup, "_closeButtonFullscreen"));
			Assert.False(abilityPopup.gameObject.activeSelf);

			// The powers the player's level allows; the one chosen is the hero's when the popup opens again.
			UIButtonView powerButton = UiViews.Field<UIButtonView>(view, "_btnSummonerPower");
			UiViews.Click(powerButton);
			GUIPopupSummonerPowerView powerPopup = Find<GUIPopupSummonerPowerView>();
			Assert.True(powerPopup.gameObject.activeSelf);
			GUISummonerPowerButton[] powers = UiViews.Field<GUISummonerPowerGrid>(powerPopup, "_buttonsGrid").Buttons.Where(b => b.gameObject.activeSelf).ToArray();
			Assert.Equal(sm.SummonersPower.Descriptions.Count(d => d.Enabled && d.AccountLevel <= 10), powers.Length);
			GUISummonerPowerButton other = powers.Last();
			UiViews.Click(other);
			TextMeshProUGUI powerName = UiViews.Field<TextMeshProUGUI>(powerPopup, "_lblPowerName");
			Assert.Equal(other.Info.name, powerName.text);
			UiViews.Click(UiViews.Field<UIButtonView>(powerPopup, "_btnSelectPower"));
			Assert.False(powerPopup.gameObject.activeSelf);
			UiViews.Click(powerButton);
			Assert.Equal(other.Info.name, powerName.text);
			UiViews.Click(powers[0]);
			UiViews.Click(UiViews.Field<UIButtonView>(powerPopup, "_btnSelectPower"));

			// Three heroes fill the team; a slot's delete empties it and locks ready until a pick fills it.
			Tap(cells[1]);
			Tap(cells[2]);
			Assert.True(view.BtnContinue.Enable);
			LobbyTeammateCell[] slots = view.GetComponentsInChildren<LobbyTeammateCell>();
			Assert.Equal(cells[1].CellData.DescriptionId, slots[1].CellData.DescriptionId);
			UiViews.Click(UiViews.Field<UIButtonView>(slots[1], "_btnDelete"));
			Assert.True(slots[1].CellData.IsEmpty());
			Assert.False(view.BtnContinue.Enable);
			Assert.Equal(LobbyCellState.Enable, cells[1].GetState());
			Tap(cells[1]);
			Assert.True(view.BtnContinue.Enable);

			// Return leaves the lobby for the main menu, by the loading screen while the meta is not connected.
			UiViews.Click(view.BtnReturn);
			Assert.Equal(CoreLoopState.Loading, sm.CurrentStateType);
		}

		/// <summary>
		/// Rune pages that arrive while a hero is picked (the player's context pushed again) show
		/// in the picked hero's build list.
		/// </summary>
		[Fact]
		public void LobbyPickedHeroShowsTheRunePagesThatArriveLater()
		{
			var (sm, view) = AsyncLobby();
			LobbyCell[] cells = Cells(view);
			Tap(cells[0]);
			Dropdown pages = UiViews.Field<UIDropDownView>(view, "_dropdownSelectBuild").GetComponent<Dropdown>();
			Assert.Equal(new[] { "RunePage1" }, pages.options.Select(o => o.text));

			var sets = new[] { new RuneSetData { RuneSetID = 1, Name = "Main" }, new RuneSetData { RuneSetID = 2, Name = "Attack", IsDefault = true } };
			((Client.CoreLoop.PlayerData)sm.PlayerData).heroRuneSetsData.Set(new[] { new HeroRuneSetsData { HeroID = cells[0].CellData.DescriptionId, RuneSets = sets } });
			Assert.Equal(new[] { "Main", "Attack" }, pages.options.Select(o => o.text));
		}

		/// <summary>
		/// The hero list is a column that holds the first heroes; a drag up brings on the rest, as
		/// the event system hands a drag to its scroll rect, so every hero is reached and the last picked.
		/// </summary>
		[Fact]
		public void LobbyListReachesEveryHeroByADrag()
		{
			var (sm, view) = AsyncLobby();
			var heroes = ResourceSystem.LoadUnitsDescriptions("Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes")
				.UnitDescriptions.Where(u => u.Value.ClassType == Shared.Battle.UnitClassType.Hero).Select(u => u.Key).ToArray();
			Assert.True(Cells(view).Length < heroes.Length);

			ScrollRect scroll = UiViews.Field<ScrollRect>(UiViews.Field<LobbyHeroScrollView>(view, "_heroesScrollView"), "_scroll");
			var drag = new PointerEventData(null) { button = PointerEventData.InputButton.Left, delta = new Vector2(0f, 10f) };
			scroll.OnBeginDrag(drag);
			for (int i = 0; i < 40; i++)
				scroll.OnDrag(drag);
			scroll.OnEndDrag(drag);
			LobbyCell last = Cells(view).Last();
			Assert.Equal(heroes.Last(), last.CellData.DescriptionId);
			Tap(last);
			Assert.Equal(LobbyCellState.Selected, last.GetState());
		}

		/// <summary>
		/// A developers' build's campaign card opens the PvE missions menu in its scene, which lists
		/// the missions of the campaign; a mission's tap leads to the lobby of that mission's scene.
		/// </summary>
		[Fact]
		public void DevelopersCampaignCardListsTheMissionsAndAMissionLeadsToItsLobby()
		{
			UiViews.Engine();
			var sm = new CoreLoopStateMachine(new SheduledTaskQueue());
			sm.AddState(CoreLoopState.Init, new InitState(sm));
			sm.SetStartState(CoreLoopState.Init);
			UiViews.LoadBundles();
			sm.MissionsData = ResourceSystem.LoadMissionData();
			((Client.CoreLoop.PlayerData)sm.PlayerData).commonData.Set(new CommonData { PlayerName = "Tester", PlayerLevel = 1 });
			var lobby = new LobbyState(sm);
			sm.AddState(CoreLoopState.MainMenu, new MainMenuState(sm));
			sm.AddState(CoreLoopState.PVEMenuState, new PVEMenuState(sm));
			sm.AddState(CoreLoopState.Lobby, lobby);
			var developersBuild = (BindType<bool>)Director.Instance.GameConfig.DevelopersBuild;
			bool wasDevelopersBuild = developersBuild.Get();
			developersBuild.Set(true);
			try
			{
				UiViews.Scene("startup");
				sm.OnLevelWasLoaded("startup");
				sm.SwitchState(CoreLoopState.MainMenu);
				EngineLoop.Step(0.02f);
				UiViews.Click(Find<GUIMenuHomeScreenView>().BtnMainmenuToCampaign);
				Assert.Equal(CoreLoopState.PVEMenuState, sm.CurrentStateType);
				Assert.Equal("PVEMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
				UnityPlayer.Player.AddScenePrefab(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
				sm.OnLevelWasLoaded("PVEMenu");
				EngineLoop.Step(0.02f);

				PVEMenuView menu = Find<PVEMenuView>();
				PVEMissionView[] missions = menu.GetComponentsInChildren<PVEMissionView>();
				var campaign = sm.MissionsData.GetAllMissionsByBattleType(BattleType.CAMPAIGN);
				Assert.NotEmpty(campaign);
				Assert.Equal(campaign.Select(m => m.DisplayName), missions.Select(m => m.MissionName.text));
				UiViews.Click(missions[0]);
				Assert.Equal(CoreLoopState.Lobby, sm.CurrentStateType);
				var context = (LobbyContext)typeof(LobbyState).GetField("_stateContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(lobby);
				Assert.Equal(BattleType.CAMPAIGN, context.Type);
				Assert.Equal(campaign[0].SceneName, context.SceneName);
				Assert.Equal("__Lobby", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
			}
			finally
			{
				developersBuild.Set(wasDevelopersBuild);
			}
		}

		/// <summary>
		/// The quick card's search is cancelled by its button: the meta takes the player out of the
		/// queue and the search window closes, back to the home screen.
		/// </summary>
		[Fact]
		public void SearchCancelLeavesTheQueueAndClosesTheSearch()
		{
			GUIMenuHomeScreenView home = null;
			GUIMatchMakingView search = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => (home = Find<GUIMenuHomeScreenView>()) != null);
				UiViews.Click(home.BtnMainmenuToSyncSolo);
				run.StepUntil(() => run.Me.Lobby != null && (search = Find<GUIMatchMakingView>()) != null);

				UiViews.Click(UiViews.Field<UIButtonView>(search, "_btnCancel"));
				run.StepUntil(() => run.Me.Lobby == null && !search.gameObject.activeSelf);
				Assert.Equal(CoreLoopState.MainMenu, run.Machine.CurrentStateType);
				Assert.True(home.gameObject.activeSelf);
			}
		}

		/// <summary>
		/// The sync lobby with a teammate who plays at the protocol level: the teammate takes the
		/// hero the player looks at, so the player's accept gets the "hero taken" warning and his
		/// pick is undone; once the teammate turns to another hero, the player's pick is accepted,
		/// the battle is made and the lobby goes to BattleLoading.
		/// </summary>
		[Fact]
		public void SyncLobbyWarnsOfATakenHeroAndAcceptsThePickThroughToBattleLoading()
		{
			GUIMenuHomeScreenView home = null;
			GUIAcceptBattleView accept = null;
			GUISelectHeroScreenView view = null;
			using (var run = new CoreLoopRun())
			{
				run.Server.HeroSelectTime = TimeSpan.FromMinutes(2);
				run.StepUntil(() => (home = Find<GUIMenuHomeScreenView>()) != null);
				GameServer.Player mate;
				short hero = run.Server.Catalog.StarterHeroes.First(), other = run.Server.Catalog.StarterHeroes.Skip(1).First();
				lock (run.Server.Players.Sync)
				{
					mate = run.Server.Players.CreateGuest("mate-device", run.Server.Catalog);
					mate.Key = GameServer.Players.NewSecret();
				}
				var meta = new Network.MetaNetwork(mate.Id, 10000);
				bool acknowledged = false;
				meta.OnConnectionAcknowledge = () => acknowledged = true;
				string error;
				Assert.True(meta.ConnectToFrontServer("127.0.0.1:" + run.Server.MetaPort, run.Server.MetaApplication, mate.Key, out error), error);
				Func<Common.MetaGame.MetaCommand, byte, Shared.BinarySerializer.IDataStruct, Common.MetaGame.Error> query = (command, sub, data) =>
				{
					Network.ClientMessage answer = null;
					meta.SendQuery(command, sub, data, this).ResponseHandler(m => answer = m);
					run.StepUntil(() => { meta.Service(); return answer != null; });
					return answer.ResponseState;
				};
				try
				{
					run.StepUntil(() => { meta.Service(); return acknowledged; });
					// The player searches; the teammate asks to match now, with whoever waits.
					UiViews.Click(home.BtnMainmenuToSyncSolo);
					run.StepUntil(() => run.Me.Lobby != null);
					query(Common.MetaGame.MetaCommand.GAME_OPERATION, (byte)Common.MetaGame.GameSubCommand.joinBattle, new Shared.Protocol.JoinBattleRequest(Shared.Battle.BattleScriptType.pvp, true));
					query(Common.MetaGame.MetaCommand.GAME_OPERATION, (byte)Common.MetaGame.GameSubCommand.acceptBattle, null);
					run.StepUntil(() => (accept = Find<GUIAcceptBattleView>()) != null);
					UiViews.Click(UiViews.Field<UIButtonView>(accept, "_btnAccept"));
					run.StepUntil(() => (view = Find<GUISelectHeroScreenView>()) != null);
					Assert.Equal(CoreLoopState.SyncLobby, run.Machine.CurrentStateType);

					LobbyCell mine = Cells(view).First(c => c.CellData.DescriptionId == hero);
					Tap(mine);
					Assert.True(view.BtnContinue.Enable);
					Assert.Equal(Common.MetaGame.Error.OK, query(Common.MetaGame.MetaCommand.BATTLE, (byte)Common.MetaGame.BattleSubCommand.CHOOSE_HERO, new Shared.Protocol.SetHeroRequest { heroId = hero }));
					UiViews.Click(view.BtnContinue);
					GUIAlertView warning = null;
					run.StepUntil(() => (warning = UnityEngine.Object.FindObjectsOfType<GUIAlertView>().FirstOrDefault(a => a.GetType() == typeof(GUIAlertView))) != null);
					Assert.Contains(I2.Loc.ScriptLocalization.warnings.hero_is_taken_title, UiViews.Field<TextMeshProUGUI>(warning, "_lblTitle").text);
					UiViews.Click(UiViews.Field<UIButtonView>(warning, "_btnCancel"));
					Assert.False(view.BtnContinue.Enable);
					run.StepUntil(() => mine.GetState() == LobbyCellState.Locked);

					// The teammate turns to his other hero: the player's is free again, and taken.
					query(Common.MetaGame.MetaCommand.BATTLE, (byte)Common.MetaGame.BattleSubCommand.CHOOSE_HERO, new Shared.Protocol.SetHeroRequest { heroId = other });
					run.StepUntil(() => mine.GetState() == LobbyCellState.Enable);
					Tap(mine);
					UiViews.Click(view.BtnContinue);
					run.StepUntil(CoreLoopState.BattleLoading);
					Assert.Equal(hero, run.Me.Lobby.Selected[run.Me.Id]);
					Assert.Equal(Shared.Protocol.JoinBattleState.State.ProcessBattle, run.Me.Lobby.State);
				}
				finally
				{
					meta.Stop();
				}
			}
		}
	}
}
