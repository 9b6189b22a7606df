/*
 * Modal screen with no window of its own. screenController returns null, and Show only starts the
 * Facebook friend invite without calling base.Show.
 */
namespace Client.UI
{
    public class MainMenuInviteFBFriendsScreen : MainMenuBaseScreen
    {
		#region ScreenController PublicMethods
		public MainMenuInviteFBFriendsScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
		: base(screenHolder, contextHolder)
		{
			_type = ScreenType.InviteFBFriends;
			_isModal = true;
		}

		protected override UISystem.BaseWindowController screenController
		{
			get
			{
				return null;
			}
		}

		public override void Init()
		{
			base.Init();
		}

		public override void Show()
		{
			_contextHolder.facebook.InviteFriends();
		}
		#endregion
    }
}
