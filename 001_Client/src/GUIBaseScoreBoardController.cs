/*
 * Keeps a scoreboard window in step with a battle StatisticsSummary: team frag totals and levels,
 * each hero's kills, deaths and assists, best-player markers, names, colors and match time. The
 * Summary and ControlledUnitID setters redraw only while the window is shown. While it is hidden,
 * OnWindowWillShow does the work later, and a hero-view change is held in a flag until a summary
 * exists. The first summary seen while shown goes through InitBoard, which binds every hero unit
 * ID to a board slot and caches a clone of its stats. RefreshSummary then compares against those
 * caches and the last drawn numbers, so only changed labels are rewritten.
 */
using System.Collections.Generic;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using UnityEngine;
using UISystem;
using static UISystem.Constants;
using Client;

public class GUIBaseScoreBoardController : BaseWindowController
{
	/// <summary>
	/// Read only in RefreshHeroesView for games without bots, where it maps a hero's role to the
	/// player name shown on its board.
	/// </summary>
	public PlayerDataSet PlayerHeroSet { private get; set; }

	/// <summary>
	/// Slot count per side that DisableRedundantBoards works up to. With 2 heroes on a side, slot
	/// index 2 is hidden.
	/// </summary>
	private const int MAX_PLAYERS_IN_TEAM = 3;

    /// <summary>
    /// Must be assigned before a summary is drawn. FindUnit and Descriptions are used for colors,
    /// icons, runes and names, and the subclass reads RespawnTimes and TickEnd from it.
    /// </summary>
    public IWorldView World;

    /// <summary>
    /// When gameWithBots is true, every hero except the controlled one is drawn as a bot with a
    /// gray name and the localized bot name format. Otherwise names come from PlayerHeroSet.
    /// </summary>
    public GUIBaseScoreBoardController(UIData data, WindowType type, bool gameWithBots): base(data, type)
    {
        _gameWithBots = gameWithBots;
    }
	
	private ID<IEntity> _controlledUnitID;
	/// <summary>
	/// Setting the unit redraws the hero rows at once only when the window is shown and a summary
	/// exists. Otherwise the change is flagged for the next show or Summary assignment.
	/// </summary>
	public ID<IEntity> ControlledUnitID
    {
		get
		{
			return _controlledUnitID;
		}
		set
		{
			_controlledUnitID = value;
			
			if (_isWindowShow && _summary != null)
			{
				RefreshHeroesView();
			}
			else
			{
				_playerHeroWasChanched = true;
			}
		}
	}
	
	/// <summary>
	/// Pending-redraw flag for the hero rows. It is cleared only after RefreshHeroesView actually
	/// runs with a non-null summary.
	/// </summary>
	private bool _playerHeroWasChanched;
	/// <summary>
	/// Writing this public field directly skips the setter below, so nothing is redrawn until the
	/// window is next shown.
	/// </summary>
	public StatisticsSummary _summary = null;
    /// <summary>
    /// Assigning while shown initializes the boards once, refreshes the numbers, then applies any
    /// pending hero-row redraw. Assigning while hidden only stores the value.
    /// </summary>
    public StatisticsSummary Summary
    {
        get
        {
            return _summary;
        }
        set
        {
            _summary = value;

            if (_isWindowShow)
            {
				if (!_isInited)
				{
					InitBoard(_summary);
				}
				
                RefreshSummary(value);

                if (_playerHeroWasChanched && _summary != null)
                {
                    RefreshHeroesView();
                    _playerHeroWasChanched = false;
                }
            }
        }
    }
	
