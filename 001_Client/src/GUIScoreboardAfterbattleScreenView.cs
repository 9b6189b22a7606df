/*
 * Holds the after-battle scoreboard's Continue button and victory/defeat texts, plus an animation
 * that Show plays.
 */
using I2.Loc;
using UISystem;
using UnityEngine;
using UnityEngine.UI;
using Client;

public class GUIScoreboardAfterbattleScreenView : GUIBaseScoreBoardView
{   
    [Header("GUIScoreboardAfterbattleScreenView")]
    public UIButtonView BtnContinue;

    public Client.WinLose WinLose;

    [SerializeField]
    private new Animation animation;

    public void Show()
    {
        this.animation.Play();
    }
}
