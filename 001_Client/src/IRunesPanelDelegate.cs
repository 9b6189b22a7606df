/*
 * Serves the runes panel: rune sets by index, set selection, rune ID to level and order conversion
 * through ref parameters, button taps and the rune level delegate.
 */
using System;
using UISystem;

public interface IRunesPanelDelegate
{
	void OnRuneSetChanged(Action onApplyOrDiscardChanges, Action onCancelChanges);
	RuneSetData GetRuneSetForIndex(int index);
	void SetSelectedRuneSetID(short runeSetID);
	void ConvertRuneIDToLevelAndOrderInLevel(int runeID, ref int level, ref int orderInLevel);
	void OnBtnSaveBuildClicked(View button);
	void OnBtnEditBuildNameClicked(View button);
	void OnBtnViewBuildSummaryClicked(View button);
	IRuneLevelDelegate GetRuneLevelDelegate();
}