	/// <summary>
	/// Holds one clone per hero, keyed by unit ID and filled only in InitBoard. RefreshSummary
	/// indexes it by ID, so later summaries must list the same heroes.
	/// </summary>
	protected Dictionary<ID<IEntity>, SummaryHeroStatisticsInfo> _cachedTeamStats = new Dictionary<ID<IEntity>, SummaryHeroStatisticsInfo>();
	/// <summary>
	/// Maps each hero to the view slot it was given in InitBoard. The subclass uses it too, for
	/// dead-state and respawn updates.
	/// </summary>
	protected Dictionary<ID<IEntity>, UIUserScoreControlView> _boards = new Dictionary<ID<IEntity>, UIUserScoreControlView>();
	protected bool _isWindowShow = false;
	/// <summary>
	/// Last drawn team frags and levels start at -1, so the first RefreshSummary writes the labels
	/// and sets the best-player flag.
	/// </summary>
	private int _leftFrag = -1;
	private int _rightFrag = -1;
	private int _leftLevel = -1;
	private int _rightLevel = -1;
	/// <summary>
	/// Set once InitBoard has a summary. InitBoard adds to both dictionaries with Add, so a second
	/// run would hit duplicate keys.
	/// </summary>
	private bool _isInited = false;
	private GUIBaseScoreBoardView _scoreBoardView;
	/// <summary>
	/// Last time drawn by SetTime. Because it starts at 0, a call with 0 draws nothing.
	/// </summary>
	private int _battleTime = 0;
    private int _blueRoshan = -1;
    private int _redRoshan = -1;
    private bool _gameWithBots;
    /// <summary>
    /// Kept between refreshes so GetBestPlayerFromTeam can fall back to them when nobody on a team
    /// has a frag.
    /// </summary>
    private ID<IEntity> _bestRightPlayer;
    private ID<IEntity> _bestLeftPlayer;
	
    /// <summary>
    /// Cached cast of the base View. It stays null if the view is some other type.
    /// </summary>
    private GUIBaseScoreBoardView ScoreBoardView
    {
        get
        {
            if (_scoreBoardView == null)
            {
                _scoreBoardView =  View as GUIBaseScoreBoardView;
            }
            return _scoreBoardView;
        }
    }
	
	public override void OnWindowWillShow()
	{
		// The flag is set before refreshing because the setters consult it to decide whether to
		// draw.
		_isWindowShow = true;

		if (_summary != null)
		{
			if (!_isInited)
			{
				InitBoard(_summary);
			}
			
			RefreshSummary(_summary);
		}
		
		// This runs even when no summary is available yet, because the pending redraw needs a
		// summary and keeps its flag until one arrives.
		if (_playerHeroWasChanched && _summary != null)
		{
			RefreshHeroesView();
			_playerHeroWasChanched = false;
		}
	}
	
	public override void OnWindowWillHide()
	{
		_isWindowShow = false;
	}

	/// <summary>
	/// Slots are handed out in enumeration order per team. For example, the second right-team hero
	/// gets RightTeamBoards[1]. A hero must be on the Left or Right team, because the lookup after
	/// the two team checks needs a board entry.
	/// </summary>
	private void InitBoard(StatisticsSummary summary)
	{
		if (summary != null)
		{
			_isInited = true;
			
			int rightTeamPlayers = 0;
			int leftTeamPlayers = 0;
			
			IEnumerator<SummaryHeroStatisticsInfo>  enumerator = summary.EnumHeroesSummary().GetEnumerator();
			
			while (enumerator.MoveNext())
			{
				// A clone is stored, not the live object, so later comparisons in RefreshSummary
				// see the previous values.
				_cachedTeamStats.Add(enumerator.Current.UnitId, enumerator.Current.Clone());
			

				if (enumerator.Current.Role.TeamId == (int)TeamIndex.Right)
				{
					_boards.Add(enumerator.Current.UnitId, ScoreBoardView.RightTeamBoards[rightTeamPlayers]);
					rightTeamPlayers++;
				}
				
				if (enumerator.Current.Role.TeamId == (int)TeamIndex.Left)
				{
					_boards.Add(enumerator.Current.UnitId, ScoreBoardView.LeftTeamBoards[leftTeamPlayers]);
					leftTeamPlayers++;
				}
				
				// The icon and runes are set only here, once per board. Scores are drawn here as
				// well, because RefreshSummary redraws a row only when its stats differ from this
				// cache.
				InitUnitBoardView(_boards[enumerator.Current.UnitId], enumerator.Current);
				UpdateUnitScore(_boards[enumerator.Current.UnitId], enumerator.Current);
			}
			
			// Make others boards disable (for always getting better result on ALL platform)
			DisableRedundantBoards(ScoreBoardView.RightTeamBoards, rightTeamPlayers, MAX_PLAYERS_IN_TEAM);
			DisableRedundantBoards(ScoreBoardView.LeftTeamBoards, leftTeamPlayers, MAX_PLAYERS_IN_TEAM);
		}
		else
		{
			Log.d("PVE");
		}
		
	}
	
