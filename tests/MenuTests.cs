using System;
using System.Linq;
using Client.CoreLoop;
using Client.UI;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The main menu's screens as the core loop shows them against the server stand-in, with the shipped views.
	/// </summary>
	public class MenuTests
	{
		static T Shown<T>(CoreLoopRun run) where T : Component
		{
			T view = null;
			run.StepUntil(() => (view = UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(v => v.gameObject.activeInHierarchy)) != null);
			// The view wakes as it loads; its window shows it in the frames after.
			for (int i = 0; i < 10; i++)
				EngineLoop.Step(0.02f);
			return view;
		}

		static string Text(Component owner, string field)
		{
			return UiViews.Field<TextMeshProUGUI>(owner, field).text;
		}

		/// <summary>
		/// A touch on a button as the event system hands it on: pointer down (a rune slot reacts to it), then the click.
		/// </summary>
		static void Tap(UIButtonView button)
		{
			((IPointerDownHandler)button).OnPointerDown(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
			UiViews.Click(button);
		}

		/// <summary>
		/// The header shows the meta's name, level and currencies, and follows a change the meta pushes (a new
		/// player names himself, and is no longer new); its Store button shows the "section locked" alert.
		/// </summary>
		[Fact]
		public void HeaderShowsThePlayerAndItsStoreButtonTheLockedAlert()
		{
			using (var run = new CoreLoopRun())
			{
				GUIMainMenuScreenView menu = Shown<GUIMainMenuScreenView>(run);
				GUIHeaderView header = menu.header;
				GUIPlayerInfoButtonView info = UiViews.Field<GUIPlayerInfoButtonView>(header, "_btnPlayerInfo");
				run.StepUntil(CoreLoopState.MainMenu);
				run.StepUntil(() => Text(info, "_lblPlayerName") != "");
				Assert.Equal(run.Me.Name, Text(info, "_lblPlayerName"));
				Assert.Equal(run.Me.Level.ToString(), Text(info, "_lblPlayerLevel"));
				Assert.Equal(run.Me.Balance.UncomValue.ToString(), Text(header, "_lblUncomCurrency"));
				Assert.Equal(run.Me.Balance.RareValue.ToString(), Text(header, "_lblRareCurrency"));

				MsgBoxInputView dialog = Shown<MsgBoxInputView>(run);
				UiViews.Field<InputField>(dialog, "_inputField").text = "Hero42";
				UiViews.Click(UiViews.Field<Button>(dialog, "_confirmButton"));
				run.StepUntil(() => Text(info, "_lblPlayerName") == "Hero42");
				// The meta no longer counts him a new player.
				Assert.False(run.Machine.IsNewPlayer());

				UiViews.Click(UiViews.Field<UIButtonView>(header, "_btnToStore"));
				GUIAlertView alert = Shown<GUIAlertView>(run);
				Assert.Equal(I2.Loc.ScriptLocalization.warnings.section_locked_text, Text(alert, "_lblMessage"));
			}
		}

		/// <summary>
		/// The settings screen keeps a toggle's choice when it opens again; a promo code typed in the form
		/// ABC-1234-WXYZ goes to the meta, which knows no code: "Invalid code!".
		/// </summary>
		[Fact]
		public void SettingsKeepTheTogglesAndAnUnknownPromoCodeIsInvalid()
		{
			using (var run = new CoreLoopRun())
			{
				GUIMainMenuScreenView menu = Shown<GUIMainMenuScreenView>(run);
				run.StepUntil(CoreLoopState.MainMenu);
				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Settings));
				GUISettingsScreenView settings = Shown<GUISettingsScreenView>(run);
				bool sound = settings.TogleSwitchAudio.isOn;
				settings.TogleSwitchAudio.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
				Assert.Equal(!sound, Director.Instance.GameConfig.GameSettings.SoundEnabled.Get());

				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Heroes));
				run.StepUntil(() => !settings.gameObject.activeSelf);
				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Settings));
				settings = Shown<GUISettingsScreenView>(run);
				Assert.Equal(!sound, settings.TogleSwitchAudio.isOn);

				Assert.False(settings.btnRedeemPromoCode.Enable);
				UnityPlayer.Commands.Keys(settings.promoInputField, "abc1234wxyz");
				Assert.Equal("ABC-1234-WXYZ", settings.promoInputField.text);
				UiViews.Click(settings.btnRedeemPromoCode);
				run.StepUntil(() => settings.lblPromoStatus.text == "Invalid code!");
			}
		}

		/// <summary>
		/// The summoner's powers screen lists the enabled powers of the shipped data with the first chosen;
		/// a tap on another shows its name and description.
		/// </summary>
		[Fact]
		public void PowersScreenListsThePowersAndShowsTheOneChosen()
		{
			using (var run = new CoreLoopRun())
			{
				GUIMainMenuScreenView menu = Shown<GUIMainMenuScreenView>(run);
				run.StepUntil(CoreLoopState.MainMenu);
				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Powers));
				GUISummonerPowerScreenView powers = Shown<GUISummonerPowerScreenView>(run);
				var enabled = run.Machine.SummonersPower.Descriptions.Where(d => d.Enabled).ToArray();
				GUISummonerPowerButton[] buttons = UiViews.Field<GUISummonerPowerGrid>(powers, "_buttonsGrid").GetComponentsInChildren<GUISummonerPowerButton>()
					.Where(b => b.gameObject.activeSelf).ToArray();
				Assert.Equal(enabled.Select(d => d.Id), buttons.Select(b => b.Info.id));
				Assert.Equal(enabled[0].Name, Text(powers, "_lblPowerName"));

				UiViews.Click(buttons[1]);
				Assert.Equal(enabled[1].Name, Text(powers, "_lblPowerName"));
				Assert.Equal(enabled[1].Description, Text(powers, "_lblPowerDescription"));
			}
		}

		/// <summary>
		/// The hero roster opens an owned hero's info; a next one not owned and is bought; back on the first,
		/// a rune page is picked, renamed through the input popup, edited (a rune equipped) and saved. The meta keeps each.
		/// </summary>
		[Fact]
		public void HeroInfoBuysTheNextHeroAndPicksRenamesAndSavesARunePage()
		{
			using (var run = new CoreLoopRun())
			{
				GUIMainMenuScreenView menu = Shown<GUIMainMenuScreenView>(run);
				run.StepUntil(CoreLoopState.MainMenu);
				GameServer.HeroState[] heroes;
				lock (run.Server.Players.Sync)
				{
					heroes = run.Me.Heroes.Values.ToArray();
					foreach (GameServer.HeroState h in heroes)
						h.RuneSets.Add(new Shared.Protocol.PlayerContext.HeroRuneSet(h.Id, 1, "Second", false, GameServer.Catalog.ToRunes(new byte[0])));
					run.Server.Meta.PushContext(run.Me);
				}

				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Heroes));
				Shown<GUIHeroRosterScreenView>(run);
				HeroRosterSlot owned = UnityEngine.Object.FindObjectsOfType<HeroRosterSlot>()
					.Last(c => c.gameObject.activeInHierarchy && UiViews.Field<GameObject>(c, "_objOwnedHeroPanel").activeSelf);
				UiViews.Click(UiViews.Field<UIButtonView>(owned, "_btnSelectHero"));
				string hero = Text(owned, "_lblHeroName");
				GUIHeroInfoScreenView info = Shown<GUIHeroInfoScreenView>(run);
				Assert.Equal(hero, Text(info.headerView, "_lblText"));

				GUIHeroInfoPanelView[] panels = UiViews.Field<GUIHeroInfoPanelView[]>(info, "_panels");
				int uncom = run.Me.Balance.UncomValue;
				UIButtonView buy = UiViews.Field<UIButtonView>(panels[0], "_btnBuyHeroUncommonCurrency");
				for (int i = 0; i < 6 && !buy.gameObject.activeInHierarchy; i++)
				{
					string shown = Text(info.headerView, "_lblText");
					UiViews.Click(info.BtnNextHero);
					run.StepUntil(() => Text(info.headerView, "_lblText") != shown && info.BtnNextHero.Enable);
				}
				UiViews.Click(buy);
				run.StepUntil(() => run.Me.Heroes.Count == 4 && Text(info.headerView, "_lblUncomCurrency") == run.Me.Balance.UncomValue.ToString() && info.BtnPrevHero.Enable);
				Assert.True(run.Me.Balance.UncomValue < uncom);
				for (int i = 0; i < 6 && Text(info.headerView, "_lblText") != hero; i++)
				{
					string shown = Text(info.headerView, "_lblText");
					UiViews.Click(info.BtnPrevHero);
					run.StepUntil(() => Text(info.headerView, "_lblText") != shown && info.BtnPrevHero.Enable);
				}
				Assert.Equal(hero, Text(info.headerView, "_lblText"));

				UiViews.Click(UiViews.Field<UIButtonView>(panels[0], "_btnEditBuild"));
				GUIHeroInfoRunesPanelView runes = Assert.IsType<GUIHeroInfoRunesPanelView>(panels.Single(p => p.gameObject.activeSelf));
				// An owned hero's runes show no buy button.
				Assert.False(UiViews.Field<UIButtonView>(runes, "_btnBuyHeroUncomCurrency").gameObject.activeInHierarchy);
				Dropdown pages = UiViews.Field<UIDropDownView>(runes, "_dropdownSelectBuild").GetComponent<Dropdown>();
				run.StepUntil(() => pages.options.Count == 2);
				// The picked item of the dropdown's list.
				pages.value = 1;
				UiViews.Click(UiViews.Field<UIButtonView>(runes, "_btnBuildEditName"));
				GUIInputPoputView popup = Shown<GUIInputPoputView>(run);
				UIInputFieldView name = UiViews.Field<UIInputFieldView>(popup, "_input");
				Assert.Equal("Second", name.Text);
				UnityPlayer.Commands.Keys(name.GetComponent<InputField>(), "Attack");
				UiViews.Click(UiViews.Field<UIButtonView>(popup, "_btnAccept"));
				run.StepUntil(() => heroes.Any(h => h.RuneSets[1].Name == "Attack") && pages.options[1].text == "Attack");

				pages.value = 1;
				GUIHeroInfoRunesLevelPanelView[] levels = UiViews.Field<GUIHeroInfoRunesLevelPanelView[]>(runes, "_runeLevels");
				Tap(UiViews.Field<GUIHeroInfoRuneButtonView[]>(levels[0], "_runeButtons")[0]);
				GUIHeroInfoRuneInfoView rune = UiViews.Field<GUIHeroInfoRuneInfoView>(info, "_runeInfoView");
				Assert.True(rune.gameObject.activeSelf);
				Assert.Equal(I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/equip_rune_action"), Text(rune, "_lblRuneAction"));
				UiViews.Click(UiViews.Field<UIButtonView>(rune, "_btnRuneAction"));
				UiViews.Click(UiViews.Field<UIButtonView>(runes, "_btnSaveBuild"));
				run.StepUntil(() => heroes.Any(h => h.RuneSets[1].Runes.Items.Select(r => r.Id).SequenceEqual(new byte[] { 0 })));
			}
		}

		/// <summary>
		/// The hero roster's first tab is a row of cards that holds the first heroes; a drag to the left, as the
		/// event system hands it to its scroll rect, brings on the rest, up to the last hero of the data.
		/// </summary>
		[Fact]
		public void HeroRosterReachesEveryHeroByADrag()
		{
			using (var run = new CoreLoopRun())
			{
				GUIMainMenuScreenView menu = Shown<GUIMainMenuScreenView>(run);
				run.StepUntil(CoreLoopState.MainMenu);
				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Heroes));
				GUIHeroRosterScreenView roster = Shown<GUIHeroRosterScreenView>(run);
				ScrollRect scroll = UiViews.Field<ScrollRect>(roster.heroScrollView, "_scroll");
				int heroes = run.Server.Catalog.Heroes.Count;
				Assert.InRange(scroll.content.GetComponentsInChildren<HeroRosterSlot>().Length, 4, heroes - 1);

				var drag = new PointerEventData(null) { button = PointerEventData.InputButton.Left, delta = new Vector2(-10f, 0f) };
				scroll.OnBeginDrag(drag);
				for (int i = 0; i < 40; i++)
					scroll.OnDrag(drag);
				scroll.OnEndDrag(drag);
				Assert.Equal(heroes, scroll.content.GetComponentsInChildren<HeroRosterSlot>().Length);
			}
		}

		/// <summary>
		/// In hero info's rune tree, a rune of the next level (the first comes with the hero) is bought through its
		/// info's buy button: the meta holds it and takes its price, and the tree shows it equipped in the page.
		/// </summary>
		[Fact]
		public void HeroInfoBuysARuneOfTheNextLevel()
		{
			using (var run = new CoreLoopRun())
			{
				GUIMainMenuScreenView menu = Shown<GUIMainMenuScreenView>(run);
				run.StepUntil(CoreLoopState.MainMenu);
				int uncom = run.Me.Balance.UncomValue;
				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Heroes));
				Shown<GUIHeroRosterScreenView>(run);
				UiViews.Click(UiViews.Field<UIButtonView>(UnityEngine.Object.FindObjectsOfType<HeroRosterSlot>()
					.First(c => c.gameObject.activeInHierarchy && UiViews.Field<GameObject>(c, "_objOwnedHeroPanel").activeSelf), "_btnSelectHero"));
				GUIHeroInfoScreenView info = Shown<GUIHeroInfoScreenView>(run);
				GUIHeroInfoPanelView[] panels = UiViews.Field<GUIHeroInfoPanelView[]>(info, "_panels");
				UiViews.Click(UiViews.Field<UIButtonView>(panels[0], "_btnEditBuild"));
				GUIHeroInfoRunesLevelPanelView[] levels = UiViews.Field<GUIHeroInfoRunesLevelPanelView[]>(panels[2], "_runeLevels");
				GUIHeroInfoRuneButtonView slot = UiViews.Field<GUIHeroInfoRuneButtonView[]>(levels[1], "_runeButtons")[2];
				run.StepUntil(() => slot.RuneSlotInfo.level == 2);
				Assert.Equal(RuneState.Disabled, slot.RuneState);

				Tap(slot);
				GUIHeroInfoRuneInfoView rune = UiViews.Field<GUIHeroInfoRuneInfoView>(info, "_runeInfoView");
				Assert.Equal(I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/buy_rune_action"), Text(rune, "_lblRuneAction"));
				UIButtonView buy = UiViews.Field<UIButtonView>(rune, "_btnRuneAction");
				Assert.True(buy.Enable);
				UiViews.Click(buy);
				run.StepUntil(() => slot.RuneState == RuneState.Equiped);
				lock (run.Server.Players.Sync)
				{
					Assert.Contains(run.Me.Heroes.Values, h => h.Runes.Contains((byte)slot.RuneSlotInfo.runeID));
					Assert.Equal(uncom - 300, run.Me.Balance.UncomValue);
				}
			}
		}

		/// <summary>
		/// On a later start of a player who named himself on an earlier one, the main menu shows the daily event
		/// the meta's web server gives (its image, no link); its close button hides it.
		/// </summary>
		[Fact]
		public void DailyEventShowsOnALaterStartOfANamedPlayer()
		{
			using (var run = new CoreLoopRun())
			{
				// A later start on this device.
				((Client.CoreLoop.PlayerData)run.Machine.PlayerData).isFirstLaunch.Set(false);
				run.StepUntil(CoreLoopState.Loading);
				// The config's daily event is on the server the README starts; the test's is on a free port.
				Network.NetworkLayer.Instance.InitDailyEvent("http://127.0.0.1:" + run.Server.HttpPort + "/daily_event");
				run.StepUntil(() => run.Machine.PlayerData.PlayerID.Get() != 0);
				lock (run.Server.Players.Sync)
				{
					// What the meta keeps of a player who named himself.
					run.Server.Players.Rename(run.Me, "Hero42");
					run.Me.Conversions |= 1;
				}
				DailyEventView daily = Shown<DailyEventView>(run);
				Assert.Equal(CoreLoopState.MainMenu, run.Machine.CurrentStateType);
				Assert.NotNull(UiViews.Field<RawImage>(daily, "Image").texture);
				Assert.False(UiViews.Field<Button>(daily, "MoreButton").gameObject.activeSelf);
				UiViews.Click(UiViews.Field<Button>(daily, "CloseButton"));
				run.StepUntil(() => !daily.gameObject.activeInHierarchy);
			}
		}

		/// <summary>
		/// Won battles count for the daily quests; the quests screen shows the complete slot, whose button shows
		/// the quest's rewards in the reward alert, and Collect takes the slot out of the list; the meta gives the
		/// rewards and the header shows the new balance.
		/// </summary>
		[Fact]
		public void QuestsCompleteSlotIsCollectedThroughTheRewardAlert()
		{
			using (var run = new CoreLoopRun())
			{
				GUIMainMenuScreenView menu = Shown<GUIMainMenuScreenView>(run);
				run.StepUntil(CoreLoopState.MainMenu);
				var quest = run.Server.Catalog.Quests[0];
				var win = new Shared.Meta.BattlePlayerResult { PlayerId = run.Me.Id, ResultType = Shared.Meta.BattleResultType.Win, HeroDescriptionId = run.Me.Heroes.Keys.First() };
				for (int i = 0; i < quest.CounterMax; i++)
				{
					bool saved = false;
					Network.NetworkLayer.Instance.MetaNetwork.SendQuery(Common.MetaGame.MetaCommand.Game, (byte)Common.MetaGame.ArenaMessages.SAVE_ASYNC_BATTLE_RESULT,
						new Shared.Protocol.SaveAsyncBattleResultRequest(Shared.Meta.BattleType.AsyncPVP, new[] { win }), run.Machine).ResponseHandler(msg => saved = true);
					run.StepUntil(() => saved);
				}
				run.StepUntil(() => run.Machine.PlayerData.HasNewQuests.Get());
				int uncom = run.Me.Balance.UncomValue;

				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Quests));
				Client.UI.Quests.GUIQuestsView quests = Shown<Client.UI.Quests.GUIQuestsView>(run);
				ScrollRect list = UiViews.Field<ScrollRect>(quests.ScrollView, "_scroll");
				Client.UI.Quests.GUIQuestSlot slot = null;
				run.StepUntil(() => (slot = list.content.GetComponentsInChildren<Client.UI.Quests.GUIQuestSlot>().FirstOrDefault(s => Text(s, "titleLabel") == quest.Name)) != null);
				UiViews.Click(UiViews.Field<Button>(slot, "completeButton"));
				GUIRewardAlertView alert = Shown<GUIRewardAlertView>(run);
				Assert.Equal(quest.Rewards.Select(r => r.Value.ToString()), alert.GetComponentsInChildren<SmallRewardSlot>().Select(r => Text(r, "quantityLabel")));

				UiViews.Click(UiViews.Field<UIButtonView>(alert, "_btnCancel"));
				run.StepUntil(() => !alert.gameObject.activeInHierarchy);
				Assert.DoesNotContain(quest.Name, list.content.GetComponentsInChildren<Client.UI.Quests.GUIQuestSlot>().Select(s => Text(s, "titleLabel")));
				Assert.Equal(uncom + quest.Rewards[0].Value, run.Me.Balance.UncomValue);
				run.StepUntil(() => Text(menu.header, "_lblUncomCurrency") == run.Me.Balance.UncomValue.ToString() && !run.Machine.PlayerData.HasNewQuests.Get());
			}
		}
	}
}
