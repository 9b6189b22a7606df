/*
 * Hero selection screen: it shows the start timer, a tabbed hero list and an overview of the
 * chosen hero, with its model, abilities, build dropdown and summoner power, next to a column of
 * teammate slots. The view makes no decisions itself; it passes clicks on to its public delegates
 * and the build event, and a controller drives it through methods such as ShowHero and
 * UpdateTeammateInfo. Show subscribes the child handlers and Hide removes them. Teammate slots are
 * kept as parallel data: a list of cells and a map from slot index to whether the slot holds hero
 * data.
 */
using Client;
using I2.Loc;
using System;
using System.Collections.Generic;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

public class GUISelectHeroScreenView : View
{
    [SerializeField, Header("Main")] private TextMeshProUGUI _timer;
    [SerializeField] private Image _timerIcon;
    [SerializeField] private Text _heroNameLabel;
    [SerializeField] private Image _imgHeroRole;
    [SerializeField] private Text _invitationText;

    public UIButtonView BtnContinue; 
    public UIButtonView BtnReturn;

    [SerializeField, Header("Selection section")]
    private TabPanelView _heroTabView;
    [SerializeField] private LobbyHeroScrollView _heroesScrollView;

    [SerializeField, Header("Team section")] private Transform _teammatePanel;
    [SerializeField, Header("Hero overview")] private GUIHeroOverviewPanel _heroOverviewPanel;
    [SerializeField] private LobbyAbilityButton[] abilityButtons;
    [SerializeField] private UIButtonView _btnSummonerPower;
    [SerializeField] private Image _imgSelectedSummonerPower;

    [SerializeField] private UIDropDownView _dropdownSelectBuild;

    public event Action<int> OnSelectedBuildValueChanged;

    /// <summary>
    /// These Action fields start as empty delegates so they can be invoked without null checks,
    /// while the build event uses ?.Invoke.
    /// </summary>
    public Action<HeroLobbyInfo> HeroTapped = delegate { };
    public Action<HeroLobbyInfo, int> OnTeammateCellClicked = delegate { };
    public Action<HeroLobbyInfo, int> OnTeammateDeleteClicked = delegate { };
    public Action ReadyButtonClicked = delegate { };
    public Action<string, string, string> ClickByAbility = delegate { };
    public Action ClickBySummonerPower = delegate { };

    private HeroLobbyInfo _currentInfo;
    private Coroutine _currentCoroutine;
    /// <summary>
    /// The position in this list is the slot index used by every teammate method and handler.
    /// </summary>
    private List<LobbyTeammateCell> _teammates = new List<LobbyTeammateCell>();

    /// <summary>
    /// Slot index to filled flag. AddTeammate adds key Count each time, so the keys are always 0 to
    /// n-1 and line up with _teammates.
    /// </summary>
    private Dictionary<int, bool> _teammateCellsMap = new Dictionary<int, bool>();

    public override void Show(int priority)
    {
        base.Show(priority);

        for (int i = 0; i < abilityButtons.Length; i++)
        {
            abilityButtons[i].Clicked += OnAbilityClicked;
            abilityButtons[i].Clear();
        }

        _btnSummonerPower.gameObject.SetActive(false);
        // Removing the handler before adding it keeps a single subscription even when Show runs
        // twice without a Hide between them.
        _btnSummonerPower.Command.Clicked -= HandleSummonerPowerSelectClick;
        _btnSummonerPower.Command.Clicked += HandleSummonerPowerSelectClick;
        _imgSelectedSummonerPower.enabled = false;

        _dropdownSelectBuild.gameObject.SetActive(false);

        _dropdownSelectBuild.Command().Selected += OnSelectBuildValueChanged;

        BtnContinue.Command.Clicked += OnReadyButtonClicked;

        // Each child panel is shown with its sibling index passed as the priority.
        _heroOverviewPanel.Show(_heroOverviewPanel.transform.GetSiblingIndex());
        _heroTabView.Show(_heroTabView.transform.GetSiblingIndex());
    }

    public override void Hide()
    {
        _heroOverviewPanel.HideModel();
        _heroTabView.Hide();

        _dropdownSelectBuild.Command().Selected -= OnSelectBuildValueChanged;

        BtnContinue.Command.Clicked -= OnReadyButtonClicked;

        for (int i = 0; i < abilityButtons.Length; i++)
        {
            abilityButtons[i].Clicked -= OnAbilityClicked;
        }

        _btnSummonerPower.Command.Clicked -= HandleSummonerPowerSelectClick;

        // This handler is added in InitHeroesList, not in Show, so InitHeroesList must run again
        // after a Hide for hero taps to arrive.
        _heroesScrollView.HeroTapped -= OnHeroCellTapped;

        base.Hide();
    }

    public void InitHeroesTab(ITabViewDelegate tabDelegate)
    {
        _heroTabView.Init(tabDelegate);
    }

