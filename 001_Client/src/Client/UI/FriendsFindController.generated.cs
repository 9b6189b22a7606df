using UnityEngine;
using I2.Loc;
using System.Net.Mail;
using Shared;


namespace Client.UI
{
    /// <summary>
    /// Window for searching players by name; it drives a friend scroll view whose cells are forced
    /// into the Invite state.
    /// </summary>
    public class FriendsFindController : UISystem.BaseWindowController, 
                                         UISystem.IScrollViewDelegate, 
                                         IFriendCellDelegate
    {
        private FriendsFindView _localView;
        private UISystem.IScrollViewDataSource _dataSource;

        public FriendsFindController(UISystem.IScrollViewDataSource dataSource) : base(null, UISystem.Constants.WindowType.FriendsFindWindow)
        {
            _dataSource = dataSource;
        }

        #region Actions

        /// <summary>
        /// Handlers start as empty lambdas so they can be invoked without a null check; subscribers
        /// replace or add to them.
        /// </summary>
        public System.Action<string> OnButtonSearchClicked = (a) => {};
        public System.Action<FriendData> OnButtonInviteFriendClicked = (a) => {};
        public System.Action OnBackButtonClicked = () => {};

        #endregion

        #region IFriendCellDelegate

        void IFriendCellDelegate.OnButtonAcceptClicked(FriendData data)
        {}

        void IFriendCellDelegate.OnButtonDeclineClicked(FriendData data)
        {}

        /// <summary>
        /// Only invite is forwarded here; accept and decline do nothing because Invite-state cells
        /// hide those buttons.
        /// </summary>
        void IFriendCellDelegate.OnButtonInviteClicked(FriendData data)
        {
            OnButtonInviteFriendClicked(data);
        }
        #endregion

        #region Overrides

        public override string GetPathToView()
        {
            return "Assets/_DATA/GUI/windows/Friends/FriendsFindWindow.prefab";
        }

        public override void OnWindowWillShow()
        {
            base.OnWindowWillShow();
            _localView = View as FriendsFindView;
            // The controller passes itself as both scroll delegate and cell delegate, so cell
            // button presses come back through the interface methods above.
            _localView.Init(_dataSource, this, this);
            
            // Subscribed on every show and removed on hide; skipping the removal would fire the
            // search twice after the window reopens.
            _localView.BtnSearch.Command.Clicked += FindButtonClickedCallback;
            _localView.btnBack.Command.Clicked += HandleBackButtonClick;
        }

        public override void OnWindowWillHide()
        {
            // Guards the case where the window hides before it was shown and the view was never
            // cast.
            if (_localView != null)
            {
                _localView.ClearTable();

                _localView.BtnSearch.Command.Clicked -= FindButtonClickedCallback;
                _localView.btnBack.Command.Clicked -= HandleBackButtonClick;
            }
            base.OnWindowWillHide();
        }
        
        #endregion

        #region Public

        public void UpdateCellAtIndex(int index)
        {
            _localView.UpdateCellAtIndex(index);
        }

        public void ReloadTable()
        {
            _localView.ReloadTable();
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

        private void FindButtonClickedCallback(UISystem.View button)
        {
            // Sends the raw input text, which may be empty; the view clears it on each show.
            OnButtonSearchClicked(_localView.InputField.Text);
        }

        private void HandleBackButtonClick(UISystem.View button)
        {
            OnBackButtonClicked();
        }

        #endregion
    }
}
