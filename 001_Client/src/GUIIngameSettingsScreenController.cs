/*
 * Runs the in-battle settings window. Player options such as joystick style, autoattack and the
 * broadcast toggle are written straight into GameConfig. In a developer build, extra debug
 * toggles, a free-text cheat field, a row of preset cheat buttons and a time-speed slider are
 * wired up; otherwise those controls are hidden. Cheat strings leave through CheatEnterDelegate
 * and surrender through SurrenderClickedDelegate. ShowWindow subscribes handlers and syncs toggles
 * from saved settings, HideWindow removes the handlers, and SetCheatResult writes back the outcome
 * a caller receives for a cheat.
 */
using System.Collections.Generic;
using System.Linq;
using UISystem;
using Shared.Meta;

public class GUIIngameSettingsScreenController : UISystem.BaseWindowController
{
    /// <summary>
    /// These are keys looked up in the UIData passed to the constructor.
    /// </summary>
    public const string IS_DDEBUG_GUI_DISABLED = "IsDebugGuiDisabled";
    public const string IS_DEVELOPERS_BUILD = "IsDevelopersMode";
    /// <summary>
    /// Maps each button caption to the command sent when that button is pressed; InitCheatButtons
    /// makes one button per entry, ten in all.
    /// </summary>
    private Dictionary<string, string> _fastCheatsData = new Dictionary<string, string>
    {
        { "KillAllUnits", "/cmd killallunits" },
        { "RespawnMe", "/cmd respawn self" },
        { "Subscribe", "/cmd subscribe" },
        { "UnSubscribe", "/cmd unsubscribe" },
        { "ResetDPS", "/cmd resetdps" },
        { "StopAI", "/cmd stopai true" },
        { "ActivateAI", "/cmd stopai false" },
        { "ForceWinn", "/cmd finishbattle self" },
        { "ForceDefeat", "/cmd finishbattle enemy" },
        { "KillSelf" , "/cmd killentity self" },
    };

    private List<UICheatButtonView> _cheatButtons = new List<UICheatButtonView>();
    /// <summary>
    /// Keeps the preset buttons from being built again when the window is shown a second time;
    /// later showings only re-subscribe them.
    /// </summary>
    private bool _isCheatButtonsCreated = false;

    private readonly Shared.Meta.BattleType _battleType;

    /// <summary>
    /// The delegates start as empty bodies so they can be invoked with no listener attached.
    /// </summary>
    public ValueChangedDelegate<string> CheatEnterDelegate = delegate { };
    public ValueChangedDelegate<bool> DisableDebugUIDelegate = delegate { };
    public ValueChangedDelegate<bool> SurrenderClickedDelegate = delegate { };

    private readonly bool _developersBuild;

    public GUIIngameSettingsScreenController(BattleType battleType, UIData data, Constants.WindowType type)
        : base(data, type)
    {
        _battleType = battleType;
        // The stored debug-disabled flag is optional; without it the toggle keeps its prefab
        // state.
        if (Localview != null)
        {
            object obj = _data.GetDataForKey(IS_DDEBUG_GUI_DISABLED);
            if (obj != null)
            {
                Localview.TglDisableDebug.IsSelected = (bool)obj;
            }
        }
        // Unlike the flag above, the developer-build key must be present and hold a bool, or the
        // unboxing cast throws.
        _developersBuild = (bool)_data.GetDataForKey(IS_DEVELOPERS_BUILD);
    }

    private GUIIngameSettingsScreenView _localview;
    private GUIIngameSettingsScreenView Localview
    {
        get
        {
            // Retries the cast on each access until View is a GUIIngameSettingsScreenView.
            if (_localview == null)
            {
                _localview = View as GUIIngameSettingsScreenView;
            }
            return _localview;
        }
    }

    public void OnUserInputChanged()
    {
        // Re-sends the subscribe command only while the saved debug-info setting is on, keeping
        // the subscription in line with that saved toggle.
        if (MonoSingleton<Director>.Instance.GameConfig.GameSettings.ShowPlayerDebugInfo.Get())
        {
            CheatEnterDelegate.Invoke("/cmd subscribe");
        }
    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);
        Localview.BtnReturn.Command.Clicked += OnClickBtnReturn;

        Localview.TglExperimentalJoystick.Command().Toggled += OnUseExperimentalJoystickChanged;
        Localview.TglSlimeJoystick.Command().Toggled += OnUseSlimeJoystickChanged;
        Localview.TglEnableAutoattack.Command().Toggled += OnUseAutoattackChanged;

