/*
 * A loading screen view with a progress bar, labels and two arrays of player cards, one per team.
 * Callers address a card by team id (1 for BlueTeam, 2 for RedTeam) and a zero-based index. An
 * unknown team id or an index past the array end is logged and skipped without throwing.
 */
using Client.UI;

using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// GUI pre battle screen view.
/// </summary>
public class GUIBattleLoadingScreenView : global::UISystem.View
{

	#region Inspector
	[SerializeField]
	public global::UISystem.UIProgressBarSlicedView PrBarLoading;

	[SerializeField]
	public TextMeshProUGUI LblProgress;

	[SerializeField]
	public TextMeshProUGUI LblStatus;

	[SerializeField]
	private Image _imgBack;

	[SerializeField]
	private TextMeshProUGUI _lblTip;

	[SerializeField]
	private PlayerLoadingView[] BlueTeam;

	[SerializeField]
	private PlayerLoadingView[] RedTeam;
	#endregion

	private void Awake()
	{
		SetProgress(0);
	}


	public void SetProgress(float progress)
	{
		PrBarLoading.SetProgress(progress);
		// The format argument is the truncated percent, so 0.456 shows as 45%.
		LblProgress.SetText("{0}%", (int)(progress * 100));
	}

	public void SetEmptyHeroData(int teamID, int indexInTeam) {
		var card = playerCard(teamID, indexInTeam);
		if (card != null)
		{
			card.SetPlayerName(null);
			card.SetHeroName(null);
			card.SetHeroImage(null);
			card.SetHeroRole(null);
			// Empty cards get the empty-card background, a white name colour and no highlight.
			card.SetHeroColors(Client.Constants.LOADING_BATTLE_EMPTY_HERO_CARD_BACKGROUND_COLOR, Color.white, Color.clear);
		}
	}

	public void SetHeroData(int teamID, int indexInTeam, 
		string playerName, string heroName, Sprite portrait, Sprite role, Color cardColor, Color nameColor, Color highlightColor,
		Sprite[] runeIcons, Color[] runeColors) {
		var card = playerCard(teamID, indexInTeam);
		if (card != null)
		{
			card.SetPlayerName(playerName);
			card.SetHeroName(heroName);
			card.SetHeroImage(portrait);
			card.SetHeroRole(role);
			card.SetHeroColors(cardColor, nameColor, highlightColor);
			card.SetupRuneIcons(runeIcons, runeColors);
		}
	}

	public void SwitchBackground(bool playerRightSide) {
		Vector3 scale = Vector3.one;
		if (playerRightSide) {
			// A negative x scale mirrors the background horizontally when the player is on the
			// right side.
			scale.x = -1;
		}
		_imgBack.transform.localScale = scale;
	}

	private PlayerLoadingView playerCard(int teamID, int indexInTeam) {
		PlayerLoadingView card = null;
		if (teamID == 1) {
			// Only the upper bound is checked, so indexInTeam is assumed to be non-negative.
			if (indexInTeam < BlueTeam.Length) {
				card = BlueTeam[indexInTeam];
			} else {
				Log.e("Wrong indexInTeam {0} in team {1}", indexInTeam, teamID);
			}
		} else if (teamID == 2) {
			if (indexInTeam < RedTeam.Length) {
				card = RedTeam[indexInTeam];
			} else {
				Log.e("Wrong indexInTeam {0} in team {1}", indexInTeam, teamID);
			}
		} else {
			Log.e("Wrong team id given to battle loading screen {0}", teamID);
		}
		return card;
	}
}
