/*
 * Manages the player's party. Init builds a read-only grouping context, the controller and a
 * LocalGroupingProvider. Activate registers the provider's local calls and sets up the UI from
 * ownership and member counts. Show binds group, friend, common, hero and Facebook state data and
 * wires the buttons, and Hide undoes both, deactivates and drops the controller. Group creation
 * and invites go through the provider, invite-by-id results arrive in FindPlayerByIDCallback, and
 * leaving sends a leaveBattle query.
 */
using Common.MetaGame;
using I2.Loc;
using Network.Client.Messages;
using Shared.BinarySerializer;
using Shared.Meta;
using Shared.Protocol;
using Shared.Protocol.Client;
using UISystem;
using UISystem.BaseControllers;
using Network.Client;

namespace Client.UI
{
    public partial class MainMenuPartyScreen : MainMenuBaseScreen, INetworkResponseListener
    {
        private GUIPartyScreenController _controller;
		/// <summary>
		/// Read-only view over player data that supplies ownership and member counts at activation.
		/// </summary>
		private ReadonlyGroupingContext _groupingContext;
		/// <summary>
		/// Performs the group network actions: creating a group, inviting and registering local
		/// calls.
		/// </summary>
		private LocalGroupingProvider _groupingProvider;

        public MainMenuPartyScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
        : base(screenHolder, contextHolder)
        {
            _type = ScreenType.Party;
            _isModal = false;
        }
        protected override BaseWindowController screenController
        {
            get
            {
                return _controller;
            }
        }

        #region ScreenController PublicMethods
        public override void Init()
        {
            base.Init();
			_groupingContext = new ReadonlyGroupingContext(_contextHolder.playerData);
            _controller = new GUIPartyScreenController();
			_groupingProvider = new LocalGroupingProvider(_contextHolder.playerData, _contextHolder.network);
        }

		public override void SetupParameters<TContext>(TContext context)
		{
			base.SetupParameters(context);
			PartyContext party = context as PartyContext;
			// The home screen's sync button sets createGroup, so a group is created as soon as the
			// parameters arrive.
			if (party != null && party.createGroup)
            {
				HandleCreateBtnClick();
            }
		}

		public override void Activate()
        {
            base.Activate();
            RegisterLocalHandlers();
			// The UI is set once here from the context; later group changes reach the controller
			// through the bound UpdateGroupInfo.
			_controller.SetUI(_groupingContext.IsOwner, _groupingContext.MembersCount, _groupingContext.MaxMembersCount);
        }

		public override void Deactivate()
        {
            RemoveLocalHandlers();
            base.Deactivate();
        }

		public override void Show()
        {
			_contextHolder.playerData.MyGroupInfo.Bind(_controller.UpdateGroupInfo);
			_contextHolder.playerData.FriendStates.Bind(_controller.UpdateFriendStates);
			_contextHolder.playerData.CommonData.Bind(_controller.UpdateCommonData);
			_contextHolder.playerData.HeroData.Bind(_controller.UpdateHeroData);
			_contextHolder.playerData.IsFBLoginCompleted.Bind(UpdateFBLoginButton);
			_contextHolder.playerData.IsFirstFBRequestDidShow.Bind(HandleFBInitialLoginRequest);

			_controller.OnCreateBtnClicked += HandleCreateBtnClick;
			_controller.OnLeaveBtnClicked += HandleLeaveBtnClick;
			_controller.OnInviteFromFBBtnClicked += HandleInvitePlayerFromFBClick;
			_controller.OnInviteRTPBtnClicked += HandleInvitePlayerClick;
			_controller.OnBtnFbLoginClicked += HandleFBLoginButtonClick;
			_controller.OnProfileButtonClicked += OnProfileButtomClick;
			base.Show();
        }

