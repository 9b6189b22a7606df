/*
 * Summoner power picker view. The grid reports the highlighted power, whose name, cooldown, cast
 * type and description fill the info labels and become the current selection; the select button
 * then sends that selection's id through OnSelectSummonerPower. Show initializes the grid and
 * hooks both callbacks, and Hide replaces the grid callback with a no-op and unhooks the button.
 */
using UISystem;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GUIPopupSummonerPowerView : View
{
    [SerializeField]
    [Header("Info")]
    private TextMeshProUGUI _lblPowerName;

    [SerializeField]
    private TextMeshProUGUI _lblCooldownTime;

    [SerializeField]
    private TextMeshProUGUI _lblCastType;

    [SerializeField]
    private TextMeshProUGUI _lblPowerDescription;

    [SerializeField]
    [Header("Powers")]
    private Client.UI.GUISummonerPowerGrid _buttonsGrid;

    [SerializeField]
    private Sprite _defaultPowerSprite;

    [SerializeField]
    private UIButtonView _btnSelectPower;

    public System.Action<short> OnSelectSummonerPower = (a) => { };

    private Client.UI.SummonerPowerInfo _selectedInfo;

    #region view

    public override void Show(int priority)
    {
        base.Show(priority);

        _buttonsGrid.Init();
        _buttonsGrid.OnSummonerPowerSelect = OnSummonerPowerSelectCallback;

        // Removing before adding keeps a single subscription even if Show runs repeatedly.
        _btnSelectPower.Command.Clicked -= HandleBtnSelectPowerClick;
        _btnSelectPower.Command.Clicked += HandleBtnSelectPowerClick;
    }

    public override void Hide()
    {
        _buttonsGrid.OnSummonerPowerSelect = (a) => { };

        _btnSelectPower.Command.Clicked -= HandleBtnSelectPowerClick;

        base.Hide();
    }

    #endregion

    public void UpdateSummonerPowersInfo(Client.UI.SummonerPowerInfo[] powers)
    {
        for (int i = 0; i < powers.Length; i++)
        {
            // Writes the view's default sprite into every entry of the passed array before the
            // grid receives it.
            powers[i].defaultIcon = _defaultPowerSprite;
        }

        // The grid callback is set again here so that selections update the info panel even after
        // Hide replaced it.
        _buttonsGrid.OnSummonerPowerSelect = OnSummonerPowerSelectCallback;
        _buttonsGrid.UpdatePowers(powers);
    }

    public void SelectPower(short summonerPowerID)
    {
        _buttonsGrid.SelectPower(summonerPowerID);
    }

    private void OnSummonerPowerSelectCallback(Client.UI.SummonerPowerInfo info)
    {
        UpdateInfo(info);
    }

    private void UpdateInfo(Client.UI.SummonerPowerInfo info)
    {
        _lblPowerName.text = info.name;
        _lblPowerDescription.text = info.description;
        // The cooldown time fills the localized pattern's first placeholder.
        _lblCooldownTime.text = string.Format(I2.Loc.ScriptLocalization.Get("summoner_power/cooldown_time_pattern"), info.cooldownTime);
        _lblCastType.text = info.castType;

        _selectedInfo = info;
    }

    #region event handlers

    private void HandleBtnSelectPowerClick(View button)
    {
        // Sends the id of the power last passed to UpdateInfo.
        OnSelectSummonerPower(_selectedInfo.id);
    }

    #endregion
}
