/*
 * Runs the hero info screen: a header, tab navigation, one content panel at a time from _panels,
 * and a rotatable hero model shown through GUIHeroOverviewPanel. Show resets and hides every
 * content panel, hooks the overview panel's show callback and shows the model area. SwitchToPanel
 * moves the caller's delegate and data into the chosen panel. UpdateHeroData disables the next and
 * previous buttons until the model finishes loading and the callback turns them back on. The rune
 * info view hides those buttons, and HideAllInfoPanels brings them back.
 */
using UnityEngine;
using UISystem;
using Client.UI;
using Shared.Meta;
using I2.Loc;
using static Shared.Battle.Common;

namespace Client.UI
{
  public class GUIHeroInfoScreenView : View
  {
    public GUIHeaderView headerView;

    [Header("Content Panel Views")]
    [SerializeField]
    TabPanelView _ctrlNavigationPanel;
    [SerializeField]
    GUIHeroInfoPanelView[] _panels;

    [SerializeField]
    [Header("Hero overview")]
    GUIHeroOverviewPanel _heroOverviewPanel;

    public UIButtonView BtnNextHero;
    public UIButtonView BtnPrevHero;
    public UIButtonView BtnHeroInfo;

    [Header("Info Panels")]
    [SerializeField]
    GUIHeroInfoRuneInfoView _runeInfoView;
    [SerializeField]
    GUIHeroInfoRuneSetConfirmView _runeSetConfirmView;

    GUIInputPopupController _inputPopup;

    LobbyHeroBehaviour _currentHero;
    /// <summary>
    /// Starts at 0, so before the first switch the panel at index 0 counts as active.
    /// </summary>
    int _activePanelIndex;

    public override void Show(int priority)
    {
      base.Show(priority);

      SetupHeader();

      _ctrlNavigationPanel.Show(priority);

      // Every panel is reset, but only the ones currently active are hidden.
      for (byte i = 0; i < _panels.Length; i++)
      {
        _panels[i].Reset();
        
        if (_panels[i].gameObject.activeSelf)
        {
          _panels[i].Hide();
        }
      }

      // Removing before adding keeps a single subscription when Show runs more than once.
      _heroOverviewPanel.OnShowCallback -= OnHeroOverviewPanelShowCallback;
      _heroOverviewPanel.OnShowCallback += OnHeroOverviewPanelShowCallback;
      // The panel's own sibling index is passed as its show priority.
      _heroOverviewPanel.Show(_heroOverviewPanel.transform.GetSiblingIndex());
    }

    public override void Hide()
    {
      _heroOverviewPanel.OnShowCallback -= OnHeroOverviewPanelShowCallback;
      _heroOverviewPanel.HideModel();

      _ctrlNavigationPanel.Hide();

      headerView.Hide();

      base.Hide();
    }

    public void InitTabPanel(ITabViewDelegate del)
    {
      _ctrlNavigationPanel.Init(del);
    }

    public void SetActiveTab(int index)
    {
      _ctrlNavigationPanel.SetActiveTab(index);
    }

    public void SwitchToPanel(int index, HeroPanelData data, IHeroInfoPanelDelegate panelDelegate)
    {
      // Closes any rune info or confirm view and tells the active panels that they closed before
      // the panels are switched.
      HideAllInfoPanels();

      if (_activePanelIndex >= 0)
      {
        // Detaches the outgoing panel from its delegate before the incoming panel gets the
        // caller's.
        _panels[_activePanelIndex].SetPanelDelegate(null);

        if (_panels[_activePanelIndex].gameObject.activeSelf)
        {
          _panels[_activePanelIndex].Hide();
        }
      }

      _activePanelIndex = index;
      // Order matters here: the panel gets its delegate, then its data, then is shown.
      _panels[_activePanelIndex].SetPanelDelegate(panelDelegate);
      _panels[_activePanelIndex].UpdateHeroData(data);
      _panels[_activePanelIndex].Show(0);
    }

    public void UpdateActivePanelData(HeroPanelData data)
    {
      // Does nothing when no panel index is set.
      if (_activePanelIndex >= 0)
      {
        _panels[_activePanelIndex].UpdateHeroData(data);
      }
    }