		public override void Hide()
        {			
			_contextHolder.playerData.MyGroupInfo.Detach(_controller.UpdateGroupInfo);
			_contextHolder.playerData.FriendStates.Detach(_controller.UpdateFriendStates);
			_contextHolder.playerData.CommonData.Detach(_controller.UpdateCommonData);
			_contextHolder.playerData.HeroData.Detach(_controller.UpdateHeroData);
			_contextHolder.playerData.IsFBLoginCompleted.Detach(UpdateFBLoginButton);
			_contextHolder.playerData.IsFirstFBRequestDidShow.Detach(HandleFBInitialLoginRequest);

			_controller.OnCreateBtnClicked -= HandleCreateBtnClick;
			_controller.OnLeaveBtnClicked -= HandleLeaveBtnClick;
			_controller.OnInviteFromFBBtnClicked -= HandleInvitePlayerFromFBClick;
			_controller.OnInviteRTPBtnClicked -= HandleInvitePlayerClick;
			_controller.OnBtnFbLoginClicked -= HandleFBLoginButtonClick;
			_controller.OnProfileButtonClicked -= OnProfileButtomClick;
			// Deactivate runs before base.Hide, so handlers are removed while the controller still
			// exists.
			Deactivate();
			base.Hide();
			_controller = null;
        }
        #endregion
        private void RegisterLocalHandlers()
        {
			// Local call registration is delegated to the provider.
			_groupingProvider.RegisterLocalCalls();
        }



        private void RemoveLocalHandlers()
        {
            _contextHolder.network.CommandHandler.RemoveLocalCommandHandlers(this);
        }

        private void HandleLeaveBtnClick()
        {
            _contextHolder.network.SendQuery(MetaCommand.game, (byte)GameSubCommand.leaveBattle, null, this, false, 0d);
        }

        private void HandleInvitePlayerClick()
        {
			_groupingProvider.InviteFromRTP(FindPlayerByIDCallback);
        }
		private void FindPlayerByIDCallback(IDataStruct response)
        {
            // A response that is not a FriendProfile array shows the popup loader. An empty array
            // shows a not-found alert. Otherwise only the first profile is opened in FoundPlayer,
            // with Party as the screen to return to.
            FriendProfile[] array = response as FriendProfile[];
            if (array == null)
            {
				_screenHolder.ShowScreen(ScreenType.PopupLoader);
            }
            else if (array.Length == 0)
            {
                GUIAlertController alertController = GUIAlertController.CreateInfoAlert(ScriptLocalization.warnings.player_not_found_title, ScriptLocalization.warnings.player_not_found_text, ScriptLocalization.common.ok_button_text, null);
                MonoSingleton<WindowsPool>.Instance.ShowWindow(alertController, Constants.WindowsPriority.Popup);
            }
            else
            {
                _screenHolder.ShowScreen<FoundPlayerContext>(ScreenType.FoundPlayer, new FoundPlayerContext { previousScreen = ScreenType.Party, profile = array[0] });
            }
        }

		#region GroupHandlers
		private void HandleCreateBtnClick()
        {
			_groupingProvider.CreateGroup();
        }

		private void UpdateFBLoginButton(bool isCompleted)
		{
			bool isNotLinked = string.IsNullOrEmpty(_contextHolder.playerData.CommonData.Get().FacebookID) && _contextHolder.playerData.IsFirstFBRequestDidShow.Get() && !_contextHolder.facebook.HasSavedData();
			// Unlike on the home screen, the login button is also hidden once the player has a
			// group.
			bool isFbLoginRequestAvailable = isNotLinked && !isCompleted && !_contextHolder.playerData.MyGroupInfo.Get().HasGroup;
			_controller.UpdateFBLogInButtonState(isFbLoginRequestAvailable);
		}

		private void HandleInvitePlayerFromFBClick()
		{
			_groupingProvider.InviteFriendsFromFB();
		}

		private void HandleFBInitialLoginRequest(bool isShowed)
		{
			// A false value does nothing; a true value rechecks the button as if login were not
			// completed.
			if (isShowed)
				UpdateFBLoginButton(false);
		}
		#endregion

		private void HandleFBLoginButtonClick()
		{
			_contextHolder.facebook.ShowLoginRequest();
		}
    }
}
