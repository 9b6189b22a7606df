/*
 * Non-modal inventory screen. Init creates a fresh controller, and Hide drops it after base.Hide,
 * so Init must run before each Show.
 */
using UISystem;

namespace Client.UI
{
    public class MainMenuInventoryScreen : MainMenuBaseScreen
    {
		private GUIMenuInventoryScreenController _screenController;

		public MainMenuInventoryScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
			:base(screenHolder, contextHolder)
		{
			_type = ScreenType.Inventory;
			_isModal = false;
		}

		protected override BaseWindowController screenController
		{
			get
			{
				return _screenController;
			}
		}
        
        #region Class realization


        public override void Init()
        {
            base.Init();
            _screenController = new GUIMenuInventoryScreenController();

        }

		public override void Hide()
		{
			base.Hide();
			_screenController = null;
		}

        #endregion
    }
}
