/*
 * Exposes the settings window's controls to its controller, and on destruction returns the global
 * time scale to 1 and the fixed step to 0.05.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UISystem;

public class GUIIngameSettingsScreenView : View
{
    public UIButtonView BtnReturn;
    public UIButtonView BtnSurrenderButton;

    public UIToggleView TglDisableDebug;
    public UIToggleView TglEnableId;
    public UIToggleView TglEnableFX;
    public UIToggleView TglExperimentalJoystick;
    public UIToggleView TglSlimeJoystick;
    public UIToggleView TglEnableAutoattack;
    public UIToggleView TglShowPlayerDebugInfo;
    public UIToggleView TglShowUnitGizmos;
    public UIToggleView TglShowBroadcastOption;

    public UIInputFieldView InFldCheat;
    public UIButtonView BtnSendCheat;

    public UILayoutGroupView FastCheatsPanel;
    public UICheatButtonView TemplateButton;
    public TextMeshProUGUI LblConsoleCommandResult;
    public Slider TimeSpeedSlider;
    public GameObject FastCheatsParent;
    public GameObject ChangeSpeedParent;

    /// <summary>
    /// Undoes any change made through the speed slider once this view goes away; 0.05 is also the
    /// step the slider picks at a scale of 1.0.
    /// </summary>
    protected override void OnDestroy()
    {
        Time.timeScale = 1f;
        Time.fixedDeltaTime = 0.05f;
    }
}
