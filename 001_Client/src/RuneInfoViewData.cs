/*
 * Holds what the rune info view shows of one rune: its ids, texts, image path, colour, state, lock
 * and bought flags, and prices.
 */
using UnityEngine;

/// <summary>
/// What GUIHeroInfoRuneInfoView shows of one rune.
/// </summary>
public class RuneInfoViewData
{
	public short runeID;
	public short runeSetID;
	public string runeName;
	public string runeDescription;
	public string runeImagePath;
	public Color runeColor;
	public RuneState runeState;
	public string runeUnlockCondition;
	public bool isRuneLocked;
	public bool isHeroBought;
	public Shared.Meta.Purchases.Price[] prices;
}
