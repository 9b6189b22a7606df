/*
 * Controller for the spinner prefab that WindowsPool shows as its loading indicator. Text set by
 * ChangeText reaches the label on the next ShowWindow, and it is skipped when the view is not a
 * UILabelView.
 */
using UISystem;

public class UILoadingIndicatorController : BaseWindowController
{
	private string _text;

	public UILoadingIndicatorController(Constants.WindowType type) : base(null, type) {}
	
	public override string GetPathToView()
	{
		return "Assets/_DATA/GUI/windows/Popup/Spinner/Spinner.prefab";
	}

	public void ChangeText(string text)
	{
		_text = text;
	}

	public override void ShowWindow(int priority)
	{
		base.ShowWindow(priority);
		UILabelView view = View as UILabelView;
		if(view != null)
		{
			view.SetText(_text);
		}		
	}

	public override void HideWindow()
	{
		base.HideWindow();
	}
}
