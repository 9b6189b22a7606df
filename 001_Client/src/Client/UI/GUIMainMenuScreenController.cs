/*
 * Drives main menu navigation. Bottom-bar clicks, the header back and store buttons and outside
 * SwitchToScreen calls all end in HandleSwitchToScreen, which updates the header, asks the shared
 * background controller to show or hide the promo, notifies screen-show listeners and selects the
 * matching bottom button. View handlers are attached in OnWindowWillShow, which also applies the
 * start screen, and detached in OnWindowWillHide. The view is cast from View on first use and
 * cached.
 */
using System;
using UISystem;
using UnityEngine.Events;

namespace Client.UI
{
	public class GUIMainMenuScreenController : BaseWindowController
	{
		/// <summary>
		/// Screen applied by OnWindowWillShow each time the window opens.
		/// </summary>
		private ScreenType _startScreen = ScreenType.Home;
		/// <summary>
		/// Created lazily on the first registration, so it stays null until someone listens.
		/// </summary>
		private ScreenEvent _onScreenShowEvent;
		private GUIMainMenuBackgroundController _backController;

		private GUIMainMenuScreenView _localView;

		private GUIMainMenuScreenView localView
		{
			get
			{
				if(_localView == null)
					_localView = View as GUIMainMenuScreenView;

				return _localView;
			}
		}

		public GUIMainMenuScreenController(GUIMainMenuBackgroundController backgroundController, ScreenType startScreen = ScreenType.Home) 
			: base(null, UISystem.Constants.WindowType.GUI_MainMenu)
		{
			_backController = backgroundController;
			_startScreen = startScreen;
		}

		public override string GetPathToView()
		{
			return "Assets/Prefabs/Screens/MainMenu/GUI_MainMenu.prefab";
		}

		public void SetupPlayerInfo(string name, int level, string avatarPath = null)
		{
			localView.header.SetupPlayerInfo(name, level, avatarPath);
		}

		public void UpdateCurrencies(int uncomValue, int rareValue)
		{
			localView.header.UpdateCurrencies(uncomValue, rareValue);
		}

		public void SwitchToScreen(ScreenType screen)
		{
			HandleSwitchToScreen(screen);
		}

		public override void OnWindowWillShow()
		{
			base.OnWindowWillShow();

			// Handlers attached here are detached in OnWindowWillHide; the two must stay paired,
			// or bottom-bar clicks would reach HandleMainMenuButtonClick more than once.
			localView.header.SetupBackButtonListener(HandleBtnBackClicked);
			localView.header.SetupStoreButtonListener(HandleBtnStoreClicked);
			localView.header.SetupPlayerInfoButtonListener(HandlePlayerInfoClicked);

			localView.OnButtonClicked += HandleMainMenuButtonClick;

			HandleSwitchToScreen(_startScreen);
		}

		public override void OnWindowWillHide()
		{
			localView.OnButtonClicked -= HandleMainMenuButtonClick;

			localView.header.RemoveBackButtonListener(HandleBtnBackClicked);
			localView.header.RemoveStoreButtonListener(HandleBtnStoreClicked);
			localView.header.RemovePlayerInfoButtonListener(HandlePlayerInfoClicked);

			base.OnWindowWillHide();
		}

		public void RegisterScreenShowListener(UnityAction<ScreenType> listener)
		{
			// Null listeners are ignored; removing before any registration does nothing.
			if(_onScreenShowEvent == null)
				_onScreenShowEvent = new ScreenEvent();

			if(listener != null)
				_onScreenShowEvent.AddListener(listener);
		}

		public void RemoveScreenShowListener(UnityAction<ScreenType> listener)
		{
			if(_onScreenShowEvent == null)
				return;

			if(listener != null)
				_onScreenShowEvent.RemoveListener(listener);
		}

		public void UpdateQuestsData(bool hasQuests)
		{
			localView.GetButtonForType(MainMenuButtonType.Quests).SwitchNotificationBadge(hasQuests);
		}

		public void UpdateFriendRequestData(bool hasUnconfirmedRequests)
		{
			localView.GetButtonForType(MainMenuButtonType.Friends).SwitchNotificationBadge(hasUnconfirmedRequests);
		}



		private void HandleMainMenuButtonClick(MainMenuButtonType type)
		{
			HandleSwitchToScreen(TabToScreen(type));
		}

		private void HandleBtnBackClicked()
		{
			HandleSwitchToScreen(ScreenType.Home);
		}

		private void HandleBtnStoreClicked()
		{
			// Store keeps the current bottom-bar selection, since bottom buttons are not updated
			// for it.
			HandleSwitchToScreen(ScreenType.CrystalStore, false);
		}

		private void HandlePlayerInfoClicked()
		{

		}

