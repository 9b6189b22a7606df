/*
 * Opens the non-modal summoner powers screen, whose controller exists only from Init until Hide.
 */
namespace Client.UI
{
    public class MainMenuPowersScreen : MainMenuBaseScreen
    {
        private GUISummonerPowerScreenController _screenController;

        public MainMenuPowersScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
            : base(screenHolder, contextHolder)
        {
            _type = ScreenType.Powers;
            _isModal = false;
        }

        protected override UISystem.BaseWindowController screenController
        {
            get
            {
                return _screenController;
            }
        }

        #region BaseScreen impl

        public override void Init()
        {
            base.Init();
            // The controller gets the player data and power descriptions from the context holder.
            _screenController = new GUISummonerPowerScreenController(_contextHolder.playerData, _contextHolder.summonerPowerInfoProvider.SummonerPowerDescription);
        }

        public override void Hide()
        {
            base.Hide();
            // After this, Init must run again before the screen is shown.
            _screenController = null;
        }

        #endregion
    }
}
