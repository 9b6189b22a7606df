/*
 * Renders a hero's runes as one row per rune level. It builds a RuneSlotInfo for each rune from
 * HeroPanelData and works out its state and unlock text, and for owned heroes it fills a dropdown
 * of rune sets (builds). Button clicks and rune-level callbacks go to an IRunesPanelDelegate set
 * through SetPanelDelegate. Show and Hide attach and detach those handlers. A dropdown change
 * takes effect only after the delegate confirms it, and then ChangeActiveRuneSet moves the Equiped
 * marks across all levels. _selectedHeroID and _selectedRuneSetIndex are shared between updates,
 * and the build index resets to 0 whenever a different hero's description arrives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using UISystem;

using Shared;
using static Shared.Battle.Common;
using Shared.Meta;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

public class GUIHeroInfoRunesPanelView : GUIHeroInfoPanelView, IRuneLevelDelegate
{
    [SerializeField]
	private GUIHeroInfoRunesLevelPanelView[] _runeLevels = null;
	
	[SerializeField]
	[Header("Owned Hero")]
	private GameObject _objOwnedHeroPanel = null;
	
	[SerializeField]
	private UIButtonView _btnBuildViewSummary = null;
	
	[SerializeField]
	private UIButtonView _btnBuildEditName = null;
	
	[SerializeField]
	private UIButtonView _btnSaveBuild = null;
	
	[SerializeField]
	private UIDropDownView _dropdownSelectBuild = null;
	
	[Header("Not Owned Hero")]
	[SerializeField]
	private GameObject _objNotOwnedHeroPanel = null;
	
	[SerializeField]
	private TextMeshProUGUI _lblRarePrice = null;
	
	[SerializeField]
	private UIButtonView _btnBuyHeroRareCurrency = null;
	
	[SerializeField]
	private TextMeshProUGUI _lblUncomPrice = null;
	
	[SerializeField]
	private UIButtonView _btnBuyHeroUncomCurrency = null;
	
	private IRunesPanelDelegate _delegate = null;
	/// <summary>
	/// -1 means no build is chosen. UpdateHeroData sets it to 0 for a new hero, and the confirm
	/// action in OnDropdownValueChanged stores the accepted index.
	/// </summary>
	private int _selectedRuneSetIndex = -1;
	/// <summary>
	/// Id of the hero whose description was last applied. Hide and Reset clear it to -1, so the
	/// next description update counts as a new hero and restarts at the first build.
	/// </summary>
	private short _selectedHeroID = -1;
	/// <summary>
	/// Reused for each rune's unlock-condition text and cleared before each use, so one rune's text
	/// never carries into the next.
	/// </summary>
	private StringBuilder _unlockConditionBuilder = new StringBuilder();
	
	public GUIHeroInfoRunesPanelView()
	{
	}
	
	public override void Show(int priority)
	{
		base.Show(priority);
		
		// Each level row gets the delegate's rune-level delegate, if there is one, and also this
		// panel, so OnRuneButtonTapped receives taps.
		for (byte i = 0; i < _runeLevels.Length; i++)
		{
			if(_delegate != null)
			{
				_runeLevels[i].AddRuneLevelDelegate(_delegate.GetRuneLevelDelegate());
			}
			_runeLevels[i].AddRuneLevelDelegate(this);
			_runeLevels[i].Show(priority);
		}
		
		// Removing the handlers before adding them keeps them from being registered twice when
		// SetPanelDelegate has already added them. Removing a handler that was never added does
		// nothing.
		if (_delegate != null)
		{
			_btnSaveBuild.Command.Clicked -= _delegate.OnBtnSaveBuildClicked;
			_btnBuildEditName.Command.Clicked -= _delegate.OnBtnEditBuildNameClicked;
			_btnBuildViewSummary.Command.Clicked -= _delegate.OnBtnViewBuildSummaryClicked;
			_btnSaveBuild.Command.Clicked += _delegate.OnBtnSaveBuildClicked;
			_btnBuildEditName.Command.Clicked += _delegate.OnBtnEditBuildNameClicked;
			_btnBuildViewSummary.Command.Clicked += _delegate.OnBtnViewBuildSummaryClicked;
		}
		
		_dropdownSelectBuild.Command().Selected += OnDropdownValueChanged;
	}

	public override void Hide()
	{
		// With the id cleared, the next description update resets _selectedRuneSetIndex to 0.
		_selectedHeroID = -1;
		
		for (byte i = 0; i < _runeLevels.Length; i++)
		{
			// This removes this panel as well as the delegate's rune-level delegate; Show adds
			// both back.
			_runeLevels[i].RemoveAllRuneLevelDelegates();
			_runeLevels[i].Hide();
		}
		
		if (_delegate != null)
		{
			_btnSaveBuild.Command.Clicked -= _delegate.OnBtnSaveBuildClicked;
			_btnBuildEditName.Command.Clicked -= _delegate.OnBtnEditBuildNameClicked;
			_btnBuildViewSummary.Command.Clicked -= _delegate.OnBtnViewBuildSummaryClicked;
		}
		
		_dropdownSelectBuild.Command().Selected -= OnDropdownValueChanged;
		
		base.Hide();
	}

	public override void SetPanelDelegate(IHeroInfoPanelDelegate del)
	{
		// Detaches everything wired to the old delegate before replacing it. The cast below throws
		// if del is not an IRunesPanelDelegate, and a null del just leaves the panel with no
		// delegate.
		if (_delegate != null)
		{
			_btnSaveBuild.Command.Clicked -= _delegate.OnBtnSaveBuildClicked;
			_btnBuildEditName.Command.Clicked -= _delegate.OnBtnEditBuildNameClicked;
			_btnBuildViewSummary.Command.Clicked -= _delegate.OnBtnViewBuildSummaryClicked;
			
			for (byte i = 0; i < _runeLevels.Length; i++)
			{
				_runeLevels[i].RemoveRuneLevelDelegate(_delegate.GetRuneLevelDelegate());
			}
		}
		
		_delegate = (IRunesPanelDelegate)del;
		
		if (_delegate != null)
		{
			_btnSaveBuild.Command.Clicked += _delegate.OnBtnSaveBuildClicked;
			_btnBuildEditName.Command.Clicked += _delegate.OnBtnEditBuildNameClicked;
			_btnBuildViewSummary.Command.Clicked += _delegate.OnBtnViewBuildSummaryClicked;
			
			for (byte i = 0; i < _runeLevels.Length; i++)
			{
				_runeLevels[i].AddRuneLevelDelegate(_delegate.GetRuneLevelDelegate());
			}
		}
	}

	public override void UpdateHeroData(HeroPanelData heroData)
	{
		base.UpdateHeroData(heroData);
		
		// A different hero restarts at the first build. An update for the same hero keeps the
		// current index.
		if (((heroData.updatedSections & HeroPanelData.Section.Description) != 0) && (heroData.description.DescriptionId != _selectedHeroID))
		{
			_selectedHeroID = heroData.description.DescriptionId;
			_selectedRuneSetIndex = 0;
		}
		
		if ((heroData.updatedSections & HeroPanelData.Section.Runes) != 0)
		{
			// Maps each rune level to that level's slot infos, kept sorted by orderInLevel.
			Dictionary<short, List<RuneSlotInfo>> runes = new Dictionary<short, List<RuneSlotInfo>>();
			
			ReadOnlyCollection<IUnitRuneItem> runesData = heroData.description.UnitRunes.Runes;
			List<RuneSlotInfo> runeLevelData = null;
			RuneSlotInfo runeSlotInfo = null;
			
			// Every slot is stamped with this build id. When runeSets is present,
			// _selectedRuneSetIndex must be a valid index into it, which a new-hero description
			// update ensures by setting it to 0.
			short selectedRuneSetID = (heroData.runeSets == null) ? (short)0 : heroData.runeSets[_selectedRuneSetIndex].RuneSetID;
			const int maxRunesOnLevel = 4;
			// Counts equipped runes per level, with index level-1 and room for six levels. The
			// delegate overwrites both ref values for each rune. Example: active runes on levels
			// 1, 1 and 2 give [2,1,0,0,0,0]. When activeRunes is present, _delegate must be set.
			int[] equippedRunesInLevel = new int[6];
			if (heroData.activeRunes != null)
			{
				int curLevelTmp = 1;
				int orderInLevelTmp = 1;
				for (int i = 0; i < heroData.activeRunes.Length; i++)
				{
					_delegate.ConvertRuneIDToLevelAndOrderInLevel(heroData.activeRunes[i].RuneID, ref curLevelTmp, ref orderInLevelTmp);
					equippedRunesInLevel[curLevelTmp - 1]++;
				}
			}
			
			bool isRuneHeroLevelLow = false;
			bool arePrevRunesNotBought = false;
			
			// The loop index is used as the rune id, which is why activeRunes entries are matched
			// against i further down.
			for (byte i = 0; i < runesData.Count; i++)
			{
				isRuneHeroLevelLow = false;
				arePrevRunesNotBought = false;
				
				runeSlotInfo = new RuneSlotInfo();
				runeSlotInfo.runeID = i;
				runeSlotInfo.runeSetID = selectedRuneSetID;
				runeSlotInfo.name = runesData[i].Name;
				runeSlotInfo.description = runesData[i].Description;
				runeSlotInfo.level = runesData[i].Level;
				runeSlotInfo.orderInLevel = runesData[i].OrderInLevel;
				runeSlotInfo.isRuneLocked = ! runesData[i].Enabled;
				runeSlotInfo.runeIconPath = heroData.description.GetRuneIcon100(runeSlotInfo.level, runeSlotInfo.orderInLevel);
				UnityEngine.Color32 cg = runesData[i].RuneColor;
				// Converts the 0–255 channels to 0–1 floats, e.g. 255 becomes 1.0 and 51 becomes
				// 0.2.
				runeSlotInfo.runeColor = new Color(cg.r / 255f, cg.g / 255f, cg.b / 255f, cg.a / 255f);
				runeSlotInfo.isRuneLevelLocked = false;
				runeSlotInfo.runeUnlockCondition = string.Empty;
				
				if(heroData.isHeroBought)
				{
					// Compares the hero's level with the level required for this rune's level, or
					// with the rune level itself when there is no table. Example: with a table of
					// [1,5,10], a level 3 rune and a hero at level 8, 8 < 10 makes the level too
					// low.
					isRuneHeroLevelLow = heroData.heroLevel < ((heroData.requiredHeroLevelPerRuneLevel != null) ? heroData.requiredHeroLevelPerRuneLevel[runeSlotInfo.level - 1] : runeSlotInfo.level);
					// Reads the previous level's count (level - 2). This is only reached when
					// level exceeds heroRuneLevel. A level 1 rune has no previous level and is
					// skipped.
					arePrevRunesNotBought = runeSlotInfo.level > heroData.heroRuneLevel && runeSlotInfo.level > 1 && ! (equippedRunesInLevel[runeSlotInfo.level - 2] == maxRunesOnLevel);
					// Example for the line above: a level 3 rune with heroRuneLevel 2 and 3
					// equipped runes on level 2 counts as not bought, because 3 ≠ 4; with 4
					// equipped it does not.
					_unlockConditionBuilder.Remove(0, _unlockConditionBuilder.Length);
					// At most one message is added, and the combined message wins when both
					// conditions hold.
					if(isRuneHeroLevelLow && arePrevRunesNotBought)
					{
						_unlockConditionBuilder.Append(I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/hero_low_level_and_runes_not_purchased_text"));
					}
					else if(isRuneHeroLevelLow)
					{
						_unlockConditionBuilder.Append(I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/hero_low_level_text"));
					}
					else if(arePrevRunesNotBought)
					{
						_unlockConditionBuilder.Append(I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/not_all_runes_purchased_text"));
					}
					
					// A rune of an owned hero is flagged level-locked only when an unlock
					// condition applies.
					runeSlotInfo.runeUnlockCondition = _unlockConditionBuilder.ToString();
					runeSlotInfo.isRuneLevelLocked = isRuneHeroLevelLow || arePrevRunesNotBought;
				}
				
				// A rune disabled in the data is Locked. Otherwise it is Enabled when its index is
				// among activeRunes, and Disabled when it is not. Runes of heroes that are not
				// owned still go through this step.
				if (runeSlotInfo.isRuneLocked)
				{
					runeSlotInfo.runeState = RuneState.Locked;
				}
				else
				{
					runeSlotInfo.runeState = RuneState.Disabled;
					
					if (heroData.activeRunes != null)
					{
						for (int k = 0; k < heroData.activeRunes.Length; k++)
						{
							if(heroData.activeRunes[k].RuneID == i)
							{
								runeSlotInfo.runeState = RuneState.Enabled;
								break;
							}
						}
					}
				}
				
				// Creates the level's list when the first rune of that level arrives.
				if (!runes.TryGetValue(runeSlotInfo.level, out runeLevelData))
				{
					runeLevelData = new List<RuneSlotInfo>();
					runes.Add(runeSlotInfo.level, runeLevelData);
				}
				
				runeLevelData.Add(runeSlotInfo);
				// Sorting after each add keeps the list ordered by orderInLevel. Runes with equal
				// orders have no guaranteed relative order.
				runeLevelData.Sort(delegate(RuneSlotInfo i1, RuneSlotInfo i2)
				{
					return i1.orderInLevel.CompareTo(i2.orderInLevel);
				});
			}
			
			// Row i shows rune level i+1.
			for (byte i = 0; i < _runeLevels.Length; i++)
			{
				short runeLevel = (short)(i + 1);
				
				// Heroes that are not owned show every level unlocked. Owned heroes lock each
				// level above heroRuneLevel; for example, with heroRuneLevel 2, rows 3 and up are
				// locked.
				if (heroData.isHeroBought && runeLevel > heroData.heroRuneLevel)
				{
					_runeLevels[i].LockRuneLevel();
				}
				else
				{
					_runeLevels[i].UnlockRuneLevel();
				}
			
				// A level that has no runes keeps whatever slots the row already shows.
				if (runes.TryGetValue(runeLevel, out runeLevelData))
				{
					_runeLevels[i].UpdateRuneLevel(runeLevelData.ToArray());
				}
				
				// The table must have an entry for every row. Without a table, a row's required
				// level is its rune level.
				if(heroData.requiredHeroLevelPerRuneLevel != null)
				{
					_runeLevels[i].UpdateRequiredLevel(heroData.requiredHeroLevelPerRuneLevel[i]);
				}
				else
				{
					_runeLevels[i].UpdateRequiredLevel(i + 1);
				}
			}
		}
		
		if(heroData.isHeroBought)
		{
			_objOwnedHeroPanel.SetActive(true);
			
			if((heroData.updatedSections & HeroPanelData.Section.RuneSets) != 0)
			{
				// The option list is rebuilt in full. With no rune sets it stays empty and the
				// method ends here.
				_dropdownSelectBuild.Refresh();
				_dropdownSelectBuild.ClearOptions();
			
				if(heroData.runeSets == null)
					return;
				
				for (byte i = 0; i < heroData.runeSets.Length; i++)
				{
					_dropdownSelectBuild.AddOption(new Dropdown.OptionData(heroData.runeSets[i].Name));
				}
				
				//if the current value is different then change it otherwise apply the change
				if(_dropdownSelectBuild.GetValue() != _selectedRuneSetIndex) 
				{
					_dropdownSelectBuild.SetValue(_selectedRuneSetIndex, false); 
				}
				else
				{
					// ChangeActiveRuneSet is called here only when the dropdown already shows the
					// index.
					_dropdownSelectBuild.SetValue(_selectedRuneSetIndex, false);
					ChangeActiveRuneSet(_delegate.GetRuneSetForIndex(_selectedRuneSetIndex));
				}
			}
		}
		else
		{
			_objOwnedHeroPanel.SetActive(false);
		}
	}

	public override void OnInfoPanelHide()
	{
		// Clears every rune selection: it reads each row's selection array, sets every entry to
		// false, then applies the arrays back. This assumes at most six rows.
		bool[][] selections = new bool[6][];
		
		for (byte i = 0; i < _runeLevels.Length; i++)
		{
			selections[i] = _runeLevels[i].GetRuneSelection();

			for (byte k = 0; k < selections[i].Length; k++)
			{
				selections[i][k] = false;
			}
		}
		
		for (byte i = 0; i < _runeLevels.Length; i++)
		{
			_runeLevels[i].ApplyRuneSelections(selections[i]);
		}
	}
	
	public override void Reset()
	{
		base.Reset();
		
		// Both are cleared, so the next hero data starts again at the first build.
		_selectedHeroID = -1;
		_selectedRuneSetIndex = -1;
	}
	
	/// <summary>
	/// Applies a build to the rows. It gathers each row's states under keys 1..n, turns every
	/// Equiped into Enabled, marks each of the build's runes as Equiped at its level and position,
	/// writes the states and the build id back to every row, and then reports the id to the
	/// delegate.
	/// </summary>
	void ChangeActiveRuneSet (RuneSetData newRuneSet)
	{
		Dictionary<int, RuneState[]> allRuneStatesData = new Dictionary<int, RuneState[]>();
		
		for (byte i = 0; i < _runeLevels.Length; i++)
		{
			allRuneStatesData.Add((i + 1), _runeLevels[i].GetRuneStates());
		}
		
		int levelKey = 1;
		int orderKey = 1;
		RuneState[] levelData = null;
		
		//Clear all equipped
		foreach (KeyValuePair<int, RuneState[]> data in allRuneStatesData)
		{
			for (byte i = 0; i < data.Value.Length; i++) 
			{
				if(data.Value[i] == RuneState.Equiped)
				{
					data.Value[i] = RuneState.Enabled;
				}
			}
		}
		
		// Within each rune's level, any earlier Equiped is turned back to Enabled, so a level
		// holds one equipped rune and the last one in the build wins. Example: runes at (2,3) and
		// then (2,1) leave only index 0 of level 2 Equiped. Each level the delegate returns must
		// be a key here, or the lookup throws.
		for (byte j = 0; j < newRuneSet.Runes.Length; j++)
		{
			_delegate.ConvertRuneIDToLevelAndOrderInLevel(newRuneSet.Runes[j].RuneID, ref levelKey, ref orderKey);
			
			levelData = allRuneStatesData[levelKey];
			for (byte k = 0; k < levelData.Length ; k++) 
			{
				if(levelData[k] == RuneState.Equiped)
				{
					levelData[k] = RuneState.Enabled;
				}
				
				if(k == orderKey - 1)
				{
					levelData[k] = RuneState.Equiped;
				}
			}
		}
		
		for (byte i = 0; i < _runeLevels.Length; i++)
		{
			_runeLevels[i].ApplyRuneStates(allRuneStatesData[i+1]);
			_runeLevels[i].UpdateRuneSetID(newRuneSet.RuneSetID);
		}
		
		_delegate.SetSelectedRuneSetID(newRuneSet.RuneSetID);
	}

	/// <summary>
	/// The change waits for the delegate: confirming applies the build and stores value, and
	/// cancelling restores the previous dropdown choice with UndoLast.
	/// </summary>
	void OnDropdownValueChanged(int value)
	{
		Action postConfirmationValueChange = () =>
		{
			ChangeActiveRuneSet(_delegate.GetRuneSetForIndex(value));
			_selectedRuneSetIndex = value;
		};
		
		Action cancelValueChange = () =>
		{
			_dropdownSelectBuild.UndoLast();
		};		
		
		_delegate.OnRuneSetChanged(postConfirmationValueChange, cancelValueChange);
	}

    /// <summary>
    /// Makes the tapped rune the only one selected across all levels. Example: a rune at level 2,
    /// order 3 sets selections[1][2] to true and every other entry to false. This assumes at most
    /// six rows.
    /// </summary>
    public void OnRuneButtonTapped(UISystem.View button)
    {
        bool[][] selections = new bool[6][];
        GUIHeroInfoRuneButtonView runeButtonView = button.GetComponent<GUIHeroInfoRuneButtonView>();
        int levelButtonPressed = runeButtonView.RuneSlotInfo.level - 1;
        int orderInLevelButtonPressed = runeButtonView.RuneSlotInfo.orderInLevel - 1;

        for (byte i = 0; i < _runeLevels.Length; i++)
        {
            selections[i] = _runeLevels[i].GetRuneSelection();

            for (byte k = 0; k < selections[i].Length; k++)
            {
                if (levelButtonPressed == i && orderInLevelButtonPressed == k)
                    selections[i][k] = true;
                else
                    selections[i][k] = false;
            }
        }

        for (byte i = 0; i < _runeLevels.Length; i++)
        {
            _runeLevels[i].ApplyRuneSelections(selections[i]);
        }
    }
}
