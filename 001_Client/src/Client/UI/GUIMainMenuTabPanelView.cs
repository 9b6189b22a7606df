/*
 * Tab panel where the tapped tab becomes selected and disabled, the rest enabled and unselected,
 * and the delegate is told the new index.
 */
using UISystem;

namespace Client.UI
{
	public class GUIMainMenuTabPanelView : TabPanelView
	{

		protected override void OnTabTapped(View button)
		{
			for (int i = 0; i < _tabButtons.Length; i++) 
			{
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
				_delegate.OnContentChanged (_activeTabIndex);
			}
		}
	}
}
