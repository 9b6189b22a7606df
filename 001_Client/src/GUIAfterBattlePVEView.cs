/*
 * View with a continue button and an optional Animation. Its ContinueClicked fires only while the
 * view is shown, since the button hook is added in Show and removed in Hide.
 */
using System;
using UISystem;
using UnityEngine;

public class GUIAfterBattlePVEView : View
{
    [SerializeField]
    private UIButtonView _continueButton;

    [SerializeField]
    new private Animation animation;

    public Action ContinueClicked = () => { };

    public override void Show(int priority)
    {
        _continueButton.Command.Clicked += OnContinueClicked;

        base.Show(priority);
    }

    public override void Hide()
    {
        _continueButton.Command.Clicked -= OnContinueClicked;

        base.Hide();
    }

    void OnContinueClicked(View button)
    {
        ContinueClicked.Invoke();
    }

    /// <summary>
    /// Plays the Animation component's default clip, and does nothing when none is assigned.
    /// </summary>
    public void PlayShowAnimation()
    {
        if(animation != null)
        {
            animation.Play();
        }
    }
}