        // Reads the saved values into the toggles each time the window opens, so they reflect
        // changes made elsewhere.
        Localview.TglEnableAutoattack.IsSelected = MonoSingleton<Director>.Instance.GameConfig.UseAutoattack.Get();
        Localview.TglExperimentalJoystick.IsSelected = MonoSingleton<Director>.Instance.GameConfig.UseJoystickWithTap.Get();
        Localview.TglSlimeJoystick.IsSelected = MonoSingleton<Director>.Instance.GameConfig.UseSlimeJoystick.Get();

        // The broadcast toggle is shown and wired only where ReplayKit4U reports that broadcasting
        // is available.
        if (ReplayKit4U.IsBroadcastingAvailable)
        {
            Localview.TglShowBroadcastOption.gameObject.SetActive(true);
            Localview.TglShowBroadcastOption.IsSelected = MonoSingleton<Director>.Instance.GameConfig.GameSettings.ShowBroadcastOption.Get();
            Localview.TglShowBroadcastOption.Command().Toggled += OnShowBroadcastOptionChanged;
        }
        else
        {
            Localview.TglShowBroadcastOption.gameObject.SetActive(false);
        }

        // Developer builds get the debug toggles, the cheat field, the preset cheat buttons and
        // the speed slider; the else branch hides these same controls instead.
        if (_developersBuild)
        {
            Localview.BtnSurrenderButton.Command.Clicked += OnSurrenderButtonClicked;
            Localview.BtnSendCheat.Command.Clicked += OnSendCheatClicked;
            Localview.TglEnableId.Command().Toggled += OnEnableIdChanged;
            Localview.TglEnableFX.Command().Toggled += OnEnableFXChanged;
            Localview.TglShowPlayerDebugInfo.Command().Toggled += OnEnableDpsChanged;
            Localview.TglShowUnitGizmos.Command().Toggled += OnShowUnitGizmosChanged;
            Localview.TglDisableDebug.Command().Toggled += OnDisableDebugChanged;

            Localview.TglShowPlayerDebugInfo.IsSelected = MonoSingleton<Director>.Instance.GameConfig.GameSettings.ShowPlayerDebugInfo.Get();
            Localview.TglEnableId.IsSelected = MonoSingleton<Director>.Instance.GameConfig.GameSettings.ShowUnitsIds.Get();
            Localview.TglEnableFX.IsSelected = MonoSingleton<Director>.Instance.GameConfig.GameSettings.FXEnabled.Get();
            Localview.TglShowUnitGizmos.IsSelected = MonoSingleton<Director>.Instance.GameConfig.ShowUnitGizmos.Get();

            InitTimeSpeedSlider();
            // The first showing builds the buttons, and every showing then subscribes each of
            // them, matched by the unsubscribe loop in HideWindow.
            if (!_isCheatButtonsCreated)
            {
                InitCheatButtons();
                _isCheatButtonsCreated = true;
            }

            for (int i = 0; i < _cheatButtons.Count; i++)
            {
                _cheatButtons[i].Command.Clicked += OnFastCheatClick;
            }
        }

