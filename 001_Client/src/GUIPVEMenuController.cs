/*
 * Controller for the PVE mission menu. It caches the PVEMenuView, forwards the data source and
 * reload requests to it, and relays mission and back clicks through its own events. The view is
 * fetched lazily in both OnWindowWillShow and SetupMissionsDataSource, so the data source can be
 * set before the first show. Handlers are subscribed on show and removed on hide.
 */
using Shared;
using System;
using Client;
using UISystem;

public class GUIPVEMenuController : BaseWindowController
{
    public GUIPVEMenuController() : base(null, UISystem.Constants.WindowType.PVEMenu) { }
    private PVEMenuView _localView;
    public System.Action<MissionInfo> OnMissionClicked = (a) => { };
    public System.Action OnBackClicked = () => { };

    public override void OnWindowWillShow()
    {
        if (_localView == null)
        {
            _localView = View as PVEMenuView;
        }

        _localView.OnMissionClicked += HandleMissionClick;
        _localView.BackButton.Command.Clicked += HandleBackButtonClick;
    }

    public override void OnWindowWillHide()
    {
        _localView.OnMissionClicked -= HandleMissionClick;
        _localView.BackButton.Command.Clicked -= HandleBackButtonClick;
    }

    public void SetupMissionsDataSource(IDynamicScrollViewDataSource dataSource)
    {
        if (_localView == null)
        {
            _localView = View as PVEMenuView;
        }

        _localView.SetupDataSource(dataSource);
    }

    /// <summary>
    /// Needs the view to be cached already, through a show or SetupMissionsDataSource.
    /// </summary>
    public void ReloadMissions()
    {
        _localView.ReloadMissions();
    }

    void HandleBackButtonClick(View button)
    {
        OnBackClicked.Invoke();
    }

    void HandleMissionClick(PVEMissionView info)
    {
        // Only the clicked cell's MissionInfo is passed on to listeners.
        OnMissionClicked.Invoke(info.MissionInfo);
    }
}
