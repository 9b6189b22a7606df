/*
 * Fills the PVP loading screen with the load progress and a card for each hero on both teams, up
 * to three per team. The constructor blanks all six cards, and each UpdateLoadBattleInfo call then
 * walks teams 1 and 2. Hero cards are written only on the first update, tracked by firstData.
 * Later updates refresh only the progress, the background side and the trailing empty cards.
 */
using static Shared.Battle.BattleTopology;
using Client.Battle;
using Client.UI;
using UISystem;
using Shared.Meta;
using UnityEngine;

/// <summary>
/// GUI pre battle screen controller.
/// </summary>
public class GUIBattleLoadingPVPScreenController : GUIBattleLoadingScreenController
{

	private BattleType battleType;

	private bool firstData = true;

	public GUIBattleLoadingPVPScreenController(UIData data, BattleType battleType) : 
		base(data, global::UISystem.Constants.WindowType.GUI_3_5_loading_screen)
	{
		var view = View as GUIBattleLoadingScreenView;
		// Three cards per team matches the fixed count used by the empty-card loop in updateTeam.
		for (int i = 0; i < 3; i++) {
			view.SetEmptyHeroData(1, i);
		}
		for (int i = 0; i < 3; i++) {
			view.SetEmptyHeroData(2, i);
		}
		this.battleType = battleType;
	}

	#region implemented abstract members of BaseWindowController
	public override void UpdateLoadBattleInfo(ILoadBattleInfo info)
	{
		var view = View as GUIBattleLoadingScreenView;

		updateTeam(info, view, 1, firstData);
		updateTeam(info, view, 2, firstData);
		
		view.SetProgress(info.Progress);
		
		// Cleared only after both teams are processed, so the first call writes cards for both.
		firstData = false;
	}
	
	private void updateTeam(ILoadBattleInfo info, GUIBattleLoadingScreenView view, int teamID, bool firstData) {
		int heroIndex = 0;
		var players = info.Topology.EnumerateTeam(teamID);

		// Defaults to 1, so the background stays unmirrored unless the local player is found in
		// team 2. That lookup runs on every update.
		int playersTeam = 1;

		foreach (var p in players) {
			var playerHeroes = info.PlayerHeroSet.GetPlayerRoleHeroes(p);
			if (playerHeroes != null && playerHeroes.Heroes != null) {
				foreach (var hero in playerHeroes.Heroes) {
					if (p == info.PlayerRole) {
						playersTeam = teamID;
					}
					if (firstData) {
						string heroName;
						Sprite heroPortrait, heroRole;
						Sprite[] runeIcons;
						UnityEngine.Color[] runeColors;
						info.HeroData(hero.HeroId,
							hero.Runes,
							out heroName,
							out heroPortrait,
							out heroRole,
							out runeIcons,
							out runeColors);
						// Player names appear only in Pvp battles, and other battle types pass
						// null.
						string playerName = battleType == BattleType.Pvp ? playerHeroes.Name : null;
						Color heroCardColor = Color.white;
						Color playerNameColor = Color.white;
						Color playerNameHighlightColor = Color.clear;
						// The card colour depends on whether the hero's team is the local player's
						// team, ally or enemy.
						if (p.TeamId == info.PlayerRole.TeamId) {
							heroCardColor = Client.Constants.LOADING_BATTLE_ALLY_HERO_CARD_COLOR;
						} else {
							heroCardColor = Client.Constants.LOADING_BATTLE_ENEMY_HERO_CARD_COLOR;
						}
						// The local player's name gets its own colour, plus a highlight in Pvp
						// battles.
						if (p == info.PlayerRole) {
							playerNameColor = Client.Constants.LOADING_BATTLE_CURRENT_PLAYER_NAME_COLOR;
							playersTeam = teamID;

							if (battleType == BattleType.Pvp) {
								playerNameHighlightColor = Client.Constants.LOADING_BATTLE_CURRENT_PLAYER_NAME_HIGHLIGHT_COLOR;
							}
						}

						view.SetHeroData(teamID, heroIndex, playerName, heroName, heroPortrait, heroRole,
							heroCardColor, playerNameColor, playerNameHighlightColor,
							runeIcons, runeColors);
						
					}
					// Counts every hero on every update, so the empty-card loop below always
					// starts after this team's last hero.
					heroIndex++;
				}
			}
		}
		view.SwitchBackground(playersTeam == 2);

		// For example, a team with two heroes blanks only card index 2.
		for (int i = heroIndex; i < 3; i++) {
			view.SetEmptyHeroData(teamID, i);
		}

	}

	/// <summary>
	/// Sets the status mesage
	/// </summary>
	public void SetStatus(string status){
		// Writes straight to the view's status label.
		var view = View as GUIBattleLoadingScreenView;
		view.LblStatus.SetText (status);
	}
	
	#endregion
}