        else
        {
            // Outside developer builds, the surrender button is hidden for HEROES_BOSS battles and
            // wired for every other battle type.
            if (_battleType == BattleType.HEROES_BOSS)
            {
                SetActiveObject(Localview.BtnSurrenderButton.gameObject, false);
            }
            else
            {
                Localview.BtnSurrenderButton.Command.Clicked += OnSurrenderButtonClicked;
            }
            SetActiveObject(Localview.TglEnableId.gameObject, false);
            SetActiveObject(Localview.TglEnableFX.gameObject, false);
            SetActiveObject(Localview.TglShowPlayerDebugInfo.gameObject, false);
            SetActiveObject(Localview.TglShowUnitGizmos.gameObject, false);
            SetActiveObject(Localview.TglDisableDebug.gameObject, false);
            SetActiveObject(Localview.TglShowPlayerDebugInfo.gameObject, false);
            SetActiveObject(Localview.TglEnableId.gameObject, false);
            SetActiveObject(Localview.TglEnableFX.gameObject, false);
            SetActiveObject(Localview.TglShowUnitGizmos.gameObject, false);
            SetActiveObject(Localview.ChangeSpeedParent.gameObject, false);
            SetActiveObject(Localview.BtnSendCheat.gameObject, false);
            SetActiveObject(Localview.FastCheatsParent.gameObject, false);
            SetActiveObject(Localview.InFldCheat.gameObject, false);
            SetActiveObject(Localview.TglSlimeJoystick.gameObject, false);
        }
    }

    public override void HideWindow()
    {
        base.HideWindow();
       
        // Detaches the click and toggle handlers listed here, so the next ShowWindow, which adds
        // them again, does not leave them attached twice.
        Localview.BtnReturn.Command.Clicked -= OnClickBtnReturn;
        Localview.BtnSurrenderButton.Command.Clicked -= OnSurrenderButtonClicked;
        Localview.BtnSendCheat.Command.Clicked -= OnSendCheatClicked;
        Localview.TglEnableId.Command().Toggled -= OnEnableIdChanged;
        Localview.TglEnableFX.Command().Toggled -= OnEnableFXChanged;
        Localview.TglExperimentalJoystick.Command().Toggled -= OnUseExperimentalJoystickChanged;
        Localview.TglSlimeJoystick.Command().Toggled -= OnUseSlimeJoystickChanged;
        Localview.TglEnableAutoattack.Command().Toggled -= OnUseAutoattackChanged;
        Localview.TglShowPlayerDebugInfo.Command().Toggled -= OnEnableDpsChanged;
        Localview.TglShowUnitGizmos.Command().Toggled -= OnShowUnitGizmosChanged;
        Localview.TglDisableDebug.Command().Toggled -= OnDisableDebugChanged;

        for (int i = 0; i < _cheatButtons.Count; i++)
        {
            _cheatButtons[i].Command.Clicked -= OnFastCheatClick;
        }
    }

    /// <summary>
    /// Shows the result label on first use, then writes the cheat and status upper-cased; for
    /// example, cheat "/cmd resetdps" becomes "/CMD RESETDPS: RESULT:  " followed by the status
    /// name in capitals.
    /// </summary>
    public void SetCheatResult(string cheat, Shared.Battle.Blueprints.CheatResponce.CHEAT_EXECUTION_STATUS status)
    {
        if (!Localview.LblConsoleCommandResult.gameObject.activeSelf)
        {
            Localview.LblConsoleCommandResult.gameObject.SetActive(true);
        }
        string result = string.Format("{0}: result:  {1}", cheat, status).ToUpper();
        Localview.LblConsoleCommandResult.text = result;
    }

    /// <summary>
    /// The first entry reuses the view's TemplateButton, and every later entry is a clone added
    /// under FastCheatsPanel.
    /// </summary>
    private void InitCheatButtons()
    {
        int numberOfCheats = 0;
        foreach (KeyValuePair<string, string> cheat in _fastCheatsData)
        {
            UICheatButtonView button = null;
            if (numberOfCheats == 0)
            {
                button = Localview.TemplateButton;
            }
            else
            {
                button = UnityEngine.Object.Instantiate(Localview.TemplateButton);
                Localview.FastCheatsPanel.AddChild(button.transform);
            }
            button.ButtonText = cheat.Key;
            button.Value = cheat.Value;
            _cheatButtons.Add(button);
            ++numberOfCheats;
        }
        UnityEngine.RectTransform rectTransform = Localview.FastCheatsPanel.transform as UnityEngine.RectTransform;
        // Panel width is the button count times the template's LayoutElement min width (ten
        // entries at 120 each give 1200), while the height is kept.
        rectTransform.sizeDelta = new UnityEngine.Vector2(numberOfCheats * Localview.TemplateButton.GetComponent<UnityEngine.UI.LayoutElement>().minWidth, rectTransform.sizeDelta.y);
    }

    private void InitTimeSpeedSlider()
    {
        // In HEROES_BOSS battles the slider is left unhooked and is not synced to the current time
        // scale.
        if (_battleType != BattleType.HEROES_BOSS)
        {
            Localview.TimeSpeedSlider.value = UnityEngine.Time.timeScale;
            Localview.TimeSpeedSlider.onValueChanged.AddListener(
                x =>
                {
                    OnChangeSpeedSliderValueChanged();
                }
            );
        }
    }

    /// <summary>
    /// Sends subscribe when the toggle is turned on and unsubscribe when it is turned off, then
    /// saves the choice so OnUserInputChanged can resubscribe later.
    /// </summary>
    private void OnEnableDpsChanged(bool isselected)
    {
        string cheat = string.Empty;
        if (isselected)
        {
            cheat = "/cmd subscribe";
        }
        else
        {
            cheat = "/cmd unsubscribe";
        }
        if (CheatEnterDelegate != null)
        {
            CheatEnterDelegate.Invoke(cheat);
        }
        MonoSingleton<Director>.Instance.GameConfig.GameSettings.SetIsShowPlayerDebugInfo(isselected);
    }

    /// <summary>
    /// Only forwards the choice; unlike the other debug toggles, nothing is saved here.
    /// </summary>
    private void OnDisableDebugChanged(bool isDisable)
    {
        if (DisableDebugUIDelegate != null)
        {
            DisableDebugUIDelegate.Invoke(isDisable);
        }
    }

    private void OnSendCheatClicked(UISystem.View button)
    {
        if (!Localview.LblConsoleCommandResult.gameObject.activeSelf)
        {
            Localview.LblConsoleCommandResult.gameObject.SetActive(true);
        }
        if (CheatEnterDelegate != null)
        {
            // Sends the input field's raw text as the cheat, with no prefix or trimming added
            // here.
            CheatEnterDelegate.Invoke(Localview.InFldCheat.Text);
        }
    }

    private void OnSurrenderButtonClicked(UISystem.View button)
    {
        if (SurrenderClickedDelegate != null)
        {
            // Surrender is always reported as true.
            SurrenderClickedDelegate.Invoke(true);
        }
    }

    private void OnClickBtnReturn(View button)
    {
        // Closes through HideWindow directly, which also detaches this handler.
        HideWindow();
    }

    private void OnEnableIdChanged(bool value)
    {
        MonoSingleton<Director>.Instance.GameConfig.GameSettings.SetIsShowUnitsIds(value);
    }

    private void OnEnableFXChanged(bool value)
    {
        MonoSingleton<Director>.Instance.GameConfig.GameSettings.SetFXEnabled(value);
    }

    private void OnUseExperimentalJoystickChanged(bool value)
    {
        MonoSingleton<Director>.Instance.GameConfig.SetUseJoystickWithTap(value);
    }

    private void OnUseSlimeJoystickChanged(bool value)
    {
        MonoSingleton<Director>.Instance.GameConfig.SetUseSlimeJoystick(value);
    }

    private void OnUseAutoattackChanged(bool value)
    {
        MonoSingleton<Director>.Instance.GameConfig.SetUseAutoattack(value);
    }

    private void OnShowUnitGizmosChanged(bool value)
    {
        MonoSingleton<Director>.Instance.GameConfig.SetShowUnitGizmos(value);
    }

    private void OnShowBroadcastOptionChanged(bool value)
    {
        MonoSingleton<Director>.Instance.GameConfig.GameSettings.SetShowBroadcastOption(value);
    }

    private void OnFastCheatClick(View button)
    {
        // Each preset button carries its command in Value, which is set in InitCheatButtons.
        string cheat = (button as UICheatButtonView).Value;
        if (CheatEnterDelegate != null)
        {
            CheatEnterDelegate.Invoke(cheat);
        }
    }

    private void OnChangeSpeedSliderValueChanged()
    {
        float[] values = { 0.01f, 0.02f, 0.025f, 0.05f };
        UnityEngine.Time.timeScale = Localview.TimeSpeedSlider.value;
        // Snaps fixedDeltaTime to the nearest of the four steps using 0.0005 times the
        // whole-percent scale. A scale of 1.0 gives 100, so 0.05; a scale of 0.5 gives 50, so
        // 0.025; a scale of 0.2 gives 20, so 0.01. Any result above 0.05 still picks 0.05, and an
        // equal distance to two steps picks the earlier one, since OrderBy is stable.
        int tmp = (int)(UnityEngine.Time.timeScale * 100);
        float untrustedValue = 0.0005f * tmp;
        UnityEngine.Time.fixedDeltaTime = values.OrderBy(x => System.Math.Abs(x - untrustedValue)).First();
    }

    /// <summary>
    /// Calls SetActive only when the state actually differs.
    /// </summary>
    private void SetActiveObject(UnityEngine.GameObject target, bool isActive)
    {
        if (target.activeSelf != isActive)
        {
            target.SetActive(isActive);
        }
    }
}
