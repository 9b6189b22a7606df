/*
 * RuneSlotInfo holds the data for one rune slot. The button copies it field by field into its own
 * instance and then draws the slot. The rune's frames and tint are recomputed in UpdateRuneSlot
 * each time the selection or the state changes. A rune flagged isRuneLocked is always forced into
 * the Locked state. ResetButton restores the default sprite, which is taken from the image on the
 * first update unless one was assigned.
 */
using UISystem;
using UnityEngine;
using UnityEngine.UI;
using Client;
using Client.UI;

public class RuneSlotInfo
{
  public short runeID;
  public short runeSetID;

  public short level;
  public short orderInLevel;

  public string name;
  public string description;

  public bool isRuneLevelLocked;
  public bool isRuneLocked;

  public RuneState runeState;

  public string runeIconPath;
  public Color runeColor;

  public string runeUnlockCondition;

  /// <summary>
  /// Fields are assigned one at a time, so the button keeps its own object and not a reference to
  /// the caller's.
  /// </summary>
  public void Clone(RuneSlotInfo info)
  {
    runeID = info.runeID;
    runeSetID = info.runeSetID;

    level = info.level;
    orderInLevel = info.orderInLevel;

    name = info.name;
    description = info.description;

    isRuneLevelLocked = info.isRuneLevelLocked;
    isRuneLocked = info.isRuneLocked;

    runeState = info.runeState;

    runeIconPath = info.runeIconPath;
    runeColor = info.runeColor;

    runeUnlockCondition = info.runeUnlockCondition;
  }
}

public class GUIHeroInfoRuneButtonView : UIButtonView
{
  [SerializeField]
  Image _imgRune;

  [Header("Frames")]
  [SerializeField]
  Image _imgSelectedRuneFrame;
  [SerializeField]
  Image _imgEquipedRuneFrame;
  [SerializeField]
  Image _imgLockedRuneFrame;

  [Header("Colors")]
  [SerializeField]
  Color _clrDisabledLocked;
  [SerializeField]
  Color _clrDisabledLockedSelected;
  [SerializeField]
  Color _clrDisabledUnlocked;

  [SerializeField]
  Sprite _defaultRuneSprite;

  RuneState _runeState;
  bool _isRuneSlotSelected;

  RuneSlotInfo _runeSlotInfo;

  public RuneState RuneState
  {
    get { return _runeState; }
  }

  public bool IsRuneSlotSelected
  {
    get { return _isRuneSlotSelected; }
  }

  /// <summary>
  /// Created lazily, so Clone and ChangeRuneState never meet a null object.
  /// </summary>
  public RuneSlotInfo RuneSlotInfo
  {
    get
    {
      if (_runeSlotInfo == null)
      {
        _runeSlotInfo = new RuneSlotInfo();
      }

      return _runeSlotInfo;
    }

    private set
    {
      _runeSlotInfo = value;
    }
  }

  public void UpdateRuneSlotInfo(RuneSlotInfo info)
  {
    RuneSlotInfo.Clone(info);

    // The first update stores the sprite the image had, unless a default was assigned in the
    // inspector.
    if (_defaultRuneSprite == null)
    {
      _defaultRuneSprite = _imgRune.sprite;
    }

    // With an empty path the current sprite stays, and it may be a previous rune's icon.
    if (!string.IsNullOrEmpty(info.runeIconPath))
    {
      Sprite runeSprite = Client.ResourceSystem.Instance.LoadAsset<Sprite>(info.runeIconPath);
      _imgRune.sprite = runeSprite;
    }

    // The state goes through ChangeRuneState so that the lock override is applied.
    ChangeRuneState(RuneSlotInfo.runeState);
  }

  /// <summary>
  /// Only the stored ID changes. Nothing is redrawn.
  /// </summary>
  public void UpdateRuneSetID(short runeSetID)
  {
    RuneSlotInfo.runeSetID = runeSetID;
  }

  public void ChangeRuneSlotSelection(bool value)
  {
    _isRuneSlotSelected = value;
    UpdateRuneSlot();
  }

  public void ChangeRuneState(RuneState state)
  {
    // A locked rune ignores the requested state. For example, asking for Equiped still shows the
    // Locked frame and tint.
    if (RuneSlotInfo.isRuneLocked)
    {
      state = RuneState.Locked;
    }

    RuneSlotInfo.runeState = state;
    _runeState = state;
    
    UpdateRuneSlot();
  }

  public void ResetButton()
  {
    if (_defaultRuneSprite != null)
    {
      _imgRune.sprite = _defaultRuneSprite;
    }

    // Clearing the selection redraws once, and the state change that follows redraws again.
    ChangeRuneSlotSelection(false);

    if (RuneSlotInfo.isRuneLocked)
    {
      ChangeRuneState(RuneState.Locked);
    }
    else
    {
      ChangeRuneState(RuneState.Disabled);
    }
  }

  private void UpdateRuneSlot()
  {
    Color runeColor = Color.white;

    // Every frame starts off, and the selected frame matches the flag, so each state only switches
    // on what it needs.
    SwitchEquipedRuneFrame(false);
    SwitchLockedRuneFrame(false);
    SwitchSelectedRuneFrame(_isRuneSlotSelected);

    switch (_runeState)
    {
      case RuneState.Locked:
        SwitchLockedRuneFrame(true);

        if (_isRuneSlotSelected)
        {
          runeColor = _clrDisabledLockedSelected;
        }
        else
        {
          runeColor = _clrDisabledLocked;
        }

        break;
      case RuneState.Disabled:
        // A level-locked Disabled rune looks like a Locked one. Otherwise a selected Disabled rune
        // shows its own color, and an unselected one shows _clrDisabledUnlocked.
        if (RuneSlotInfo.isRuneLevelLocked)
        {
          SwitchLockedRuneFrame(true);

          if (_isRuneSlotSelected)
          {
            runeColor = _clrDisabledLockedSelected;
          }
          else
          {
            runeColor = _clrDisabledLocked;
          }
        }
        else if (_isRuneSlotSelected)
        {
          runeColor = RuneSlotInfo.runeColor;
        }
        else
        {
          runeColor = _clrDisabledUnlocked;
        }
        break;
      case RuneState.Enabled:
        runeColor = RuneSlotInfo.runeColor;
        break;
      case RuneState.Equiped:
        runeColor = RuneSlotInfo.runeColor;

        SwitchEquipedRuneFrame(true);
        break;
      // Any other state leaves the rune tinted white.
      default:
        break;
    }

    _imgRune.color = runeColor;
  }

  private void SwitchLockedRuneFrame(bool isEnabled)
  {
    if (_imgLockedRuneFrame != null)
    {
      _imgLockedRuneFrame.enabled = isEnabled;
    }
  }

  private void SwitchEquipedRuneFrame(bool isEnabled)
  {
    if (_imgEquipedRuneFrame != null)
    {
      _imgEquipedRuneFrame.enabled = isEnabled;
    }
  }

  private void SwitchSelectedRuneFrame(bool isEnabled)
  {
    if (_imgSelectedRuneFrame != null)
    {
      _imgSelectedRuneFrame.enabled = isEnabled;
    }
  }
}