	/// <summary>
	/// This only deactivates slots from index players to maxPlayers - 1, and never reactivates one.
	/// For example, with players 1 and maxPlayers 3, slots 1 and 2 are hidden.
	/// </summary>
	private void DisableRedundantBoards(UIUserScoreControlView[] boards, int players, int maxPlayers)
	{
		if (players < maxPlayers)
		{
			for (int i = players; i < maxPlayers; i++ )
			{
				if (boards[i].gameObject.activeSelf)
				{
					boards[i].gameObject.SetActive(false);
				}
			}
		}
	}

    /// <summary>
    /// Team score, level and label colors depend on the controlled unit's team. That team is always
    /// drawn in the blue palette, whichever side it is on. Frag and level labels are rewritten only
    /// on change, and any team frag change triggers a recount of best players.
    /// </summary>
    private void RefreshSummary(StatisticsSummary summary)
    {
        if (summary != null)
		{
            SummaryTeamStatisticsInfo leftTest = summary.GetSummaryTeam((int)TeamIndex.Left);
            SummaryTeamStatisticsInfo rightTest = summary.GetSummaryTeam((int)TeamIndex.Right);
            bool needRefreshBestPlayers = false;
			
			// If the controlled unit is not found, the colors from the previous refresh stay as
			// they are.
			IUnit controlledUnit = World.FindUnit(ControlledUnitID);
			
			if (controlledUnit != null)
			{
				if (controlledUnit.Role.TeamId == (int)TeamIndex.Left)
				{
					ScoreBoardView.SetScoreLabelColors(ScoreBoardView.BlueTeamScoreColor, ScoreBoardView.RedTeamScoreColor);
					ScoreBoardView.LblLeftTeamLevel.color = ScoreBoardView.BlueTeamLevelColor;
					ScoreBoardView.LblRightTeamLevel.color = ScoreBoardView.RedTeamLevelColor;
					ScoreBoardView.LblLeftTeam.color = ScoreBoardView.BlueTeamLabelColor;
					ScoreBoardView.LblRightTeam.color = ScoreBoardView.RedTeamLabelColor;
				}
				else
				{
					ScoreBoardView.SetScoreLabelColors(ScoreBoardView.RedTeamScoreColor, ScoreBoardView.BlueTeamScoreColor);
					ScoreBoardView.LblLeftTeamLevel.color = ScoreBoardView.RedTeamLevelColor;
					ScoreBoardView.LblRightTeamLevel.color = ScoreBoardView.BlueTeamLevelColor;
					ScoreBoardView.LblLeftTeam.color = ScoreBoardView.RedTeamLabelColor;
					ScoreBoardView.LblRightTeam.color = ScoreBoardView.BlueTeamLabelColor;
				}
			}

			if (_leftFrag != leftTest.FragsHero)
			{
              	ScoreBoardView.SetLeftTeamScore(leftTest.FragsHero.ToString());
                _leftFrag = leftTest.FragsHero;
                needRefreshBestPlayers = true;
            } 
			
			if (_rightFrag != rightTest.FragsHero)
			{
                ScoreBoardView.SetRightTeamScore(rightTest.FragsHero.ToString());
                _rightFrag = rightTest.FragsHero;
                needRefreshBestPlayers = true;
            }

			if (_leftLevel != leftTest.Level)
			{
                // The level is inserted into the localized format string, which must contain a {0}
                // placeholder.
                ScoreBoardView.LblLeftTeamLevel.SetText(string.Format(I2.Loc.ScriptLocalization.Get("battle/scoreboard/level_format"), leftTest.Level));
                _leftLevel = leftTest.Level;
            }

			if (_rightLevel != rightTest.Level)
			{
                ScoreBoardView.LblRightTeamLevel.SetText(string.Format(I2.Loc.ScriptLocalization.Get("battle/scoreboard/level_format"), rightTest.Level));
                _rightLevel = rightTest.Level;
            }
			
            var enumerator = summary.EnumHeroesSummary().GetEnumerator();

            while (enumerator.MoveNext())
			{
				// Get if new data is different from old 
                if (IsDifferentPlayerStat(_cachedTeamStats[enumerator.Current.UnitId], enumerator.Current))
                {
                    // The new values are copied into the existing cached object rather than
                    // replacing it, so the dictionary entry stays the same instance.
                    enumerator.Current.CopyTo(_cachedTeamStats[enumerator.Current.UnitId]);
					UpdateUnitScore(_boards[enumerator.Current.UnitId], enumerator.Current);
				}
            }

            if (needRefreshBestPlayers)
            {
                // Each call gets a fresh enumerator, because GetBestPlayerFromTeam walks its
                // enumerator to the end.
                _bestRightPlayer = GetBestPlayerFromTeam(summary.EnumHeroesSummary().GetEnumerator(), (int)TeamIndex.Right, _bestRightPlayer);
                _bestLeftPlayer = GetBestPlayerFromTeam(summary.EnumHeroesSummary().GetEnumerator(), (int)TeamIndex.Left, _bestLeftPlayer);

                foreach (KeyValuePair<ID<IEntity>, UIUserScoreControlView> entry in _boards)
                {
                    // A board is marked when its hero is the best on either team, so at most one
                    // mark per side is shown.
                    bool isBestPlayer = (entry.Key == _bestLeftPlayer || entry.Key == _bestRightPlayer);
                    entry.Value.SetAsBestPlayer(isBestPlayer);
                }
            }
        }
		else
		{
			Log.d("PVE");
		}
    }

