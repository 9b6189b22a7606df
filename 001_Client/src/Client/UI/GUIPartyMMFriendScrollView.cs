/*
 * Friend list scroll view that passes the host flag and the invite callback to its
 * GUIPartyMMFriendCell rows. Setting IsPlayerHost updates every cell already in _cellList, and
 * OnCellWillShow applies the current flag and callback to each cell as it appears. The callback
 * reaches cells only if Setup stored it before they were shown.
 */
using System;

namespace Client.UI
{
    public class GUIPartyMMFriendScrollView : UISystem.UIDynamicScrollView
    {
        Action<long> _cellCallback;
        bool _isPlayerHost;

        public bool IsPlayerHost
        {
            get
            {
                return _isPlayerHost;
            }

            set
            {
                _isPlayerHost = value;

                // The cast requires every cell in the list to be a GUIPartyMMFriendCell; any other
                // type throws InvalidCastException.
                for(int i = 0; i < _cellList.Count; i++)
                {
						((GUIPartyMMFriendCell)_cellList[i]).IsPlayerHost = _isPlayerHost;
                }
            }
        }
			
        public void Setup(UISystem.IScrollViewDelegate scrollViewDelegate, UISystem.IScrollViewDataSource scrollViewDataSource, Action<long> cellCallback)
        {
            _cellCallback = cellCallback;
            base.Setup(scrollViewDelegate, scrollViewDataSource);
        }

        protected override void OnCellWillShow(UISystem.UIScrollViewCell cell)
        {
            base.OnCellWillShow(cell);
            var cellInfo = cell as GUIPartyMMFriendCell;
            // Plain assignment replaces the cell's delegate, so a reused cell carries only the
            // current callback rather than accumulating handlers.
            cellInfo.OnButtonInviteClicked = _cellCallback;
            cellInfo.IsPlayerHost = IsPlayerHost;
        }
    }
}
