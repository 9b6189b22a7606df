/*
 * Lists the player's heroes on a non-modal screen. Hero and purchase data are bound to the
 * controller only while the screen is shown. Clicking a card opens the HeroInfo screen for that
 * hero.
 */
using Shared.Meta;
using UISystem;

namespace Client.UI
{
    public class MainMenuHeroRosterScreen : MainMenuBaseScreen
    {
		private GUIHeroRosterScreenController _screenController;

		public MainMenuHeroRosterScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
			:base(screenHolder, contextHolder)
		{
			_type = ScreenType.HeroRoster;
			_isModal = false;
		}

		protected override BaseWindowController screenController
		{
			get
			{
				return _screenController;
			}
		}

		#region ScreenController PublicMethods
		public override void Init()
		{
			base.Init();
			_screenController = new GUIHeroRosterScreenController(_contextHolder.heroInfoProvider);
		}
			
		public override void Show()
		{
			_contextHolder.playerData.HeroData.Bind(_screenController.UpdateHeroData, true);
			_contextHolder.playerData.PurchasesData.Bind(_screenController.UpdatePurhcaseData, true);
			_screenController.OnHeroCardClicked += HandleHeroCardClick;
			base.Show();
		}

		public override void Hide()
		{
			_contextHolder.playerData.HeroData.Detach(_screenController.UpdateHeroData);
			_contextHolder.playerData.PurchasesData.Detach(_screenController.UpdatePurhcaseData);
			_screenController.OnHeroCardClicked -= HandleHeroCardClick;
			base.Hide();
			// The controller is dropped here, so Init must recreate it before the next Show.
			_screenController = null;
		}
		#endregion

		private void HandleHeroCardClick(short heroID)
		{
			// The clicked id becomes startHeroID, which the HeroInfo screen passes on to its
			// controller.
			_screenHolder.ShowScreen<HeroInfoContext>(ScreenType.HeroInfo, new HeroInfoContext() { startHeroID = heroID });
		}
	}
}
