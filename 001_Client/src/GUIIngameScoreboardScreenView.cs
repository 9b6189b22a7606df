/*
 * Extends the scoreboard view with a dead-icon tint that UpdateDeathColor copies into every board
 * slot, and a release button whose rect is sized to the screen on Start.
 */
using UnityEngine;

public class GUIIngameScoreboardScreenView : GUIBaseScoreBoardView
{
    [Header("GUIIngameScoreboardScreenView")]
    public  Color DeadUnitColor;
    public UISystem.UIButtonView BtnRelease;

    public void UpdateDeathColor()
    {
        for (int i = 0; i < RightTeamBoards.Length; ++i)
        {
            RightTeamBoards[i].DeadColor = DeadUnitColor;
        }

        for (int i = 0; i < LeftTeamBoards.Length; ++i)
        {
            LeftTeamBoards[i].DeadColor = DeadUnitColor;
        }
    }

  void Start()
  {
      RectTransform rect = BtnRelease.transform as RectTransform;

     if(rect != null)
     {
     	  // Screen pixels are divided by the lossy scale so the button spans the screen in local
     	  // units. The x scale is used for both width and height.
     	  rect.sizeDelta = new Vector2(UnityEngine.Screen.width / rect.lossyScale.x, UnityEngine.Screen.height / rect.lossyScale.x);
     }
  }

}