    /// <summary>
    /// Finds the hero on teamId with the most frags. Because the comparison is strict and starts at
    /// 0, a hero needs at least one frag, and on a tie the first one enumerated wins. For frags 3,
    /// 5, 5 the first hero with 5 is returned. If every hero on the team has 0, prevBestPlayer is
    /// returned unchanged.
    /// </summary>
    private ID<IEntity> GetBestPlayerFromTeam(IEnumerator<SummaryHeroStatisticsInfo> summaryHeroStatistic, int teamId, ID<IEntity> prevBestPlayer)
    {
        ID<IEntity> bestPlayer = ID<IEntity>.Invalid;
        int maxFrags = 0;

        while (summaryHeroStatistic.MoveNext())
        {
            if (summaryHeroStatistic.Current.Role.TeamId == teamId && summaryHeroStatistic.Current.FragsHero > maxFrags)
            {
                maxFrags = summaryHeroStatistic.Current.FragsHero;
                bestPlayer = summaryHeroStatistic.Current.UnitId;
            }
        }

        if (bestPlayer == ID<IEntity>.Invalid)
        {
            // If we can't detect player with max count of frags (for example when team has the same) 
            // leave prevoisly detected best player
            bestPlayer = prevBestPlayer;
        }
        
        return bestPlayer;
    }

