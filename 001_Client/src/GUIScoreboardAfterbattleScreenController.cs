/*
 * Controls the after-battle scoreboard window. It shows the victory or defeat text according to
 * IsVictory, plays the view's animation and passes Continue clicks on to ClickContinueDelegate.
 */
using UISystem;
using Client;
using UnityEngine;
using Shared;
using static Shared.Battle.Common;
using Shared.Battle;
using I2.Loc;
using static Shared.Battle.BattleTopology;

public class GUIScoreboardAfterbattleScreenController : GUIBaseScoreBoardController
{
    public System.Action ClickContinueDelegate;

    public bool IsVictory = false;

    public GUIScoreboardAfterbattleScreenController(bool gameWithBots)
        : base(null, UISystem.Constants.WindowType.GUI_4_7_scoreboardafterbattle, gameWithBots)
    {
    }

    private GUIScoreboardAfterbattleScreenView _localView;
    private GUIScoreboardAfterbattleScreenView LocalView
    {
        get
        {
            if (_localView == null)
            {
                _localView = this.View as GUIScoreboardAfterbattleScreenView;
            }
            return _localView;
        }
    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);

        // The handler is added on every show and removed in HideWindow, so each show/hide pair
        // leaves at most one handler attached.
        LocalView.BtnContinue.Command.Clicked += OnClickBtnContinue;
        LocalView.Show();
    }

    public override void OnWindowWillShow()
    {
        base.OnWindowWillShow();
        // IsVictory must be set before the window shows; a later change is not applied until the
        // window shows again.
        LocalView.WinLose.SetResult(IsVictory);

    }

    public override void HideWindow()
    {
        base.HideWindow();   
        LocalView.BtnContinue.Command.Clicked -= OnClickBtnContinue;
    }

    //----Callbacks---
    private void OnClickBtnContinue(View button)
    {
        // If no delegate is assigned, the click does nothing.
        if (this.ClickContinueDelegate != null)
        {
            ClickContinueDelegate();
        }
    }
}
