/*
 * Shows details for a single hero as a modal screen. HeroInfoContext carries the starting hero id,
 * which the roster screen sets when a card is clicked. Show binds six player-data values to the
 * controller and wires the back and store buttons, and Hide detaches the same delegates and drops
 * the controller.
 */
using Network.Client;
using Shared.Meta;
using static Shared.Meta.Purchases;
using UISystem;


namespace Client.UI
{
	public class HeroInfoContext
	{
		/// <summary>
		/// Id of the hero to open with; SetupParameters forwards it to the controller.
		/// </summary>
		public short startHeroID;

		public HeroInfoContext()
		{
		}
	}

	public class MainMenuHeroInfoScreen : MainMenuBaseScreen
	{
		private GUIHeroInfoScreenController _screenController;

		public MainMenuHeroInfoScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
		:base (screenHolder, contextHolder)
		{
			_type = ScreenType.HeroInfo;
			_isModal = true;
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
			_screenController = new GUIHeroInfoScreenController(_contextHolder.heroInfoProvider, _contextHolder.network);
		}

		public override void SetupParameters<TContext>(TContext context)
		{
			base.SetupParameters(context);
			// Depends on _screenController having been created by Init; contexts of other types
			// are ignored.
			HeroInfoContext heroContext = context as HeroInfoContext;
			if(heroContext != null)
				_screenController.SetupHeroID(heroContext.startHeroID);
		}
			
		public override void Show()
		{
			// Each Bind here has a matching Detach in Hide using the same delegate; dropping one
			// side leaves the controller subscribed to player data.
			_contextHolder.playerData.HeroData.Bind(_screenController.UpdateHeroData, true);
			_contextHolder.playerData.PurchasesData.Bind(_screenController.UpdatePurchasesData, true);
			_contextHolder.playerData.RequiredHeroLevelPerRunelevel.Bind(_screenController.UpdateRequiredHeroLevelPerRuneLevel, true);
			_contextHolder.playerData.HeroRuneSetsData.Bind(_screenController.UpdateRuneSetsData, true);
			_contextHolder.playerData.ActiveRuneData.Bind(_screenController.UpdateActiveRuneData, true);
			_contextHolder.playerData.CommonData.Bind(_screenController.UpdateCommonData, true);
			
			_screenController.OnBtnBackClicked += HandleBtnBackClick;
			_screenController.OnBtnToStoreClicked += HandleBtnStoreClick;
			base.Show();
		}

		public override void Hide()
		{
			_contextHolder.playerData.HeroData.Detach(_screenController.UpdateHeroData);
			_contextHolder.playerData.PurchasesData.Detach(_screenController.UpdatePurchasesData);
			_contextHolder.playerData.RequiredHeroLevelPerRunelevel.Detach(_screenController.UpdateRequiredHeroLevelPerRuneLevel);
			_contextHolder.playerData.HeroRuneSetsData.Detach(_screenController.UpdateRuneSetsData);
			_contextHolder.playerData.ActiveRuneData.Detach(_screenController.UpdateActiveRuneData);
			_contextHolder.playerData.CommonData.Detach(_screenController.UpdateCommonData);
			_screenController.OnBtnBackClicked -= HandleBtnBackClick;
			_screenController.OnBtnToStoreClicked -= HandleBtnStoreClick;
			base.Hide();
			// After this, Init must run again before the next SetupParameters or Show.
			_screenController = null;
		}
		#endregion

		private void HandleBtnBackClick()
		{
			_screenHolder.HideScreen(_type);
		}

		private void HandleBtnStoreClick()
		{
			// The back button closes this screen, while the store button opens the crystal store
			// on top of it.
			_screenHolder.ShowScreen(ScreenType.CrystalStore);
		}	
	}
}
