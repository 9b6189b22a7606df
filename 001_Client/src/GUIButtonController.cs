/*
 * A window controller for a single button view. While shown, it forwards each click from the
 * view's command to ClickActionDelegate.
 */
using UISystem;

using System;

/// <summary>
/// Контроллер для кнопки
/// </summary>
public class GUIButtonController : BaseWindowController
{
    public Action ClickActionDelegate;

    public GUIButtonController(Constants.WindowType type) : base(null, type)
    {
    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);
        var buttonView = _view as UIButtonView;
        // The view must be a UIButtonView; otherwise the cast gives null and the subscription
        // throws.
        buttonView.Command.Clicked += OnClicked;
    }

    public override void OnWindowWillHide()
    {
        var buttonView = _view as UIButtonView;
        // Unsubscribing here keeps show and hide balanced, so repeated cycles never forward one
        // click twice.
        buttonView.Command.Clicked -= OnClicked;
        base.OnWindowWillHide();
    }

    private void OnClicked(View button)
    {
        if(ClickActionDelegate != null)
        {
            ClickActionDelegate();
        }
    }
}
