/*
 * Unity scoreboard view holding inspector-assigned labels, an open button, two filled-image
 * experience bars, backgrounds and effect objects, with setters a controller calls as battle
 * statistics change. Experience widgets are toggled as a group, bars take progress fractions, and
 * effects start only by activating their objects, which this class never deactivates.
 * SetAllyInLeft must run before RunLeftBeforeLevelFX or RunRightBeforeLevelFX, because it is the
 * only place that assigns the effect objects those two methods activate.
 */
using DG.Tweening;
using UISystem;
using UnityEngine;

public class GUIScoreBoardView : UISystem.View
{
    public UILabelView RightTeamLevelLabel;
    public UILabelView LeftTeamlevelLabel;
    public UILabelView TimeLabel;
    public UIButtonView OpenScoreBoardButton;
    
    [SerializeField]
    private GUIFilledImageProgressBar leftTeamExpProgress;
    [SerializeField]
    private GUIFilledImageProgressBar rightTeamExpProgress;
    [SerializeField]
    private GameObject expirienceBack;
    [SerializeField]
    private GameObject defaultBack;

    [SerializeField]
    private GameObject leftExpirienceRoot;
    [SerializeField]
    private GameObject rightExpirienceRoot;

    [SerializeField]
    private GameObject leftLevelRoot;
    [SerializeField]
    private GameObject rightLevelRoot;

    [SerializeField]
    private GameObject roshanRootRoot;

    [SerializeField]
    private GameObject _rightLvlFX;
    [SerializeField]
    private GameObject _leftLvlFX;
    [SerializeField]
    private GameObject _leftRedExpFX;
    [SerializeField]
    private GameObject _leftBlueExpFX;
    [SerializeField]
    private GameObject _rightRedExpFX;
    [SerializeField]
    private GameObject _rightBlueExpFX;

    /// <summary>
    /// Each points at one side's red or blue pre-level effect object, as chosen by SetAllyInLeft,
    /// and stays null until that method is called.
    /// </summary>
    private GameObject _leftExpFX;
    private GameObject _rightExpFX;

    /// <summary>
    /// True shows the labels, experience roots, level roots and experience background, and false
    /// shows the default background instead, so when both backgrounds are assigned exactly one is
    /// active. Each reference is null-checked so a layout may leave any of them out.
    /// </summary>
    public void EnableProgressControlls(bool enableExpirience)
    {
        if(RightTeamLevelLabel != null)
        {
            RightTeamLevelLabel.gameObject.SetActive(enableExpirience);
        }

        if(LeftTeamlevelLabel != null)
        {
            LeftTeamlevelLabel.gameObject.SetActive(enableExpirience);
        }

        if(leftExpirienceRoot != null)
        {
            leftExpirienceRoot.gameObject.SetActive(enableExpirience);
        }

        if(rightExpirienceRoot != null)
        {
            rightExpirienceRoot.gameObject.SetActive(enableExpirience);
        }

        if (leftLevelRoot != null)
        {
            leftLevelRoot.gameObject.SetActive(enableExpirience);
        }

        if(rightLevelRoot != null)
        {
            rightLevelRoot.gameObject.SetActive(enableExpirience);
        }

        if(expirienceBack != null)
        {
            expirienceBack.gameObject.SetActive(enableExpirience);
        }

        if(defaultBack != null)
        {
            defaultBack.gameObject.SetActive(!enableExpirience);
        }
    }

    /// <summary>
    /// The blue effect always goes on the ally's side: true gives left blue and right red, and
    /// false swaps them.
    /// </summary>
    public void SetAllyInLeft(bool allyInLeft)
    {
        if(allyInLeft)
        {
            _leftExpFX = _leftBlueExpFX;
            _rightExpFX = _rightRedExpFX;
        }
        else
        {
            _leftExpFX = _leftRedExpFX;
            _rightExpFX = _rightBlueExpFX;
        }
    }

    /// <summary>
    /// Drives the left bar, while SetRedExpirience drives the right one; both do nothing when their
    /// bar is unassigned.
    /// </summary>
    public void SetBlueExpirience(float progress)
    {
        if(leftTeamExpProgress != null)
        {
            leftTeamExpProgress.SetProgress(progress);
        }
    }
    public void SetRedExpirience(float progress)
    {
        if(rightTeamExpProgress != null)
        {
            rightTeamExpProgress.SetProgress(progress);
        }
    }

    /// <summary>
    /// Unlike the setters above, nothing here is null-checked, so both bars and both level labels
    /// must be assigned. Each level label takes its own side's fill color.
    /// </summary>
    public void UpdateExpirienceColor(Color leftProgressColor, Color leftBackGroundColor,
        Color rightProgressColor, Color rightBackGroundColor)
    {
        leftTeamExpProgress.SetupColor(leftProgressColor, leftBackGroundColor);
        LeftTeamlevelLabel.SetColor(leftProgressColor);
        rightTeamExpProgress.SetupColor(rightProgressColor, rightBackGroundColor);
        RightTeamLevelLabel.SetColor(rightProgressColor);
    }

    /// <summary>
    /// Starts the effect only by activating its object.
    /// </summary>
    public void RunRightLevelFX()
    {
        _rightLvlFX.SetActive(true);
    }

    public void RunLeftLevelFX()
    {
        _leftLvlFX.SetActive(true);
    }

    public void RunLeftBeforeLevelFX()
    {
        _leftExpFX.SetActive(true);
    }

    public void RunRightBeforeLevelFX()
    {
        _rightExpFX.SetActive(true);
    }
}
