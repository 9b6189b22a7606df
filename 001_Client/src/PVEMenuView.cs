/*
 * Mission list view that acts as its own scroll delegate. It subscribes each mission cell's click
 * when the cell is drawn and unsubscribes it when the cell is hidden. Clicks are forwarded as the
 * PVEMissionView through OnMissionClicked. Hide clears the scroll list before hiding it.
 */
using System;
using Shared;
using UnityEngine;
using UISystem;

public class PVEMenuView : View, IScrollViewDelegate
{
	[SerializeField]
	UIDynamicScrollView _missionsScroll;
	public UIButtonView BackButton;

    public System.Action<PVEMissionView> OnMissionClicked = (a) => { };

    void IScrollViewDelegate.CellWillDraw(UIScrollViewCell cell)
    {
        // The as-cast gives null for a cell that is not a PVEMissionView, and the next line would
        // then throw.
        var view = cell as PVEMissionView;
        // Removing before adding keeps one subscription when the same cell is drawn again.
        view.Command.Clicked -= HandleMissionClick;
        view.Command.Clicked += HandleMissionClick;
    }

    void IScrollViewDelegate.CellWillHide(UIScrollViewCell cell)
    {
        var view = cell as PVEMissionView;
        view.Command.Clicked -= HandleMissionClick;
    }

    void IScrollViewDelegate.TableReloaded()
    {
    }

    public override void Show(int priority)
    {
        base.Show(priority);
    }

    public override void Hide()
    {
        _missionsScroll.Clear();
        _missionsScroll.Hide();
        base.Hide();
    }

    public void SetupDataSource(IDynamicScrollViewDataSource dataSource)
    {
        // Passing this view as the delegate is what makes CellWillDraw and CellWillHide run for
        // mission cells.
        _missionsScroll.Setup(this, dataSource);
    }

    public void ReloadMissions()
    {
        _missionsScroll.Reset();
    }

    void HandleMissionClick(View button)
    {
        // The clicked button is the mission cell itself.
        var view = button as PVEMissionView;
        OnMissionClicked.Invoke(view);
    }
}