    /// <summary>
    /// Only the fields that UpdateUnitScore displays are compared. A change in any other stat
    /// neither updates the cache nor redraws the row.
    /// </summary>
    private bool IsDifferentPlayerStat(SummaryHeroStatisticsInfo oldPlayerStat, SummaryHeroStatisticsInfo newPlayerStat)
    {
        return oldPlayerStat.FragsHero != newPlayerStat.FragsHero
          || oldPlayerStat.FragsAssistHero != newPlayerStat.FragsAssistHero
          || oldPlayerStat.KilledByBuilding != newPlayerStat.KilledByBuilding
          || oldPlayerStat.KilledByCreep != newPlayerStat.KilledByCreep
          || oldPlayerStat.KilledByNeutral != newPlayerStat.KilledByNeutral
          || oldPlayerStat.KilledByHero != newPlayerStat.KilledByHero;
    }

    private void UpdateUnitScore(UIUserScoreControlView userScoreView, SummaryHeroStatisticsInfo playerStat)
    {
        // Deaths are the sum of the four KilledBy counters. For example, 1 by building, 2 by
        // creep, 0 by hero and 1 by neutral shows "4".
        int deths = playerStat.KilledByBuilding +
                    playerStat.KilledByCreep +
                    playerStat.KilledByHero +
                    playerStat.KilledByNeutral;

        userScoreView.SetupDeaths(deths.ToString());
        userScoreView.SetupKills(playerStat.FragsHero.ToString());
        userScoreView.SetupAssists(playerStat.FragsAssistHero.ToString());
    }

    /// <summary>
    /// Sets the hero icon and rune strip from the unit's description. Enabled runes are packed into
    /// consecutive slots, so if runes 0 and 2 are enabled they fill slots 0 and 1. An invalid unit
    /// ID leaves the board untouched.
    /// </summary>
    private void InitUnitBoardView(UIUserScoreControlView userScoreView, SummaryHeroStatisticsInfo playerStat)
    {
        Sprite unitIcon = null;

        if (playerStat.UnitId != ID<IEntity>.Invalid)
        {
            var unit = World.FindUnit(playerStat.UnitId);

			UnitDescription desc;

			World.Descriptions.UnitDescriptions.TryGetValue(unit.DescriptionId, out desc);

			unitIcon = ResourceSystem.Instance.LoadAsset<Sprite>(
                desc.GetSkinData(UnitSkinDataKind.Icon64x64, 0));

            userScoreView.SetupIcon(unitIcon);
            // All rune slots are hidden first, so only the enabled runes added below end up
            // visible.
            userScoreView.DisableRunes();

            int runeSelected = 0;
            for (int i = 0; i < desc.UnitRunes.Runes.Count; ++i)
            {
                if (unit.ActiveRunes.IsRuneEnabled(i))
                {
                    var col = desc.UnitRunes.Runes[i].RuneColor;
                    // Rune colors come as 0–255 channels and are scaled to Unity's 0–1 range. For
                    // example, 255 becomes 1.0 and 128 becomes about 0.502.
                    Color color = new Color(col.r/255.0f, col.g/255.0f, col.b/255.0f, col.a/255.0f);
                    string icon =
                        desc.GetRuneIcon50(desc.UnitRunes.Runes[i].Level, desc.UnitRunes.Runes[i].OrderInLevel);
                    userScoreView.AddRune(icon, color, runeSelected);
                    ++runeSelected;
                }
            }
        }
    }
	
