/*
 * Runs a row of tab buttons as a single-selection group. Init stores the delegate and resets the
 * index, Show subscribes each button's click command to OnTabTapped, and Hide unsubscribes them
 * before hiding. A tap or SetActiveTab marks one button Selected and non-interactable, unselects
 * and re-enables the others, records its index and reports it to the delegate.
 */
using UnityEngine;

using UISystem;

public class TabPanelView : View
{
	public UIButtonView[] _tabButtons;

	protected ITabViewDelegate _delegate;

	protected int _activeTabIndex;

	public void Init(ITabViewDelegate tabDelegate)
	{
		_delegate = tabDelegate;
		_activeTabIndex = 0;
	}

	public override void Show(int priority)
	{
		base.Show(priority);
		for (int i = 0; i < _tabButtons.Length; i++)
		{
			_tabButtons[i].Command.Clicked += OnTabTapped;
		}
	}

	public override void Hide()
	{
		for (int i = 0; i < _tabButtons.Length; i++)
		{
			_tabButtons[i].Command.Clicked -= OnTabTapped;
		}
		base.Hide();
	}

	public void EnableTab(int index)
	{
		_tabButtons[index].Enable = true;
	}

	public void DisableTab(int index)
	{
		_tabButtons[index].Enable = false;
	}

	public void SetActiveTab(int index)
	{
		_tabButtons[index].Enable = true;
		OnTabTapped(_tabButtons[index]);
	}

	public UIButtonView GetTabForIndex(int index)
	{
		UIButtonView result = null;
		// Out-of-range indexes return null here, while EnableTab, DisableTab and SetActiveTab
		// index the array directly.
		if (index >= 0 && index < _tabButtons.Length)
		{
			result = _tabButtons[index];
		}
		return result;
	}

	public void Reset()
	{
		// Clears only the first Selected button found and does not notify the delegate.
		for (int i = 0; i < _tabButtons.Length; i++)
		{
			if (_tabButtons[i].State == ButtonState.Selected)
			{
				_tabButtons[i].Enable = true;
				_tabButtons[i].State = ButtonState.Unselected;
				break;
			}
		}
	}

	protected virtual void OnTabTapped(View button)
	{
		// Passes this panel's child count as the button's priority.
		button.SetPriority(base.transform.childCount);
		for (int i = 0; i < _tabButtons.Length; i++)
		{
			// A view that is not one of the tabs matches nothing, so every tab is unselected and
			// the delegate still gets the previous _activeTabIndex.
			if (_tabButtons[i].Equals(button))
			{
				_activeTabIndex = i;
				_tabButtons[i].Enable = false;
				_tabButtons[i].State = ButtonState.Selected;
			}
			else
			{
				_tabButtons[i].Enable = true;
				_tabButtons[i].State = ButtonState.Unselected;
			}
		}
		if (_delegate != null)
		{
			_delegate.OnContentChanged(_activeTabIndex);
		}
	}
}
