/*
 * Wraps the roster screen's tab panel and hero scroll view, showing and hiding the tab panel
 * together with the screen; InitTabView sets the tab delegate.
 */
using UISystem;
using UnityEngine;

namespace Client.UI
{
	public class GUIHeroRosterScreenView : View
	{		
		public TabPanelView tabView = null;
		public UIDynamicScrollView heroScrollView = null;

		public override void Show(int priority)
		{
			base.Show(priority);
			tabView.Show (tabView.transform.GetSiblingIndex ());

		}

		public override void Hide()
		{			
			tabView.Hide();
			base.Hide();

		}

		public void InitTabView(ITabViewDelegate del, int activeTabIndex = 0)
		{
			tabView.Init(del);
			tabView.SetActiveTab (activeTabIndex);
		}

		public void SetActiveTab(int activeTabIndex)
		{
			tabView.SetActiveTab (activeTabIndex);
		}
	}
}
