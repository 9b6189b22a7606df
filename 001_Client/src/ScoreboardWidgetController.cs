/*
 * Feeds a scoreboard view from battle statistics. ShowWindow resets the cached levels and
 * experience and sets the view's starting state, each Summary assignment recomputes both teams'
 * bars and levels, and SetTime formats the match clock. Team 1 is always drawn on the left and
 * team 2 on the right, while UpdateCurrentUserRole only decides which side gets the ally colors
 * and blue effects. UpdateCurrentUserRole must run before any pre-level effect fires, because it
 * calls the view's SetAllyInLeft.
 */
using Client;
using Shared.Battle;
using static Shared.Battle.Common;
using UISystem;
using UnityEngine;

public class ScoreboardWidgetController : UISystem.BaseWindowController
{
    private StatisticsSummary summary;
    private GUIScoreBoardView _scoreBoardView;
    /// <summary>
    /// Starts at -1 so that the first SetTime with any non-negative time writes the label.
    /// </summary>
    private int time = -1;

    /// <summary>
    /// These cache the last shown values so the view is touched only on change. ShowWindow zeroes
    /// them while the labels show "1", so the first summary at level 1 still differs, rewrites the
    /// label and plays the level effect.
    /// </summary>
    private int rightTeamLevel;
    private int leftTeamLevel;
    private int redTeamExp;
    private int blueTeamExp;
    private bool isActiveExpirience;

    /// <summary>
    /// These limit the pre-level effect to once per level on each side: a flag is set when progress
    /// passes the threshold and cleared when that side's level changes.
    /// </summary>
    private bool _isBeforeLevelStateRight;
    private bool _isBeforeLevelStateLeft;
    
    private Shared.Battle.BattleTopology.PlayerRole _currentPlayerRole;

    public Shared.Battle.IWorldView World = null;
    public System.Action OpenScoreboardEvent;

    public ScoreboardWidgetController(UISystem.UIData data, UISystem.Constants.WindowType type, bool isActiveExpirience ) : base(data, type)
    {
        this.isActiveExpirience = isActiveExpirience;
    }

    public StatisticsSummary Summary
    {
        set
        {
            summary = value;
            Update();
        }
    }

    private GUIScoreBoardView ScoreBoardView
    {
        get
        {
            if (_scoreBoardView == null)
            {
                _scoreBoardView = View as GUIScoreBoardView;
            }
            return _scoreBoardView;
        }
    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);

        rightTeamLevel = 0;
        leftTeamLevel = 0;
        redTeamExp = 0;
        blueTeamExp = 0;

        // Subscribed here and removed in HideWindow, so show and hide calls must alternate to keep
        // a single handler attached.
        if (ScoreBoardView.OpenScoreBoardButton != null)
        {
            ScoreBoardView.OpenScoreBoardButton.Command.Clicked += OnClickOpenScoreBoard;
        }

        ScoreBoardView.EnableProgressControlls(isActiveExpirience);

