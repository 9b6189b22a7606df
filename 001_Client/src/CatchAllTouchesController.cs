/*
 * Wraps a CatchAllTouchesView window and re-raises each pointer-down it receives as
 * OnUnhandledTouch. The listener is attached in OnWindowWillShow and detached in OnWindowWillHide,
 * so touches are forwarded only while the window is shown.
 */
using UISystem;
using UnityEngine.EventSystems;

public class CatchAllTouchesController : BaseWindowController
{
    public CatchAllTouchesView.PointerEvent OnUnhandledTouch = new CatchAllTouchesView.PointerEvent();

	public CatchAllTouchesController() 
		: base(null, Constants.WindowType.CatchAllTouches)
	{
	}

	public override void OnWindowWillShow ()
	{
		base.OnWindowWillShow ();

		var view = View as CatchAllTouchesView;
		view.OnPointerDown.AddListener(onPointerDown);
	}

	public override void OnWindowWillHide ()
	{
		base.OnWindowWillHide ();

		var view = View as CatchAllTouchesView;
		view.OnPointerDown.RemoveListener(onPointerDown);
	}

	private void onPointerDown (PointerEventData pointerEventData) {

		OnUnhandledTouch.Invoke(pointerEventData);
	}
}
