using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of rune slots unlocked by a required level; arrays passed in are read by index, so they
/// must be at least as long as _runeButtons.
/// </summary>
public class GUIHeroInfoRunesLevelPanelView : UISystem.View
{
	#region Editor interface

	[Header("Level header")]

	[SerializeField]
	private Image _imgLockLevel;

	[SerializeField]
	private Sprite _lockedLevel;

	[SerializeField]
	private Sprite _unlockedLevel;

	[SerializeField]
	private Color _clrUnlockedLevel;

	[Header("Level content")]

	[SerializeField]
	private Image _imgLevelSeparator;

	[SerializeField]
	private TMPro.TextMeshProUGUI _lblUnlockCondition;

	[SerializeField]
	private Sprite _lockedLevelSeparator;

	[SerializeField]
	private Sprite _unlockedLevelSeparator;

	[Header("Rune buttons")]

	[SerializeField]
	private GUIHeroInfoRuneButtonView[] _runeButtons;

	#endregion

	#region Private varaibles

	/// <summary>
	/// A flag of currently loacked rune panel.
	/// </summary>
	private bool _isLocked;

	/// <summary>
	/// List of rune buttons handlers.
	/// </summary>
	private List<IRuneLevelDelegate> _delegates;

	/// <summary>
	/// Rune slot states.
	/// </summary>
	private RuneState[] _states;

	#endregion

	#region Public interface

	/// <summary>
	/// Gets the value indicating current lock state of the rune panel.
	/// </summary>
	public bool IsLocked
	{
		get
		{
			return _isLocked;
		}
	}

	/// <summary>
	/// Adds new rune buttons handler. 
	/// </summary>
	/// <param name="del">Rune buttons handler.</param>
	public void AddRuneLevelDelegate(IRuneLevelDelegate del)
	{
		if (_delegates == null)
		{
			_delegates = new List<IRuneLevelDelegate>();
		}

		if (del != null)
		{
			_delegates.Add(del);

			for (byte i = 0; i < _runeButtons.Length; ++i)
			{
				// Each delegate listens on every rune button in the row.
				_runeButtons[i].Command.Selected += del.OnRuneButtonTapped;
			}
		}
	}

	/// <summary>
	/// Removes specific rune buttons handler.
	/// </summary>
	public void RemoveRuneLevelDelegate(IRuneLevelDelegate del)
	{
		if (del != null)
		{
			for (byte i = 0; i < _runeButtons.Length; ++i)
			{
				_runeButtons[i].Command.Selected -= del.OnRuneButtonTapped;
			}
		}

		if (_delegates != null &&
			_delegates.Contains(del))
		{
			// Remove only drops the first match, so a delegate added twice stays listed once; its
			// button handlers were all removed above.
			_delegates.Remove(del);
		}
	}

	/// <summary>
	/// Removes all rune buttons handlers.
	/// </summary>
	public void RemoveAllRuneLevelDelegates()
	{
		if (_delegates == null)
		{
			return;
		}

		// Byte loop counters fit rows and delegate lists of at most 255 entries.
		for (byte i = 0; i < _delegates.Count; ++i)
		{
			for (byte j = 0; j < _runeButtons.Length; ++j)
			{
				_runeButtons[j].Command.Selected -= _delegates[i].OnRuneButtonTapped;
			}
		}

		_delegates.Clear();
	}

	/// <summary>
	/// Gets current states of rune buttons.
	/// </summary>
	public RuneState[] GetRuneStates()
	{
		if (_states == null)
		{
			// The same array is returned on every call, so a caller holding it sees it overwritten
			// by the next call.
			_states = new RuneState[_runeButtons.Length];
		}

		for (byte i = 0; i < _runeButtons.Length; ++i)
		{
			_states[i] = _runeButtons[i].RuneState;
		}

		return _states;
	}

	/// <summary>
	/// Applies state map to the rune buttons.
	/// </summary>
	/// <param name="states">State map.</param>
	public void ApplyRuneStates(RuneState[] states)
	{
		for (byte i = 0; i < _runeButtons.Length; ++i)
		{
			_runeButtons[i].ChangeRuneState(states[i]);
		}
	}

	/// <summary>
	/// Gets current states of rune buttons selections.
	/// </summary>
	public bool[] GetRuneSelection()
	{
		// Unlike GetRuneStates, a new array is returned each call.
		bool[] selections = new bool[_runeButtons.Length];

		for (byte i = 0; i < _runeButtons.Length; ++i)
		{
			selections[i] = _runeButtons[i].IsRuneSlotSelected;
		}

		return selections;
	}

	/// <summary>
	/// Applies state map to the rune buttons selections.
	/// </summary>
	/// <param name="selections">Rune buttons selections.</param>
	public void ApplyRuneSelections(bool[] selections)
	{
		for (byte i = 0; i < _runeButtons.Length; ++i)
		{
			_runeButtons[i].ChangeRuneSlotSelection(selections[i]);
		}
	}

	/// <summary>
	/// Updates rune buttons according to the given rune set.
	/// </summary>
	/// <param name="runeLevelInfo">Set of rune buttons states.</param>
	public void UpdateRuneLevel(RuneSlotInfo[] runeLevelInfo)
	{
		for (byte i = 0; i < _runeButtons.Length; ++i)
		{
			_runeButtons[i].UpdateRuneSlotInfo(runeLevelInfo[i]);
		}
	}

	/// <summary>
	/// Updates the rune set Identifier.
	/// </summary>
	public void UpdateRuneSetID(short runeSetID)
	{
		for (byte i = 0; i < _runeButtons.Length; ++i)
		{
			_runeButtons[i].UpdateRuneSetID(runeSetID);
		}
	}

	/// <summary>
	/// Updates required level type of the current row.
	/// </summary>
	/// <param name="lvl">The value of required level.</param>
	public void UpdateRequiredLevel(int lvl)
	{
		_lblUnlockCondition.text = string.Format(I2.Loc.ScriptLocalization.Get("hero_info_screen/runeset/level_separator_format"), lvl);
	}

	/// <summary>
	/// Locks current rune panel.
	/// </summary>
	public void LockRuneLevel()
	{
		_isLocked = true;
		_imgLockLevel.sprite = _lockedLevel;
		// The locked icon is drawn white; the unlocked one uses _clrUnlockedLevel.
		_imgLockLevel.color = Color.white;
		_imgLevelSeparator.sprite = _lockedLevelSeparator;
		_lblUnlockCondition.enabled = true;
	}

	/// <summary>
	/// Unlocks current rune panel.
	/// </summary>
	public void UnlockRuneLevel()
	{
		_isLocked = false;
		_imgLockLevel.sprite = _unlockedLevel;
		_imgLockLevel.color = _clrUnlockedLevel;
		_imgLevelSeparator.sprite = _unlockedLevelSeparator;
		_lblUnlockCondition.enabled = false;
	}

	#endregion
}