        // Bars and labels are reset only when the experience widgets are shown, since
        // EnableProgressControlls hides them otherwise.
        if (isActiveExpirience)
        {
            ScoreBoardView.SetBlueExpirience(0.0f);
            ScoreBoardView.SetRedExpirience(0.0f);
            ScoreBoardView.RightTeamLevelLabel.SetText("1");
            ScoreBoardView.LeftTeamlevelLabel.SetText("1");
        }
    }
    
    public override void HideWindow()
    {
        base.HideWindow();

        if (ScoreBoardView.OpenScoreBoardButton != null)
        {
            ScoreBoardView.OpenScoreBoardButton.Command.Clicked -= OnClickOpenScoreBoard;
        }
    }

    private void OnClickOpenScoreBoard(View button)
    {
        if (OpenScoreboardEvent != null)
        {
            OpenScoreboardEvent();
        }
    }

    public void SetTime(int timeInSeconds)
    {
        if (time != timeInSeconds)
        {
            // For 125 seconds this gives 2 minutes and 5 seconds, shown as "02:05". Minutes are
            // not wrapped into hours, so 3600 shows "60:00".
            int seconds = timeInSeconds % 60;
            int minutes = timeInSeconds / 60;
            ScoreBoardView.TimeLabel.SetText(string.Format("{0:D2}:{1:D2}", minutes, seconds));
            time = timeInSeconds;
        }
    }
    
    private void Update()
    {
        // Team 1 feeds the left bar and label and team 2 the right. Experience is applied before
        // levels, so on a level-up the flag is cleared after this summary's experience pass, and
        // the next experience change past the threshold fires the effect again.
        var enemyTeamSummary = summary.GetSummaryTeam(2);
        var allyTeamSummary = summary.GetSummaryTeam(1);
        SetTeamExpirience(allyTeamSummary, enemyTeamSummary);
        SetTeamsLevel(enemyTeamSummary.Level, allyTeamSummary.Level);
    }

    private void SetTeamsLevel(int rightLevel, int leftLevel)
    {
        if(rightTeamLevel != rightLevel)
        {
            _isBeforeLevelStateRight = false;

            ScoreBoardView.RightTeamLevelLabel.SetText(rightLevel.ToString());
            ScoreBoardView.RunRightLevelFX();
            rightTeamLevel = rightLevel;
        }
        if(leftTeamLevel != leftLevel)
        {
            _isBeforeLevelStateLeft = false;

            ScoreBoardView.LeftTeamlevelLabel.SetText(leftLevel.ToString());
            ScoreBoardView.RunLeftLevelFX();
            leftTeamLevel = leftLevel;
        }
    }

    private void SetTeamExpirience(SummaryTeamStatisticsInfo blueTeamSummary, SummaryTeamStatisticsInfo redTeamSummary )
    {
        if(blueTeamSummary.Experience != blueTeamExp)
        {
            // This is the fraction of the current level, so start 100, next 200 and experience 150
            // give 50 / 100 = 0.5. The float cast keeps the division from truncating to 0.
            float progress = (blueTeamSummary.Experience - blueTeamSummary.LevelStartExperience) /
            (blueTeamSummary.NextLevelExperience - (float)blueTeamSummary.LevelStartExperience);

            // The effect fires the first time progress passes
            // Client.Constants.BEFORE_LEVEL_FX_PROGRESS within a level.
            if (!_isBeforeLevelStateLeft && progress > Client.Constants.BEFORE_LEVEL_FX_PROGRESS)
            {
                _isBeforeLevelStateLeft = true;
                ScoreBoardView.RunLeftBeforeLevelFX();
            }

            ScoreBoardView.SetBlueExpirience(progress);
            blueTeamExp = blueTeamSummary.Experience;
        }

        if(redTeamSummary.Experience != redTeamExp)
        {
            float progress = (redTeamSummary.Experience - redTeamSummary.LevelStartExperience) /
                (redTeamSummary.NextLevelExperience - (float)redTeamSummary.LevelStartExperience);

            if (!_isBeforeLevelStateRight && progress > Client.Constants.BEFORE_LEVEL_FX_PROGRESS)
            {
                _isBeforeLevelStateRight = true;
                ScoreBoardView.RunRightBeforeLevelFX();
            }
            ScoreBoardView.SetRedExpirience(progress);
            redTeamExp = redTeamSummary.Experience;
        }
    }

    public void UpdateCurrentUserRole(BattleTopology.PlayerRole role)
    {
        if(role == _currentPlayerRole)
        {
            return;
        }

        // Team 1 is always on the left, so a team 1 player sees ally colors there. Any other team
        // sees enemy colors on the left and ally colors on the right.
        if(role.TeamId == 1)
        {
            ScoreBoardView.UpdateExpirienceColor(Client.Constants.ALLY_EXPIRIENCE_FILL_COLOR, Client.Constants.ALLY_EXPIRIENCE_BACKGROUND_COLOR,
                Client.Constants.ENEMY_EXPIRIENCE_COLOR, Client.Constants.ENEMY_EXPIRIENCE_BACKGROUND_COLOR);
        }
        else
        {
            ScoreBoardView.UpdateExpirienceColor(Client.Constants.ENEMY_EXPIRIENCE_COLOR, Client.Constants.ENEMY_EXPIRIENCE_BACKGROUND_COLOR,
                Client.Constants.ALLY_EXPIRIENCE_FILL_COLOR, Client.Constants.ALLY_EXPIRIENCE_BACKGROUND_COLOR);
        }

        _currentPlayerRole = role;

        // Blue pre-level effects go on the same side as the ally colors.
        ScoreBoardView.SetAllyInLeft(_currentPlayerRole.TeamId == 1);
    }
}