    public void InitHeroesList(IDynamicScrollViewDataSource scrollDataSource, IScrollViewDelegate scrollDelegate, IHeroScrollDelegate heroesScrollDelegate)
    {
        _heroesScrollView.Setup(scrollDelegate, scrollDataSource, heroesScrollDelegate);
        _heroesScrollView.Show(0);
        _heroesScrollView.HeroTapped += OnHeroCellTapped;
    }

    /// <summary>
    /// The image is enabled only when the sprite loads. If it fails, the previous sprite stays
    /// assigned but is hidden.
    /// </summary>
    public void SetupSelectedSummonerPower(string path)
    {
        var spr = ResourceSystem.Instance.LoadAsset<Sprite>(path);
        var spActive = spr != null;
        if (spActive)
        {
            _imgSelectedSummonerPower.sprite = spr;
        }

        if (_imgSelectedSummonerPower.enabled != spActive)
            _imgSelectedSummonerPower.enabled = spActive;
    }

    public void SetActiveTab(int tab) => _heroTabView.SetActiveTab(tab);

    public void ReloadTable()
    {
        _heroesScrollView.Reset();
    }

    /// <summary>
    /// The model coroutine restarts only when the hero differs from the one shown, which avoids
    /// reloading the same prefab. The dropdown, abilities, name and role are rebuilt on every call.
    /// info.AbilitiesInfo needs at least as many entries as there are abilityButtons, because it is
    /// indexed by the button index.
    /// </summary>
    public void ShowHero(HeroLobbyInfo info)
    {
        if (_currentInfo.Equal(info) == false)
        {
            if (_currentCoroutine != null)
            {
                // Stops a model load that is still running, so an older hero's model cannot finish
                // after the new one starts.
                StopCoroutine(_currentCoroutine);
                _currentCoroutine = null;
            }

            _currentInfo = info;
            _currentCoroutine = StartCoroutine(_heroOverviewPanel.ShowModel(_currentInfo.PrefabPath));
        }

        _dropdownSelectBuild.gameObject.SetActive(true);

        _dropdownSelectBuild.ClearOptions();
        for (short i = 0; i < info.RuneSetNames.Length; i++)
        {
            _dropdownSelectBuild.AddOption(new UnityEngine.UI.Dropdown.OptionData(info.RuneSetNames[i]));
        }

        _dropdownSelectBuild.Refresh();


        for (int i = 0; i < abilityButtons.Length; i++)
        {
            abilityButtons[i].Setup(info.AbilitiesInfo[i].AbilityIconPath, info.AbilitiesInfo[i].AbilityOverviewHeader, info.AbilitiesInfo[i].AbilityOverview);
        }

        _btnSummonerPower.gameObject.SetActive(true);

        _heroNameLabel.text = info.HeroName;

        _imgHeroRole.sprite = ResourceSystem.Instance.LoadAsset<Sprite>(info.RoleIconPath);
    }

    /// <summary>
    /// Does nothing when no hero is shown. Otherwise it stops any model load and resets the
    /// overview to its empty state, in the same way as TryHideHero.
    /// </summary>
    public void HideHero()
    {
        if (_currentInfo.IsEmpty() == false)
        {
            if (_currentCoroutine != null)
            {
                StopCoroutine(_currentCoroutine);
                _currentCoroutine = null;
            }

            _heroOverviewPanel.HideModel();

            _currentInfo = HeroLobbyInfo.None;

            // abilities and summoner power hide
            _dropdownSelectBuild.ClearOptions();
            _dropdownSelectBuild.gameObject.SetActive(false);
            for (int i = 0; i < abilityButtons.Length; i++)
            {
                abilityButtons[i].Clear();
            }

            _btnSummonerPower.gameObject.SetActive(false);
            _imgSelectedSummonerPower.enabled = false;
        }
    }

