/*
 * Drives the hero-selection lobby screen. On ShowWindow it builds one HeroLobbyInfo per hero unit
 * description, gives them to the view's scroll list and subscribes to view events. User actions go
 * out through the public delegates: hero taps, teammate clicks, rune set and summoner power
 * changes, start and return. Outside code pushes lobby state back in through the Update, Set and
 * Clear methods, which change the cached arrays and then refresh the view. _heroesInfo and
 * _selectedHeroes are parallel arrays with the same indexes, and ShowWindow must run before most
 * other public methods because it creates _heroesInfo and the popups.
 */
using System.Collections.Generic;
using System;
using I2.Loc;
using static Shared.Battle.Common;
using UISystem;
using Shared.Battle;
using Shared.Meta;
using Client.UI;
using Client.Battle;
using WindowType = UISystem.Constants.WindowType;

public class GUISelectHeroScreenController : BaseWindowController, IScrollViewDataSource, IDynamicScrollViewDataSource, IScrollViewDelegate, ITabViewDelegate, IHeroScrollDelegate
{
    /// <summary>
    /// Starts with an empty delegate, so invoking it needs no null check even when nobody
    /// subscribes; the Action fields below use no-op lambdas for the same reason.
    /// </summary>
    public event Action OnStartBattleClicked = delegate { };
    public Action StartButtonClicked = () => { };
    public Action ReturnButtonClicked = () => { };
    public Action<int> HeroClicked = (int a) => { };
    public Action<int, int> TeammateClicked = (int a, int b) => { };
    public Action<short, short> RuneChanged = (a, b) => { };
    public Action<short, short> SummonerPowerChanged = (a, b) => { };
    public Action<short> SummonerPowerBeginChange = (a) => { };

    /// <summary>
    /// These four fields are read when the window is shown and by later lookups, so they must be
    /// assigned before ShowWindow: CreateHeroesInfo reads Descriptions, HeroesPowers and
    /// BattleType.
    /// </summary>
    public Descriptions Descriptions;
    public ISummonersPowerDescriptions SummonersPowerDescription;
    public HeroesPowers HeroesPowers;
    public BattleType BattleType;

    private const int HeroesTab = 0;
    private const int SkinsTab = 1;

    /// <summary>
    /// Compared against HeroesTab by the data source methods; any other tab reports zero cells.
    /// </summary>
    protected int _activeTab;

    /// <summary>
    /// The player's current pick, or HeroLobbyInfo.None when nothing is picked; rune and summoner
    /// power changes are written both here and to the matching _heroesInfo entry so the two stay in
    /// step.
    /// </summary>
    protected HeroLobbyInfo _selectedHeroInfo;
    protected HeroLobbyInfo[] _heroesInfo;

    private int _teamSize;

    private GUISelectHeroScreenView _selectHeroScreenView;
    protected HeroRuneSetsData[] _runeSetData;
    protected SummonerPowerInfo[] _summonerPowerData;
    protected CommonData _commonData;
    protected HeroData[] _playerHeroes;
    /// <summary>
    /// Parallel to _heroesInfo: true marks a hero already taken, which shows its cell as Locked.
    /// </summary>
    protected bool[] _selectedHeroes;
    /// <summary>
    /// While true, UpdateHeroCellStates does not refresh the view, so the locked look set on
    /// readiness is kept.
    /// </summary>
    protected bool _isPlayerReady;
    protected bool _teammateSelectionAvalible;

    private string _invitationText;

    private IHeroScrollDelegate _scrollDelegate;
    private GUIPopupAbilityController _popupAbilityController;
    private GUIPopupSummonerPowerController _popupSummonerPowerController;

    protected bool _showSelectHeroText = true;

    /// <summary>
    /// One-shot override for every non-disabled cell; None means each cell's state is worked out on
    /// its own in UpdateStateForCellAtIndex.
    /// </summary>
    protected LobbyCellState _globalState = LobbyCellState.None;