	/// <summary>
	/// Redraws every hero row's background, name color, bot styling, name and controlled-player
	/// highlight. It stops at the first hero with no description or a null board, so later rows
	/// keep their old look.
	/// </summary>
	private void RefreshHeroesView()
	{
		if (Summary == null)
			return;
		var enumerator = Summary.EnumHeroesSummary().GetEnumerator();
		
		while (enumerator.MoveNext())
		{
			var desc_id = World.FindUnit(enumerator.Current.UnitId).DescriptionId;
			
			UnitDescription desc;
			
			World.Descriptions.UnitDescriptions.TryGetValue(desc_id, out desc);
			if (desc == null) {
				Log.e("cant find description Description");
				return;
			}
			
			// A null check alone cannot catch a missing key. The indexer needs the unit to have
			// been bound in InitBoard.
			UIUserScoreControlView board = _boards[enumerator.Current.UnitId];
			
			if (board == null)
			{
				Log.e("Board is null");
				return;
			}
			
			bool isUnitBot = (_gameWithBots && enumerator.Current.UnitId != ControlledUnitID);

            // The order matters here. UpdatePlayerNameColor stores the non-bot name color, then
            // ActivateBotIcon either grays the name or restores that stored color.
            board.UpdateColor(GetPlayerColor(enumerator.Current.UnitId, ControlledUnitID));
            board.UpdatePlayerNameColor(GetPlayerNameColor(enumerator.Current.UnitId, ControlledUnitID));
            board.ActivateBotIcon(isUnitBot);
            
			string name = string.Empty;

			if (_gameWithBots)
			{
				if (isUnitBot)
				{
					name = string.Format(I2.Loc.ScriptLocalization.Get("battle/scoreboard/bot_name_format"), desc.DisplayName);
				}
                else
                {
				    name = desc.DisplayName;
                }
			}
			else
			{
				// If no player data matches the role, the name stays empty.
				PlayerData playerData = PlayerHeroSet.GetPlayerRoleHeroes(enumerator.Current.Role);

				if (playerData != null)
				{
					name = playerData.Name;
				}
			}
			
			board.SetupName(name);

			board.SetAsControlledPlayer(enumerator.Current.UnitId == ControlledUnitID);
		}
	}

    /// <summary>
    /// Picks the name color relative to the controlled unit: its own row, a teammate or an
    /// opponent. Both units must be found by World, or the Id comparison has nothing to read.
    /// </summary>
    private Color GetPlayerNameColor(ID<IEntity> unitId, ID<IEntity> controlledUnitID)
    {
		Color color = Color.white;
		
        IUnit controlledPlayer = World.FindUnit(controlledUnitID);
        IUnit unit = World.FindUnit(unitId);

        if (unit.Id == controlledPlayer.Id)
        {
            // If player1 controll myself unit set "PlayerNameColor" color
			color = ScoreBoardView.PlayerNameColor;
        }
        else if (unit.Role.TeamId == controlledPlayer.Role.TeamId)
        {
            // Set 'blue' color for controlled player team
            color = ScoreBoardView.BluePlayerColor;
        }
        else
        {
            // Set 'red' color for other units
            color = ScoreBoardView.RedPlayerColor;
        }
		
		return color;
	}
	
	/// <summary>
	/// Uses the same self, teammate and opponent rule as GetPlayerNameColor, but for the row
	/// background.
	/// </summary>
	private Color GetPlayerColor(ID<IEntity> unitId, ID<IEntity> controlledUnitID)
	{
		Color color = Color.white;
		
        IUnit controlledPlayer = World.FindUnit(controlledUnitID);
        IUnit unit = World.FindUnit(unitId);

        if (unit.Id == controlledPlayer.Id)
        {
            // If player1 controll myself unit set "MyBlueTeamColor" color
            color = ScoreBoardView.MyBlueTeamColor;
        }
        else if (unit.Role.TeamId == controlledPlayer.Role.TeamId)
        {
            // Set 'blue' color for controlled player team
            color = ScoreBoardView.BlueTeamColor;
        }
        else
        {
            // Set 'red' color for other units
            color = ScoreBoardView.RedTeamColor;
        }
		
		return color;
    }

    /// <summary>
    /// Formats seconds as zero-padded minutes and seconds, and skips redraws when the time is
    /// unchanged. If SECONDS_PER_MINUTE is 60, a time of 125 shows "02:05". D2 is only a minimum
    /// width, so minutes above 99 show three digits.
    /// </summary>
    public void SetTime(int time)
    {
        if (_battleTime != time)
        {
            int seconds = time % SIConstants.SECONDS_PER_MINUTE;
            int minutes = time / SIConstants.SECONDS_PER_MINUTE;
            ScoreBoardView.SetMatchTime(string.Format("{0:D2}:{1:D2}", minutes, seconds));
            _battleTime = time;
        }
    }
}
