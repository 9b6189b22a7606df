/*
 * Popup controller for choosing a summoner power. While shown, it forwards the view's selection to
 * OnSelectSummonerPower and then hides itself. UpdateSummonerPowers passes the power list and the
 * initially selected id to the view.
 */
using UISystem;

public class GUIPopupSummonerPowerController : BaseWindowController
{
    private GUIPopupSummonerPowerView _localView;

    /// <summary>
    /// Caches the cast of View on first access; a null result is retried on the next access.
    /// </summary>
    private GUIPopupSummonerPowerView localView
    {
        get
        {
            if (_localView == null)
            {
                _localView = View as GUIPopupSummonerPowerView;
            }
            return _localView;
        }
    }

    public System.Action<short> OnSelectSummonerPower = (a) => { };

    public GUIPopupSummonerPowerController(UIData data, UISystem.Constants.WindowType type) : base(data, type)
    {}

    public override void OnWindowWillShow()
    {
        localView.OnSelectSummonerPower = HandleSelectSummonerPower;

        base.OnWindowWillShow();
    }

    public override void OnWindowWillHide()
    {
        // Resetting to a no-op stops the view from reaching this controller after hide.
        localView.OnSelectSummonerPower = (a) => { };

        base.OnWindowWillHide();
    }

    public void UpdateSummonerPowers(Client.UI.SummonerPowerInfo[] powers, short selectedSummonerPowerID = -1)
    {
        localView.UpdateSummonerPowersInfo(powers);
        localView.SelectPower(selectedSummonerPowerID);
    }

    private void HandleSelectSummonerPower(short summonerPowerID)
    {
        // The listener runs before the window hides.
        OnSelectSummonerPower(summonerPowerID);
        HideWindow();
    }
}
