/*
 * Controller for the spinner popup. ChangeText only stores the label text, and ShowWindow writes
 * it to the UILabelView, so text changed while the popup is shown appears on the next show.
 */
using UISystem;
using UnityEngine.SceneManagement;

public class GUIWaitIndicatorController : BaseWindowController
{
	private string mText;

	public GUIWaitIndicatorController(Constants.WindowType type) : base(null, type) {}

	public override string GetPathToView()
	{
		return "Assets/_DATA/GUI/windows/Popup/Spinner/Spinner.prefab";
	}

	public void ChangeText(string text)
	{
		mText = text;
	}

	public override void ShowWindow(int priority)
	{
		base.ShowWindow(priority);
		UILabelView view = View as UILabelView;
		view.SetText(mText);
	}
}
