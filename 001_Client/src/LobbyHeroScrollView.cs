/*
 * Hero scroll list that passes taps on visible cells to HeroTapped and asks a hero delegate for
 * each visible cell's state.
 */
using System;
using UISystem;
using UnityEngine.Events;

public class LobbyHeroScrollView : UIDynamicTable
{
	public Action<HeroLobbyInfo> HeroTapped = (a) => { };

	private IHeroScrollDelegate _heroScrollDelegate;
	
	public void Setup(IScrollViewDelegate scrollDelegate, IScrollViewDataSource scrollDataSource, IHeroScrollDelegate heroScrollDelegate)
	{
		base.Setup(scrollDelegate, scrollDataSource);
		_heroScrollDelegate = heroScrollDelegate;
	}

	public override void Show(int priority)
	{
		// Ignores the priority and only resets the table.
		Reset();
	}

	public void UpdateCellStates()
	{
		LobbyCellState state = LobbyCellState.None;
		for (int i = 0; i < _cellList.Count; i++)
		{
			state = ((LobbyCell)_cellList[i]).GetState();
			// Cells are visible slots, so the delegate gets the data index _startIndex + i; with
			// _startIndex 5, the third cell (i = 2) asks about item 7.
			state = _heroScrollDelegate.UpdateStateForCellAtIndex(_startIndex + i, state);
			((LobbyCell)_cellList[i]).SetState(state);
		}
		_heroScrollDelegate.CellStatesUpdated();
	}

	protected override void OnCellWillShow(UIScrollViewCell cell)
	{
		base.OnCellWillShow(cell);
		((LobbyCell)cell).Command.Selected += OnHeroCellTapped;
	}

	protected override void OnCellWillHide(UIScrollViewCell cell)
	{
		((LobbyCell)cell).Command.Selected -= OnHeroCellTapped;
		base.OnCellWillHide(cell);
	}

	private void OnHeroCellTapped(View button)
	{
		var cell = button as LobbyCell;
		HeroTapped(cell.CellData);
	}
}
