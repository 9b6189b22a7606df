using UnityEngine;
using TMPro;
using UISystem;


namespace Client.UI
{
    /// <summary>
    /// Friends list view, which reloads its table each time it is shown.
    /// </summary>
    public class FriendsView : UISystem.View
    {
        #region Private fields

        [SerializeField]
        private FriendScrollView _scroll;
        
        #endregion

        public TextMeshProUGUI lblOnlineFriends;
        public UIButtonView btnAddFriend;

        #region Public methods

        public void Init(IScrollViewDataSource dataSource, IScrollViewDelegate scrollViewDelegate, IFriendCellDelegate cellDelegate)
        {
            _scroll.Setup(scrollViewDelegate, dataSource, cellDelegate);
            // Full state lets each cell choose its buttons from its relationship.
            _scroll.CellState = FriendCellState.Full;
        }

        public override void Show(int priority)
        {
            base.Show(priority);
            _scroll.Show(priority);

            // Reload comes after the scroll is shown so the cells are rebuilt from the current
            // data.
            ReloadTable();
        }

        public override void Hide()
        {
            _scroll.Hide();
            base.Hide();
        }

        public void UpdateOnlineFriends(string onlineText)
        {
            lblOnlineFriends.SetText(onlineText);
        }

        public void ReloadTable()
        {
            _scroll.Reset();
        }

        /// <summary>
        /// Not called by FriendsController when it hides, so cells stay until the next reload.
        /// </summary>
        public void ClearTable()
        {
            _scroll.Clear();
        }

        public void UpdateCellAtIndex(int index)
        {
            _scroll.UpdateCellAtIndex(index);
        }

        #endregion
    }
}
