/*
 * Shows the main-menu achievements screen as a non-modal screen whose window controller is created
 * in Init and released on Hide.
 */
using UISystem;

namespace Client.UI
{
	public class MainMenuAchievementsScreen : MainMenuBaseScreen
	{
		private GUIMenuAchievementsScreenController _screenController;

		protected override BaseWindowController screenController
		{
			get
			{
				return _screenController;
			}
		}

		public MainMenuAchievementsScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
			: base(screenHolder, contextHolder)
		{
			_type = ScreenType.Achievements;
			_isModal = false;
		}

		public override void Init()
		{
			base.Init();
			_screenController = new GUIMenuAchievementsScreenController();
		}

		public override void Hide()
		{
			base.Hide();
			// Dropping the controller after base.Hide means a later Show needs Init to run again.
			_screenController = null;
		}
	}
}