    /// <summary>
    /// Hides the overview only if the given hero is the one shown, and returns whether it did.
    /// </summary>
    public bool TryHideHero(HeroLobbyInfo heroLobbyInfo)
    {
        if (_currentInfo.Equal(heroLobbyInfo))
        {
            if (_currentCoroutine != null)
            {
                StopCoroutine(_currentCoroutine);
                _currentCoroutine = null;
            }

            _heroOverviewPanel.HideModel();

            _currentInfo = HeroLobbyInfo.None;

            // abilities and summoner power hide
            _dropdownSelectBuild.ClearOptions();
            _dropdownSelectBuild.gameObject.SetActive(false);
            for (int i = 0; i < abilityButtons.Length; i++)
            {
                abilityButtons[i].Clear();
            }

            _btnSummonerPower.gameObject.SetActive(false);
            _imgSelectedSummonerPower.enabled = false;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Passing true shows the invitation text and hides the hero name and role, and false does the
    /// reverse. The build dropdown is cleared and hidden in both cases.
    /// </summary>
    public void SetHeroNotSelectedState(bool value)
    {
        _invitationText.gameObject.SetActive(value);
        _heroNameLabel.gameObject.SetActive(!value);
        _imgHeroRole.gameObject.SetActive(!value);

        _dropdownSelectBuild.ClearOptions();
        _dropdownSelectBuild.Refresh();
        _dropdownSelectBuild.gameObject.SetActive(false);
    }

    public LobbyTeammateCell AddTeammate(string text)
    {
        // The cell comes from the object pool for the teammate panel's scene. Passing false to
        // SetParent keeps the cell's local layout values instead of its world position.
        var cell = GameObjectsPool.InstanceForScene(_teammatePanel.gameObject.scene).SpawnAndReturnComponent<LobbyTeammateCell>(Client.Constants.LobbyTeammateCellPath, false);
        cell.transform.SetParent(_teammatePanel, false);
        cell.OnTeammateCellClicked += HandleTeammateCellClicked;
        cell.OnTeammateDeleteClicked += HandleTeammateDeleteClicked;
        cell.SetupText(text);
        _teammates.Add(cell);
        // The new key equals the cell's index in _teammates, and each new slot starts empty.
        _teammateCellsMap.Add(_teammateCellsMap.Count, false);
        return cell;
    }

    public void UpdateTeammateInfo(HeroLobbyInfo info, int index, bool ready = false, bool isPlayerHero = false)
    {
        // An index of -1 means the first empty slot. With flags [true, false, false], index
        // becomes 1. When every slot is filled, index stays -1 and the range check below skips the
        // update.
        if (index == -1)
        {
            for (int i = 0; i < _teammateCellsMap.Count; i++)
            {
                if (_teammateCellsMap.TryGetValue(i, out bool filled) && filled == false)
                {
                    index = i;
                    break;
                }
            }
        }

        if (index >= 0 && index < _teammates.Count)
        {
            SetupTeamMateInfo(info, index);
            _teammates[index].SetReady(ready);
            _teammates[index].SetPlayerHero(isPlayerHero);
        }
    }

    public void SetNotPlayerHeroForTeammateSlots()
    {
        for (int i = 0; i < _teammates.Count; i++)
        {
            _teammates[i].SetPlayerHero(false);
        }
    }

    public void ClearTeammate(int index, bool showSelectHeroText)
    {
        // Clearing marks the slot empty, so a later UpdateTeammateInfo call with index -1 can pick
        // it again.
        if (index < _teammates.Count)
        {
            _teammates[index].ClearCell();
            _teammateCellsMap[index] = false;

            if (showSelectHeroText)
                _teammates[index].SetupText(ScriptLocalization.Get("lobby/select_hero_text"));
        }
    }

    public void SetTimeToStart(float time)
    {
        if (_timer != null)
        {
            _timer.text = FloatToTime(time);
        }
    }

    public void DisableTimer()
    {
        _timer.gameObject.SetActive(false);
        _timerIcon.gameObject.SetActive(false);
    }

    public void UpdateCellStates()
    {
        _heroesScrollView.UpdateCellStates();
    }

    public void DisableReturnButton()
    {
        BtnReturn.gameObject.SetActive(false);
    }

    public void SetupInvitationText(string invitationText)
    {
        _invitationText.text = invitationText;
    }

    private void OnReadyButtonClicked(UISystem.View button)
    {
        ReadyButtonClicked();
    }

    /// <summary>
    /// Finds the slot by searching for the cell in _teammates and reports the cell's data together
    /// with that slot index.
    /// </summary>
    private void HandleTeammateCellClicked(LobbyTeammateCell cell)
    {
        for (int i = 0; i < _teammates.Count; i++)
        {
            if (cell.Equals(_teammates[i]))
            {
                OnTeammateCellClicked(cell.CellData, i);
                break;
            }
        }
    }

    private void HandleTeammateDeleteClicked(LobbyTeammateCell cell)
    {
        for (int i = 0; i < _teammates.Count; i++)
        {
            if (cell.Equals(_teammates[i]))
            {
                OnTeammateDeleteClicked(cell.CellData, i);
                break;
            }
        }
    }

    private void OnHeroCellTapped(HeroLobbyInfo info)
    {
        HeroTapped(info);
    }

    private void OnSelectBuildValueChanged(int value)
    {
        OnSelectedBuildValueChanged?.Invoke(value);
    }

    private void OnAbilityClicked(string iconPath, string header, string overview)
    {
        ClickByAbility(iconPath, header, overview);
    }

    private void HandleSummonerPowerSelectClick(UISystem.View button)
    {
        ClickBySummonerPower();
    }

    /// <summary>
    /// Marks the slot as filled. Callers check the index range first, as UpdateTeammateInfo does.
    /// </summary>
    protected void SetupTeamMateInfo(HeroLobbyInfo info, int index)
    {
        _teammates[index].CellData = info;
        _teammateCellsMap[index] = true;
    }

    /// <summary>
    /// Drops the fraction and formats the rest as minutes and two-digit seconds. For example, 125.7
    /// becomes 125 and then "2:05", and 3725 gives "62:05" because the minutes are never turned
    /// into hours.
    /// </summary>
    private string FloatToTime(float value)
    {
        int isInt = (int)value / 60;
        int oddWithIsInt = (int)value % 60;
        return $"{isInt}:{oddWithIsInt.ToString("00")}";
    }
}