    public void UpdateHeroData(UnitDescription description)
    {
      // The buttons stay disabled until OnHeroOverviewPanelShowCallback runs at the end of
      // ShowModel, so the next and previous buttons can't be used while a model loads.
      BtnNextHero.Enable = false;
      BtnPrevHero.Enable = false;

      _heroOverviewPanel.HideModel();

      headerView.SetTextSlotText(description.DisplayName);

      // The load coroutine runs on this view's component. GetSkinData with LobbyModel and 0
      // supplies the asset path.
      StartCoroutine(_heroOverviewPanel.ShowModel(description.GetSkinData(UnitSkinDataKind.LobbyModel, 0)));
    }

    public void UpdateCurrencyInfo(int uncomValue, int rareValue)
    {
      headerView.UpdateCurrencies(uncomValue, rareValue);
    }

    void OnHeroOverviewPanelShowCallback()
    {
      BtnNextHero.Enable = true;
      BtnPrevHero.Enable = true;
    }

    void ChangeHeroOverviewControlsVisibility(bool isVisible)
    {
      BtnNextHero.gameObject.SetActive(isVisible);
      BtnPrevHero.gameObject.SetActive(isVisible);
    }

    void SetupHeader()
    {
      headerView.HidePlayerInfo();
      headerView.ShowTextSlot();
      headerView.Show(headerView.transform.GetSiblingIndex());
    }

    #region Info Panels
    public void ShowRuneInfoPanel(RuneInfoViewData data, IRuneInfoViewDelegate del)
    {
      // The next and previous buttons stay hidden while rune info is open, and HideAllInfoPanels
      // shows them again.
      ChangeHeroOverviewControlsVisibility(false);

      _runeInfoView.SetupRuneInfoView(data, del);
      _runeInfoView.Show(0);
    }

    public void ShowRuneSetConfirmPanel(IRuneSetConfirmDelegate del)
    {
      _runeSetConfirmView.Delegate = del;
      _runeSetConfirmView.Show(0);
    }

    public void ShowInputPopup(string title, string message, string value, System.Action<string> callback)
    {
      if (_inputPopup == null)
      {
        // Created on first use and reused by later calls.
        _inputPopup = new GUIInputPopupController(null, UISystem.Constants.WindowType.GUI_InputPopup);
      }

      WindowsPool.Instance.ShowWindow(_inputPopup, UISystem.Constants.WindowsPriority.Blocker);

      _inputPopup.Setup(title, message, value);

      // A failed check puts warning text into the same popup and returns, so the popup stays open
      // and the callback is not invoked. For example, "ab" fails the length check and "Rune_1"
      // fails on the underscore.
      _inputPopup.SetupAction(string.Empty, newValue =>
      {
        if (newValue.Length < 3 || newValue.Length > 12)
        {
          _inputPopup.Setup(ScriptLocalization.warnings.runset_invalid_length_title, ScriptLocalization.warnings.runset_invalid_length_text, null);
          return;
        }

        for (int i = 0; i < newValue.Length; i++)
        {
          // char.IsLetterOrDigit accepts Unicode letters and digits as well as ASCII.
          if (!char.IsLetterOrDigit(newValue, i))
          {
            _inputPopup.Setup(ScriptLocalization.warnings.runset_invalid_symbols_title, ScriptLocalization.warnings.runset_invalid_symbols_text, null);
            return;
          }
        }

        _inputPopup.HideWindow();
        callback.Invoke(newValue);
      }, string.Empty, () =>
      {
        // Cancel only closes the popup, and the callback is never invoked.
        _inputPopup.HideWindow();
      });
    }

    public void HideAllInfoPanels()
    {
      if (_runeInfoView.gameObject.activeSelf)
      {
        _runeInfoView.Hide();
      }

      if (_runeSetConfirmView.gameObject.activeSelf)
      {
        _runeSetConfirmView.Hide();
      }

      for (byte i = 0; i < _panels.Length; i++)
      {
        if (_panels[i].gameObject.activeSelf)
        {
          // Only panels that are currently active get the OnInfoPanelHide hook.
          _panels[i].OnInfoPanelHide();
        }
      }

      ChangeHeroOverviewControlsVisibility(true);
    }
    #endregion
  }
}
