/*
 * Controls the ability popup. It passes the icon path, header and description to the view, and
 * hides the window when the view raises ClickClose. It subscribes before the window shows and
 * unsubscribes before it hides, so handlers don't stack across openings.
 */
using UISystem;

public class GUIPopupAbilityController : BaseWindowController
{
	GUIPopupAbilityView popupAbilityView;

	GUIPopupAbilityView GUIPopupAbilityView
	{
		get
		{
			if (popupAbilityView == null)
			{
				popupAbilityView = View as GUIPopupAbilityView;
			}
			return popupAbilityView;
		}
	}

	public GUIPopupAbilityController(UIData data, Constants.WindowType type)
		: base(data, type)
	{
	}

	public override void OnWindowWillShow()
	{
		GUIPopupAbilityView.ClickClose += OnClickClose;
		base.OnWindowWillShow();
	}

	void OnClickClose()
	{
		HideWindow();
	}
	public void SetupAbilityData(string iconPath, string header, string overview)
	{
		GUIPopupAbilityView.SetupData(iconPath, header, overview);
	}

	public override void OnWindowWillHide()
	{
		GUIPopupAbilityView.ClickClose -= OnClickClose;
		base.OnWindowWillHide();
	}
}