    /// <summary>
    /// The base gets a null view, and the concrete view is read later through SelectHeroScreenView;
    /// playerHeroes may be null, in which case CreateHeroesInfo treats every hero as owned.
    /// </summary>
    public GUISelectHeroScreenController(WindowType type, int teamSize, HeroData[] playerHeroes, bool teammateSelectionAvalible, string invitationText) : base(null, type)
    {
        _playerHeroes = playerHeroes;
        _teamSize = teamSize;
        _teammateSelectionAvalible = teammateSelectionAvalible;

        _invitationText = invitationText;
        // Cell states are asked for through this interface reference rather than by a direct call,
        // so UpdateCellAtIndex goes through the explicit IHeroScrollDelegate implementation.
        _scrollDelegate = this;
    }

    /// <summary>
    /// Casts View lazily and caches the result; if View is not a GUISelectHeroScreenView, the field
    /// stays null and the cast is tried again on the next access.
    /// </summary>
    protected GUISelectHeroScreenView SelectHeroScreenView
    {
        get
        {
            if (_selectHeroScreenView == null)
            {
                _selectHeroScreenView = View as GUISelectHeroScreenView;
            }

            return _selectHeroScreenView;
        }
    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);

        // Must run before InitHeroesList, because the list's data source methods index into
        // _heroesInfo and _selectedHeroes.
        CreateHeroesInfo();

        SelectHeroScreenView.InitHeroesList(this, this, this);
        SelectHeroScreenView.InitHeroesTab(this);

        // Adds one teammate slot per team member; the prompt text is left empty when
        // _showSelectHeroText is false.
        for (int i = 0; i < _teamSize; i++)
        {
            var text = _showSelectHeroText ? ScriptLocalization.Get("lobby/select_hero_text") : string.Empty;
            var teamateCell = SelectHeroScreenView.AddTeammate(text);
            teamateCell.Enable = _teammateSelectionAvalible;
        }

        SelectHeroScreenView.SetActiveTab(HeroesTab);
        SelectHeroScreenView.SetHeroNotSelectedState(true);

        SelectHeroScreenView.SetupInvitationText(_invitationText);
        SelectHeroScreenView.BtnContinue.Command.Clicked += OnClickBtnStart;
        SelectHeroScreenView.HeroTapped += OnHeroCellTapped;
        SelectHeroScreenView.OnTeammateCellClicked += HandleTeammateCellClick;
        SelectHeroScreenView.OnTeammateDeleteClicked += HandleTeammateDeleteClick;
        // The continue button stays disabled until a hero is chosen through SelectedHeroChanged
        // with startEnable true, or through SetReadyButtonInteractable.
        SelectHeroScreenView.BtnContinue.Enable = false;

        SelectHeroScreenView.OnSelectedBuildValueChanged += OnRuneSetChanged;
        SelectHeroScreenView.ReadyButtonClicked += OnReadyButtonClicked;
        SelectHeroScreenView.BtnReturn.Command.Clicked += OnReturnClicked;

        SelectHeroScreenView.ClickByAbility += OnClickByAbility;
        SelectHeroScreenView.ClickBySummonerPower += OnClickBySummonerPower;
        // Both popups are created again on every ShowWindow; the summoner power popup reports a
        // pick back through HandleSelectSummonerPower.
        _popupAbilityController = new GUIPopupAbilityController(null, WindowType.PopupAbility);
        _popupSummonerPowerController = new GUIPopupSummonerPowerController(null, WindowType.PopupSummonerPower);
        _popupSummonerPowerController.OnSelectSummonerPower = HandleSelectSummonerPower;

