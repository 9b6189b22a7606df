/*
 * Loads the main menu background prefab and lets other controllers toggle its promo block; the
 * view is cast from View on first use and cached.
 */
using UISystem;

namespace Client.UI
{
	public class GUIMainMenuBackgroundController : BaseWindowController
	{
		private GUIMainMenuBackgroundView _localView;

		private GUIMainMenuBackgroundView localView
		{
			get
			{
				if(_localView == null)
					_localView = View as GUIMainMenuBackgroundView;

				return _localView;
			}
		}

		public GUIMainMenuBackgroundController() 
			: base(null, UISystem.Constants.WindowType.GUI_Background)
		{ }

		public override string GetPathToView()
		{
			return "Assets/Prefabs/Screens/MainMenu/GUI_Background.prefab";
		}

		public void SwitchPromo(bool showPromo)
		{
			localView.SwitchPromoVisibility(showPromo);
		}
	}
}
