/*
 * Main home screen. Its controller is created in the constructor and kept across Hide. Show and
 * Hide wire the scene, login, support and party buttons and the support message feed. Activate and
 * Deactivate bind two Facebook state flags so the login button's visibility follows them. A
 * HomeContext supplies the tutorial flag.
 */
using UISystem;
using Shared.Meta;

namespace Client.UI
{
	public class HomeContext
	{
		public bool isTutorialShow;

		public HomeContext()
		{
		}
	}

	public class MainMenuHomeScreen : MainMenuBaseScreen
	{
		private GUIMenuHomeScreenController _screenController;
		/// <summary>
		/// Stays null until a HomeContext is passed to SetupParameters.
		/// </summary>
		private HomeContext _screenContext;

		public MainMenuHomeScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
			:base (screenHolder, contextHolder)
		{
			_type = ScreenType.Home;
			_isModal = false;
			_screenController = new GUIMenuHomeScreenController();
		}

		protected override BaseWindowController screenController
		{
			get
			{
				return _screenController;
			}
		}

		#region ScreenControllerPublicMethods
		public override void SetupParameters<TContext>(TContext context)
		{
			base.SetupParameters(context);
			HomeContext homeContext = context as HomeContext;
			if(homeContext != null)
				_screenContext = homeContext;
			// Tutorial mode is pushed to the controller immediately only when the screen is
			// active.
			if(_isActive)
				_screenController.SetTutorialMode(_screenContext.isTutorialShow);
		}

		public override void Activate()
		{
			base.Activate();
			// Both flags feed the same button-visibility logic; Deactivate detaches them with the
			// same delegates.
			_contextHolder.playerData.IsFBLoginCompleted.Bind(UpdateFBInviteButton, true);
			_contextHolder.playerData.IsFirstFBRequestDidShow.Bind(HandleFBInitialLoginRequest, true);
		}

		public override void Deactivate()
		{
			_contextHolder.playerData.IsFBLoginCompleted.Detach(UpdateFBInviteButton);
			_contextHolder.playerData.IsFirstFBRequestDidShow.Detach(HandleFBInitialLoginRequest);
			base.Deactivate();
		}

		public override void Show()
		{
			_screenController.SceneSelectedDelegate += HandleSceneSelect;
			_screenController.OnBtnFbLoginClicked += HandleBtnFbLogicClick;
			_screenController.OnBtnOpenSupportChatClicked += HandleBtnOpenSupportChatClick;
			_screenController.OnBtnSyncPartyClicked += HandleBtnSyncPartyClick;
			_contextHolder.support.MessageReceived += _screenController.OnNewMessagesInSupportService;
			base.Show();
		}

		public override void Hide()
		{
			_screenController.SceneSelectedDelegate -= HandleSceneSelect;
			_screenController.OnBtnFbLoginClicked -= HandleBtnFbLogicClick;
			_screenController.OnBtnOpenSupportChatClicked -= HandleBtnOpenSupportChatClick;
			_screenController.OnBtnSyncPartyClicked -= HandleBtnSyncPartyClick;
			_contextHolder.support.MessageReceived -= _screenController.OnNewMessagesInSupportService;
			base.Hide();
		}
		#endregion

		private void HandleSceneSelect(BattleType type, string sceneName)
		{
			_contextHolder.SwitchToBattle(type, sceneName);
		}

		private void HandleBtnOpenSupportChatClick()
		{
			_contextHolder.support.OpenChat();
		}

		private void HandleBtnFbLogicClick()
		{
			_contextHolder.facebook.ShowLoginRequest(false);
		}

		private void HandleBtnSyncPartyClick()
		{
			// Opens the Party screen with createGroup set, which makes it create a group in its
			// SetupParameters.
			_screenHolder.ShowScreen<PartyContext>(ScreenType.Party, new PartyContext() { createGroup = true });
		}

		private void HandleFBInitialLoginRequest(bool isShowed)
		{
			// A false value does nothing; a true value rechecks the button as if login were not
			// completed.
			if (isShowed)
				UpdateFBInviteButton(false);
		}

		private void UpdateFBInviteButton(bool isCompleted)
		{
			// The button shows only when all of these hold: no FacebookID, the first request has
			// been shown, no saved Facebook data, and login not completed. For example, an empty
			// id, a shown request and no saved data give true until isCompleted turns true.
			bool isNotLinked = string.IsNullOrEmpty(_contextHolder.playerData.CommonData.Get().FacebookID) && _contextHolder.playerData.IsFirstFBRequestDidShow.Get() && !_contextHolder.facebook.HasSavedData();
			_screenController.UpdateFBLogInButtonState(isNotLinked && !isCompleted);
		}
	}
}