        UpdateHeroCellStates();
    }

    /// <summary>
    /// Unsubscribes the view events that ShowWindow subscribed.
    /// </summary>
    public override void HideWindow()
    {
        base.HideWindow();
        SelectHeroScreenView.OnSelectedBuildValueChanged -= OnRuneSetChanged;
        SelectHeroScreenView.ReadyButtonClicked -= OnReadyButtonClicked;
        SelectHeroScreenView.BtnContinue.Command.Clicked -= OnClickBtnStart;
        SelectHeroScreenView.HeroTapped -= OnHeroCellTapped;
        SelectHeroScreenView.OnTeammateDeleteClicked -= HandleTeammateDeleteClick;
        SelectHeroScreenView.OnTeammateCellClicked -= HandleTeammateCellClick;
        SelectHeroScreenView.BtnReturn.Command.Clicked -= OnReturnClicked;
        SelectHeroScreenView.ClickByAbility -= OnClickByAbility;
        SelectHeroScreenView.ClickBySummonerPower -= OnClickBySummonerPower;
    }

    /// <summary>
    /// Besides being stored, the data is also read by CreateHeroesInfo, GetRunesForHeroAndRuneSet
    /// and OnRuneSetChanged; UpdateRuneSets then rebuilds the names already built for each hero.
    /// </summary>
    public void UpdateRuneSetsData(HeroRuneSetsData[] data)
    {
        _runeSetData = data;
        UpdateRuneSets();
    }

    /// <summary>
    /// GetAvailableSummonerPowerInfo reads PlayerLevel from this data, but it caches its list the
    /// first time it builds it, so later updates do not change that list.
    /// </summary>
    public void UpdateCommonData(CommonData data)
    {
        _commonData = data;
    }

    public void UpdateSelectedSummonerPower(short summonerPowerID)
    {
        var path = SummonersPowerDescription.GetIconPath(summonerPowerID);
        SelectHeroScreenView.SetupSelectedSummonerPower(path);
    }

    /// <summary>
    /// The default index of -1 passes the team size check; every _heroesInfo entry whose id matches
    /// is passed on to the view.
    /// </summary>
    public void UpdateTeammateInfo(int heroDescId, int index = -1, bool isReady = false, bool isPlayerHero = false)
    {
        if (index < _teamSize)
        {
            for (int i = 0; i < _heroesInfo.Length; i++)
            {
                if (heroDescId == _heroesInfo[i].DescriptionId)
                {
                    SelectHeroScreenView.UpdateTeammateInfo(_heroesInfo[i], index, isReady, isPlayerHero);
                }
            }
        }
    }

    public void SetNotPlayerHeroForTeammateSlots()
    {
        SelectHeroScreenView.SetNotPlayerHeroForTeammateSlots();
    }

    public void SetReadyButtonInteractable(bool value)
    {
        SelectHeroScreenView.BtnContinue.Enable = value;
    }

    /// <summary>
    /// The view is reset only when a hero was picked; clearing _isPlayerReady lets
    /// UpdateHeroCellStates refresh cells again.
    /// </summary>
    public void ClearSelection(short heroId)
    {
        if (!_selectedHeroInfo.IsEmpty())
        {
            SelectHeroScreenView.SetHeroNotSelectedState(true);
            SelectHeroScreenView.HideHero();
        }
        _selectedHeroInfo = HeroLobbyInfo.None;
        _isPlayerReady = false;
    }

    public void ClearTeammateInfo(int index)
    {
        SelectHeroScreenView.ClearTeammate(index, _showSelectHeroText);
    }

    /// <summary>
    /// Clears every flag and then marks each given id. An id that is not in the list maps to index
    /// 0 through FindInfoIndexByHeroID.
    /// </summary>
    public void UpdateSelectedHeroes(short[] selectedHeroID)
    {
        for (byte i = 0; i < _selectedHeroes.Length; i++)
        {
            _selectedHeroes[i] = false;
        }
        for (byte i = 0; i < selectedHeroID.Length; i++)
        {
            _selectedHeroes[FindInfoIndexByHeroID(selectedHeroID[i])] = true;
        }
        UpdateHeroCellStates();
    }

    /// <summary>
    /// The override is applied while _isPlayerReady is still false, so UpdateHeroCellStates really
    /// redraws the cells as Locked; setting the flag afterwards stops later refreshes from undoing
    /// it.
    /// </summary>
    public void LockCellsOnPlayerReady()
    {
        ApplyCellStateToAll(LobbyCellState.Locked);
        _isPlayerReady = true;
    }

    /// <summary>
    /// The state stays in effect until IHeroScrollDelegate.CellStatesUpdated resets it to None.
    /// </summary>
    public void ApplyCellStateToAll(LobbyCellState state)
    {
        _globalState = state;
        UpdateHeroCellStates();
    }

    public void UpdateHeroCellStates()
    {
        if (_isPlayerReady == false)
        {
            SelectHeroScreenView.UpdateCellStates();
        }
    }

    public void DisableTimer()
    {
        SelectHeroScreenView.DisableTimer();
    }

    public void DisableReturnButton()
    {
        SelectHeroScreenView.DisableReturnButton();
    }

    /// <summary>
    /// An unknown id gives HeroLobbyInfo.None. The method shows the hero, its summoner power icon
    /// and its teammate slot marked as the player's, then applies the hero's default rune set,
    /// which also raises RuneChanged. startEnable false leaves the continue button as it is.
    /// </summary>
    public void SelectedHeroChanged(int id, int heroIndex = -1, bool ready = false, bool startEnable = true)
    {
        var info = FindInfoByHeroID(id);

        _selectedHeroInfo = info;

        SelectHeroScreenView.SetHeroNotSelectedState(false);
        SelectHeroScreenView.HideHero();

        SelectHeroScreenView.ShowHero(info);
        UpdateSelectedSummonerPower(info.summonerPowerID);
        UpdateTeammateInfo(id, heroIndex, ready, true);
        OnRuneSetChanged(info.defaultRuneSetIndex);
        UpdateHeroCellStates();

        if (startEnable)
        {
            SetReadyButtonInteractable(true);
        }
    }

    public HeroLobbyInfo SelectedCellInfo()
    {
        return _selectedHeroInfo;
    }

    /// <summary>
    /// Uses the rune set id stored on the hero's info, or 0 if the hero is not listed, and returns
    /// null when no rune data matches.
    /// </summary>
    public byte[] GetSelectedRunes(int heroID)
    {
        short runeSetID = 0;
        for (int i = 0; i < _heroesInfo.Length; i++)
        {
            if (_heroesInfo[i].DescriptionId == heroID)
            {
                runeSetID = _heroesInfo[i].RuneSetID;
                break;
            }
        }

        return GetRunesForHeroAndRuneSet(heroID, runeSetID);
    }

    /// <summary>
    /// Every _runeSetData entry for the hero is searched, and the break leaves only the inner loop,
    /// so a later matching entry overwrites an earlier result. For example, a set whose runes have
    /// RuneIDs 12 and 40 gives {12, 40}.
    /// </summary>
    public byte[] GetRunesForHeroAndRuneSet(int heroID, short runeSetID)
    {
        byte[] result = null;
        if (_runeSetData != null)
        {
            for (int i = 0; i < _runeSetData.Length; i++)
            {
                if (_runeSetData[i].HeroID == heroID)
                {
                    var runeSets = _runeSetData[i].RuneSets;
                    for (int j = 0; j < runeSets.Length; j++)
                    {
                        if (runeSets[j].RuneSetID == runeSetID)
                        {
                            result = new byte[runeSets[j].Runes.Length];
                            for (short k = 0; k < result.Length; k++)
                            {
                                result[k] = (byte)runeSets[j].Runes[k].RuneID;
                            }
                            break;
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Prefers the cached value, which HandleSelectSummonerPower updates, and falls back to the
    /// battle type's default power for a hero that is not in the list.
    /// </summary>
    public short GetSummonerPowerID(short heroID)
    {
        for (int i = 0; i < _heroesInfo.Length; i++)
        {
            if (_heroesInfo[i].DescriptionId == heroID)
            {
                return _heroesInfo[i].summonerPowerID;
            }
        }
        return HeroesPowers.GetHeroPower(heroID, BattleType);
    }

    public void SetTimeToStart(float timeToStart)
    {
        SelectHeroScreenView.SetTimeToStart(timeToStart);
    }

    #region ITabViewDelegate
    /// <summary>
    /// Reloading makes the list ask GetCellsCount and UpdateCellAtIndex again with the new tab.
    /// </summary>
    public virtual void OnContentChanged(int tabNumber)
    {
        _activeTab = tabNumber;
        SelectHeroScreenView.ReloadTable();
    }
    #endregion

    #region HeroScrollDelegate
    /// <summary>
    /// Only tab 0 has a cell type key; other tabs get an empty key, matching their count of zero.
    /// </summary>
    string IDynamicScrollViewDataSource.GetCellTypeKeyForIndex(int index)
    {
        if (_activeTab == 0)
        {
            return "main";
        }
        return string.Empty;
    }

    int IScrollViewDataSource.GetCellsCount()
    {
        if (_activeTab == HeroesTab)
        {
            return _heroesInfo.Length;
        }
        return 0;
    }

    /// <summary>
    /// Starting from None makes UpdateStateForCellAtIndex run its ownership check before applying
    /// the selection rules.
    /// </summary>
    void IScrollViewDataSource.UpdateCellAtIndex(UIScrollViewCell cell, int index)
    {
        var heroCell = (LobbyCell)cell;
        heroCell.CellData = _heroesInfo[index];
        heroCell.SetState(_scrollDelegate.UpdateStateForCellAtIndex(index, LobbyCellState.None));
    }

    void IScrollViewDelegate.CellWillDraw(UIScrollViewCell cell) { }

    void IScrollViewDelegate.CellWillHide(UIScrollViewCell cell) { }
    void IScrollViewDelegate.TableReloaded() { }
    #endregion

    #region IHeroScrollDelegate
    /// <summary>
    /// Precedence is Disable (hero not owned), then the global override, then Selected over Locked
    /// over Enable. For example, an owned hero at index 2 that is flagged in _selectedHeroes and is
    /// also the player's pick comes out as Selected; with _globalState Locked it comes out as
    /// Locked.
    /// </summary>
    LobbyCellState IHeroScrollDelegate.UpdateStateForCellAtIndex(int index, LobbyCellState currentState)
    {
        if (currentState == LobbyCellState.None)
        {
            bool isHero = false;
            int id = _heroesInfo[index].DescriptionId;

            for (byte i = 0; i < _playerHeroes.Length; i++)
            {
                if (id == _playerHeroes[i].ID)
                {
                    isHero = true;
                    break;
                }
            }
            currentState = isHero ? LobbyCellState.Enable : LobbyCellState.Disable;
        }

        if (currentState != LobbyCellState.Disable)
        {
            if (_globalState == LobbyCellState.None)
            {
                // Found again for each cell; -1 when nothing is picked, so no index matches.
                int selectedHeroIndex = (!_selectedHeroInfo.IsEmpty()) ? FindInfoIndexByHeroID(_selectedHeroInfo.DescriptionId) : -1;

                currentState = LobbyCellState.Enable;

                if (_selectedHeroes[index])
                {
                    currentState = LobbyCellState.Locked;
                }

                if (index == selectedHeroIndex)
                {
                    currentState = LobbyCellState.Selected;
                }
            }
            else
            {
                currentState = _globalState;
            }
        }

        return currentState;
    }

    /// <summary>
    /// Clears the one-shot override so the next refresh goes back to the per-cell rules.
    /// </summary>
    void IHeroScrollDelegate.CellStatesUpdated()
    {
        _globalState = LobbyCellState.None;
    }
    #endregion

    /// <summary>
    /// Linear search that returns HeroLobbyInfo.None when no hero matches.
    /// </summary>
    protected HeroLobbyInfo FindInfoByHeroID(int heroId)
    {
        for (int i = 0; i < _heroesInfo.Length; i++)
        {
            if (heroId == _heroesInfo[i].DescriptionId)
            {
                return _heroesInfo[i];
            }
        }
        return HeroLobbyInfo.None;
    }

    /// <summary>
    /// Returns 0 when no hero matches, which is the same value as a match on the first entry.
    /// </summary>
    protected int FindInfoIndexByHeroID(int heroId)
    {
        for (int i = 0; i < _heroesInfo.Length; i++)
        {
            if (heroId == _heroesInfo[i].DescriptionId)
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>
    /// Walks UnitDescriptions, keeps only units of class Hero, and fills each one's icons, name,
    /// abilities, summoner power and rune set names before storing the array and its parallel
    /// selection flags.
    /// </summary>
    private void CreateHeroesInfo()
    {
        var tmpAllList = new List<HeroLobbyInfo>();
        var tmpList = new List<HeroLobbyInfo>();
        foreach (var unit in Descriptions.UnitDescriptions)
        {
            if (unit.Value.ClassType == UnitClassType.Hero)
            {
                var unitInfo = new HeroLobbyInfo()
                {
                    DescriptionId = unit.Key,
                    HeroName = unit.Value.DisplayName,
                    PrefabPath = unit.Value.GetSkinData(UnitSkinDataKind.LobbyModel, 0),
                    IconPath = unit.Value.GetSkinData(UnitSkinDataKind.Icon116x116, 0),
                    RoleIconPath = unit.Value.GetIconRolePath(),
                    AbilitiesInfo = new HeroLobbyInfo.AbilityInfo[4],
                };

                // Tracks the last matched SlotTypeId. A basic attack (SlotType Active,
                // SlotTypeId 0) is written to AbilitiesInfo[lastKey], the entry after the last
                // matched ability. For example, if slots 1 to 3 matched, it goes to index 3, the
                // fourth entry.
                var lastKey = 0;
                // Runs from BUTTON_1 up to the button whose numeric value is 3, and skips buttons
                // that map to the summoner power slot; a matched ability with SlotTypeId n goes
                // into AbilitiesInfo[n - 1].
                for (var joystickButtonType = JoystickButtonType.BUTTON_1; (int)joystickButtonType <= 3; ++joystickButtonType)
                {
                    int slotTypeId = -1;
                    AbilitySlotType abilitySlot = Client.Battle.Untrusted.GetSlot(joystickButtonType, out slotTypeId);
                    if (abilitySlot == AbilitySlotType.SummonersPower)
                    {
                        continue;
                    }

                    foreach (var abilitySlotData in unit.Value.Abilities.Slots)
                    {
                        if (abilitySlotData.SlotTypeId == slotTypeId && abilitySlotData.SlotType == abilitySlot)
                        {
                            unitInfo.AbilitiesInfo[abilitySlotData.SlotTypeId - 1].AbilityIconPath = unit.Value.GetAbilityIcon(abilitySlotData.SlotTypeId);
                            unitInfo.AbilitiesInfo[abilitySlotData.SlotTypeId - 1].AbilityOverviewHeader = abilitySlotData.OverviewHeader;
                            unitInfo.AbilitiesInfo[abilitySlotData.SlotTypeId - 1].AbilityOverview = abilitySlotData.Overview;
                            lastKey = abilitySlotData.SlotTypeId;
                        }

                        if (abilitySlotData.SlotType == AbilitySlotType.Active && abilitySlotData.SlotTypeId == 0)
                        {
                            unitInfo.AbilitiesInfo[lastKey].AbilityIconPath = unit.Value.GetAbilityIcon(abilitySlotData.SlotTypeId);
                            unitInfo.AbilitiesInfo[lastKey].AbilityOverviewHeader = abilitySlotData.OverviewHeader;
                            unitInfo.AbilitiesInfo[lastKey].AbilityOverview = abilitySlotData.Overview;
                        }
                    }
                }

                // Each hero starts with the default power for the current battle type; the player
                // can change it later through HandleSelectSummonerPower.
                unitInfo.summonerPowerID = HeroesPowers.GetHeroPower(unitInfo.DescriptionId, BattleType);

                // A single fallback name with default index 0 is used for heroes that have no rune
                // data; if several sets are flagged IsDefault below, the last one wins.
                unitInfo.RuneSetNames = new[] { "RunePage1" };
                unitInfo.defaultRuneSetIndex = 0;

                if (_runeSetData != null)
                {
                    for (var i = 0; i < _runeSetData.Length; i++)
                    {
                        if (_runeSetData[i].HeroID == unit.Key)
                        {
                            var runeSets = _runeSetData[i].RuneSets;
                            var runeSetNames = new string[runeSets.Length];

                            for (var j = 0; j < runeSets.Length; j++)
                            {
                                runeSetNames[j] = runeSets[j].Name;
                                if (runeSets[j].IsDefault)
                                {
                                    unitInfo.defaultRuneSetIndex = j;
                                }
                            }

                            unitInfo.RuneSetNames = runeSetNames;
                            break;
                        }
                    }
                }

                // Stays 0 until OnRuneSetChanged stores the id of the chosen set.
                unitInfo.RuneSetID = 0;

                tmpAllList.Add(unitInfo);
                tmpList.Add(unitInfo);
            }
        }
        _heroesInfo = tmpList.ToArray();
        _selectedHeroes = new bool[_heroesInfo.Length];
        for (byte i = 0; i < _selectedHeroes.Length; i++)
        {
            _selectedHeroes[i] = false;
        }
        // Without a hero list, one entry is made per listed hero so every cell passes the
        // ownership check and starts as Enable.
        if (_playerHeroes == null)
        {
            _playerHeroes = new HeroData[_heroesInfo.Length];
            for (var i = 0; i < _heroesInfo.Length; i++)
            {
                _playerHeroes[i].ID = _heroesInfo[i].DescriptionId;
            }
        }
    }

    /// <summary>
    /// Built once and cached in _summonerPowerData. Only enabled powers whose AccountLevel the
    /// player has reached are kept, so isUnlocked is true for every entry it returns.
    /// </summary>
    private SummonerPowerInfo[] GetAvailableSummonerPowerInfo()
    {
        if (_summonerPowerData == null)
        {
            var tmpList = new List<SummonerPowerInfo>();
            foreach (var desc in SummonersPowerDescription.Descriptions)
            {
                if (!desc.Enabled)
                {
                    continue;
                }
                if (_commonData.PlayerLevel < desc.AccountLevel)
                {
                    continue;
                }
                var power = new SummonerPowerInfo()
                {
                    name = desc.Name,
                    id = desc.Id,
                    description = desc.Description,
                    unlockLevel = desc.AccountLevel,
                    isUnlocked = _commonData.PlayerLevel >= desc.AccountLevel
                };
                // When there is no ability data, the entry gets a cooldown of 0 and castType
                // "none"; otherwise castType is the name of the target side.
                var spellData = SummonersPowerDescription.GetAbilityData(desc);
                if (spellData != null)
                {
                    power.cooldownTime = spellData.Cooldown.Seconds;
                    power.castType = spellData.TargetSelectorData.UnitData.Side.ToString();
                }
                else
                {
                    power.cooldownTime = 0.0f;
                    power.castType = "none";
                }
                power.iconPath = SummonersPowerDescription.GetIconPath(desc.Id);
                power.smallTutorialPath = string.Empty;
                tmpList.Add(power);
            }
            _summonerPowerData = tmpList.ToArray();
        }
        return _summonerPowerData;
    }

    /// <summary>
    /// Rebuilds each hero's rune set names and default index from _runeSetData and reloads the
    /// list. The selected hero is then read again from the array so it gets the new names, shown
    /// again, and given its default set, which raises RuneChanged.
    /// </summary>
    private void UpdateRuneSets()
    {
        if (_runeSetData == null) return;
        for (short heroIndex = 0; heroIndex < _heroesInfo.Length; heroIndex++)
        {
            for (var i = 0; i < _runeSetData.Length; i++)
            {
                if (_runeSetData[i].HeroID == _heroesInfo[heroIndex].DescriptionId)
                {
                    var runeSets = _runeSetData[i].RuneSets;
                    var runeSetNames = new string[runeSets.Length];

                    for (var j = 0; j < runeSets.Length; j++)
                    {
                        runeSetNames[j] = runeSets[j].Name;
                        if (runeSets[j].IsDefault)
                        {
                            _heroesInfo[heroIndex].defaultRuneSetIndex = j;
                        }
                    }

                    _heroesInfo[heroIndex].RuneSetNames = runeSetNames;
                    break;
                }
            }
        }
        SelectHeroScreenView.ReloadTable();
        if (!_selectedHeroInfo.IsEmpty())
        {
            _selectedHeroInfo = FindInfoByHeroID(_selectedHeroInfo.DescriptionId);
            SelectHeroScreenView.ShowHero(_selectedHeroInfo);
            UpdateSelectedSummonerPower(_selectedHeroInfo.summonerPowerID);
            OnRuneSetChanged(_selectedHeroInfo.defaultRuneSetIndex);
        }
    }

    private void OnReturnClicked(View button)
    {
        ReturnButtonClicked.Invoke();
    }

    private void OnReadyButtonClicked()
    {
        StartButtonClicked();
    }

    /// <summary>
    /// Fills the shared ability popup with the tapped ability's text and shows it through the
    /// window pool.
    /// </summary>
    private void OnClickByAbility(string iconPath, string header, string overview)
    {
        _popupAbilityController.SetupAbilityData(iconPath, header, overview);
        WindowsPool.Instance.ShowWindow(_popupAbilityController);
    }

    /// <summary>
    /// Opens the popup with the power list and the hero's current power, then reports through
    /// SummonerPowerBeginChange which hero is being edited.
    /// </summary>
    private void OnClickBySummonerPower()
    {
        var summonerPowerID = _selectedHeroInfo.summonerPowerID;
        _popupSummonerPowerController.UpdateSummonerPowers(GetAvailableSummonerPowerInfo(), summonerPowerID);
        WindowsPool.Instance.ShowWindow(_popupSummonerPowerController);

        SummonerPowerBeginChange(_selectedHeroInfo.DescriptionId);
    }

    /// <summary>
    /// Writes to both the selected copy and the array entry, so GetSummonerPowerID and later list
    /// reloads see the choice before the change is reported.
    /// </summary>
    private void HandleSelectSummonerPower(short summonerPowerID)
    {
        _selectedHeroInfo.summonerPowerID = summonerPowerID;
        for (int i = 0; i < _heroesInfo.Length; i++)
        {
            if (_heroesInfo[i].DescriptionId == _selectedHeroInfo.DescriptionId)
            {
                _heroesInfo[i].summonerPowerID = summonerPowerID;
                break;
            }
        }
        SummonerPowerChanged(_selectedHeroInfo.DescriptionId, summonerPowerID);
    }

    /// <summary>
    /// Raises the start event, locks every cell through the global override, and disables the
    /// button so it cannot be pressed again until it is enabled once more.
    /// </summary>
    private void OnClickBtnStart(View button)
    {
        OnStartBattleClicked();
        ApplyCellStateToAll(LobbyCellState.Locked);
        SetReadyButtonInteractable(false);
    }

    /// <summary>
    /// value is an index into the selected hero's RuneSets. For example, value 1 with sets whose
    /// ids are 5 and 9 stores 9 on both copies and raises RuneChanged(hero, 9). If no entry
    /// matches, the array entry gets 0 while the event carries the selected copy's existing id.
    /// </summary>
    protected void OnRuneSetChanged(int value)
    {
        if (_runeSetData == null) return;

        short runeSetID = 0;
        for (short i = 0; i < _runeSetData.Length; i++)
        {
            if (_runeSetData[i].HeroID == _selectedHeroInfo.DescriptionId)
            {
                if (_runeSetData[i].RuneSets != null)
                {
                    var runeSet = _runeSetData[i].RuneSets[value];

                    runeSetID = runeSet.RuneSetID;
                    _selectedHeroInfo.RuneSetID = runeSetID;
                }
                break;
            }
        }

        for (int i = 0; i < _heroesInfo.Length; i++)
        {
            if (_heroesInfo[i].DescriptionId == _selectedHeroInfo.DescriptionId)
            {
                _heroesInfo[i].RuneSetID = runeSetID;
                break;
            }
        }

        RuneChanged(_selectedHeroInfo.DescriptionId, _selectedHeroInfo.RuneSetID);
    }

    /// <summary>
    /// Empty slots are ignored; otherwise the hero id and slot index go out through
    /// TeammateClicked.
    /// </summary>
    protected void HandleTeammateDeleteClick(HeroLobbyInfo info, int index)
    {
        if (!info.IsEmpty())
        {
            TeammateClicked(info.DescriptionId, index);
        }
    }

    /// <summary>
    /// Clears the player-hero marks on all slots, then selects the clicked slot's hero as not ready
    /// and leaves the continue button's state unchanged.
    /// </summary>
    protected void HandleTeammateCellClick(HeroLobbyInfo info, int index)
    {
        if (!info.IsEmpty())
        {
            SetNotPlayerHeroForTeammateSlots();
            SelectedHeroChanged(info.DescriptionId, index, false, false);
        }
    }

    /// <summary>
    /// Only reports the tapped hero's id; the selection itself arrives later through
    /// SelectedHeroChanged.
    /// </summary>
    protected virtual void OnHeroCellTapped(HeroLobbyInfo info)
    {
        HeroClicked(info.DescriptionId);
    }
}
