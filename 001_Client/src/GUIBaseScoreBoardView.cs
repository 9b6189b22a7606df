/*
 * Unity view holding the scoreboard's serialized team score, name, level and time labels, the
 * per-team board slot arrays, and the color palette. Controllers read the arrays and colors
 * directly, and write score text, score colors and time through setters. The setters skip any
 * label the prefab leaves unassigned.
 */
using UnityEngine;
using TMPro;
using UISystem;

public class GUIBaseScoreBoardView : View
{
    [SerializeField]
    [Header("GUIBaseScoreBoardView")]
    private TextMeshProUGUI _lblLeftTeamScore;

    [SerializeField]
    private TextMeshProUGUI _lblRightTeamScore;

	public TextMeshProUGUI LblLeftTeam;

	public TextMeshProUGUI LblRightTeam;
	
	public TextMeshProUGUI LblLeftTeamLevel;

	public TextMeshProUGUI LblRightTeamLevel;
	
	/// <summary>
	/// Slots are filled in order by the controller. Each array needs an entry for every hero on its
	/// side, and at least three, because DisableRedundantBoards indexes up to slot 2.
	/// </summary>
	public UIUserScoreControlView[] RightTeamBoards; 

	public UIUserScoreControlView[] LeftTeamBoards; 

	/// <summary>
	/// The controller uses the Blue colors for the controlled player's team and the Red colors for
	/// the opponents, whichever side each team is on.
	/// </summary>
	public Color RedTeamColor;
	public Color BlueTeamColor;
	public Color MyRedTeamColor;
	public Color MyBlueTeamColor;
	public Color RedTeamLabelColor;
	public Color BlueTeamLabelColor;
	public Color RedTeamLevelColor;
	public Color BlueTeamLevelColor;
	public Color RedTeamScoreColor;
	public Color BlueTeamScoreColor;
	public Color PlayerNameColor;
	public Color BluePlayerColor;
	public Color RedPlayerColor;

    public Color VicrotyLabelColor;
    public Color VictoryHighlightColor;
    public Color DefeatLabelColor;
    public Color DefeatHighlightColor;

    [SerializeField]
    private TextMeshProUGUI _lblMatchTime;

    public void SetLeftTeamScore(string score)
    {
        if (_lblLeftTeamScore != null)
            _lblLeftTeamScore.text = score;
    }

    public void SetRightTeamScore(string score)
    {
        if (_lblRightTeamScore != null)
            _lblRightTeamScore.text = score;
    }

    /// <summary>
    /// The first argument colors the left score label and the second colors the right one.
    /// </summary>
    public void SetScoreLabelColors(Color leftTeamScoreColor, Color rightTeamScoreColor)
    {
        if (_lblLeftTeamScore != null)
            _lblLeftTeamScore.color = leftTeamScoreColor;
        if (_lblRightTeamScore != null)
            _lblRightTeamScore.color = rightTeamScoreColor;
    }

    public void SetMatchTime(string formattedTime)
    {
        if (_lblMatchTime != null)
            _lblMatchTime.text = formattedTime;
    }
}