		/// <summary>
		/// Button types without a screen map to ScreenType.None.
		/// </summary>
		private ScreenType TabToScreen(MainMenuButtonType type)
		{
			ScreenType screen = ScreenType.None;

			switch(type)
			{
				case MainMenuButtonType.Heroes:
					screen = ScreenType.HeroRoster;
					break;
				case MainMenuButtonType.Powers:
					screen = ScreenType.Powers;
					break;
				case MainMenuButtonType.Quests:
					screen = ScreenType.Quests;
					break;
				case MainMenuButtonType.Friends:
					screen = ScreenType.Friends;
					break;
				case MainMenuButtonType.Settings:
					screen = ScreenType.Settings;
					break;
				case MainMenuButtonType.InviteFBFriends:
					screen = ScreenType.InviteFBFriends;
					break;
				default:
					break;
			}

			return screen;
		}

		/// <summary>
		/// Screens without a bottom button, such as Home or CrystalStore, map to
		/// MainMenuButtonType.None; SwitchToButton then unselects and enables every button whose
		/// type is not None.
		/// </summary>
		private MainMenuButtonType ScreenToTab(ScreenType screen)
		{
			MainMenuButtonType type = MainMenuButtonType.None;

			switch(screen)
			{
				case ScreenType.HeroRoster:
					type = MainMenuButtonType.Heroes;
					break;
				case ScreenType.Powers:
					type = MainMenuButtonType.Powers;
					break;
				case ScreenType.Quests:
					type = MainMenuButtonType.Quests;
					break;
				case ScreenType.Friends:
					type = MainMenuButtonType.Friends;
					break;
				case ScreenType.Settings:
					type = MainMenuButtonType.Settings;
					break;
				case ScreenType.InviteFBFriends:
					type = MainMenuButtonType.InviteFBFriends;
					break;
				default:
					break;
			}

			return type;
		}

		/// <summary>
		/// Home brings back player info; the four list screens hide it and the text slot and set a
		/// localized title. Settings, FindFriend and any other screen leave the header as it was.
		/// </summary>
		private void UpdateHeaderForScreen(ScreenType type)
		{
			switch(type)
			{
				case ScreenType.Home:
					localView.header.ShowPlayerInfo();
					break;

				case ScreenType.HeroRoster:
					localView.header.HidePlayerInfo();
					localView.header.HideTextSlot();
					localView.header.SetHeaderText(I2.Loc.ScriptLocalization.Get("hero_roster_screen/header_label_text"));
					break;

				case ScreenType.Powers:
					localView.header.HidePlayerInfo();
					localView.header.HideTextSlot();
					localView.header.SetHeaderText(I2.Loc.ScriptLocalization.Get("summoner_power/header_label_text"));
					break;

				case ScreenType.Quests:
					localView.header.HidePlayerInfo();
					localView.header.HideTextSlot();
					localView.header.SetHeaderText (I2.Loc.ScriptLocalization.Get ("daily_quests_screen/header_label_text"));
					break;

				case ScreenType.Friends:
					localView.header.HidePlayerInfo();
					localView.header.HideTextSlot();
					localView.header.SetHeaderText(I2.Loc.ScriptLocalization.Get ("friends_screen/friends_title"));
					break;

				case ScreenType.Settings:
					break;
				case ScreenType.FindFriend:
					break;
			}
		}

		/// <summary>
		/// Home shows the background promo, the three listed screens leave it unchanged, and every
		/// other screen hides it.
		/// </summary>
		private void UpdatePromoForScreen(ScreenType screen)
		{
			switch(screen)
			{
				case ScreenType.Settings:
				case ScreenType.InviteFBFriends:
				case ScreenType.CrystalStore:
					// do not change promo for this screens
					break;

				case ScreenType.Home:
					_backController.SwitchPromo(true);
					break;
				default:
					_backController.SwitchPromo(false);
					break;
			}
		}

		/// <summary>
		/// Example: clicking Heroes gives ScreenType.HeroRoster, which sets the roster title, hides
		/// the promo, notifies listeners with HeroRoster and selects the Heroes button.
		/// </summary>
		private void HandleSwitchToScreen(ScreenType screen, bool shouldUpdateBottomButtons = true)
		{
			UpdateHeaderForScreen(screen);
			UpdatePromoForScreen(screen);

			if(_onScreenShowEvent != null)
				_onScreenShowEvent.Invoke(screen);

			if(shouldUpdateBottomButtons)
				localView.SwitchToButton(ScreenToTab(screen));
		}

		/// <summary>
		/// Non-generic subclass so the one-argument UnityEvent can be instantiated and serialized
		/// by Unity.
		/// </summary>
		[Serializable]
		private class ScreenEvent : UnityEvent<ScreenType>
		{}
	}
}
