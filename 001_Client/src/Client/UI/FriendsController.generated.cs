using UnityEngine;
using I2.Loc;
using System.Net.Mail;
using Shared;


namespace Client.UI
{
    /// <summary>
    /// Friends list window that sends confirm and remove requests from Full-state cells to its
    /// subscribers.
    /// </summary>
    public class FriendsController : UISystem.BaseWindowController, 
                                     UISystem.IScrollViewDelegate, 
                                     IFriendCellDelegate
    {
        private FriendsView _localView;
        private UISystem.IScrollViewDataSource _dataSource;

        public FriendsController(UISystem.IScrollViewDataSource dataSource) : base(null, UISystem.Constants.WindowType.FriendsWindow)
        {
            _dataSource = dataSource;
        }

        #region Actions

        /// <summary>
        /// Empty default handlers let the window invoke them before anyone subscribes.
        /// </summary>
        public System.Action OnButtonAddFriendClicked = () => {};
        public System.Action<FriendData> OnWillConfirmFriend = (a) => {};
        public System.Action<FriendData> OnWillRemoveFriend = (a) => {};

        #endregion

        #region IFriendCellDelegate

        void IFriendCellDelegate.OnButtonAcceptClicked(FriendData data)
        {
            OnWillConfirmFriend(data);
        }

        /// <summary>
        /// Invite is ignored in this window; Full-state cells show the invite button only for the
        /// Undefined relationship (not a friend).
        /// </summary>
        void IFriendCellDelegate.OnButtonInviteClicked(FriendData data)
        {

        }

        /// <summary>
        /// The cell's delete button arrives here as decline and is treated as removal of the
        /// friend.
        /// </summary>
        void IFriendCellDelegate.OnButtonDeclineClicked(FriendData data)
        {
            OnWillRemoveFriend(data);
        }
        #endregion

        #region Overrides

        public override string GetPathToView()
        {
            return "Assets/_DATA/GUI/windows/Friends/FriendsWindow.prefab";
        }

        public override void OnWindowWillShow()
        {
            base.OnWindowWillShow();
            _localView = View as FriendsView;
            // This controller is both the scroll delegate and the cell delegate.
            _localView.Init(_dataSource, this, this);
            
            _localView.btnAddFriend.Command.Clicked += OnButtonAddFriendClick;
        }

        public override void OnWindowWillHide()
        {
            // Not null-guarded, unlike the find window, so it relies on OnWindowWillShow having
            // set _localView.
            _localView.btnAddFriend.Command.Clicked -= OnButtonAddFriendClick;
            base.OnWindowWillHide();
        }
        
        #endregion

        #region Public

        /// <summary>
        /// The caller formats the text; this method only passes it to the label.
        /// </summary>
        public void UpdateOnlineCountLabel(string text)
        {
            _localView.UpdateOnlineFriends(text);
        }

        public void ReloadFriends()
        {
            _localView.ReloadTable();
        }

        public void UpdateCellAtIndex(int index)
        {
            _localView.UpdateCellAtIndex(index);
        }

        #endregion

        #region UIScrollView Delegate

        public void CellWillDraw(UISystem.UIScrollViewCell cell)
        {}

        public void CellWillHide(UISystem.UIScrollViewCell cell)
        {}

        public void TableReloaded()
        {}

        #endregion

        #region Callbacks

        private void OnButtonAddFriendClick(UISystem.View button)
        {
            OnButtonAddFriendClicked();
        }

        #endregion
    }
}
