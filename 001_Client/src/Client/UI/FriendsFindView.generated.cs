using UnityEngine;


namespace Client.UI
{
    /// <summary>
    /// Search window view; the list is fed from the shared data source, not from the search text.
    /// </summary>
    public class FriendsFindView : UISystem.View
    {
        #region Private fields

        [SerializeField]
        protected FriendScrollView _scroll;

        #endregion

        public UISystem.UIButtonView btnBack;

        public UISystem.UIButtonView    BtnSearch;
        public UISystem.UIInputFieldView InputField;

        #region Public methods

        public void Init(UISystem.IScrollViewDataSource dataSource, UISystem.IScrollViewDelegate scrollViewDelegate, IFriendCellDelegate cellDelegate)
        {
            _scroll.Setup(scrollViewDelegate, dataSource, cellDelegate);
            // Set after Setup so that cells shown from now on receive the Invite state.
            _scroll.CellState = FriendCellState.Invite;
        }

        public override void Show(int priority)
        {
            base.Show(priority);
            _scroll.Show(priority);

            // Cleared after showing so that a reopened window starts with an empty query.
            InputField.Text = string.Empty;
        }

        public override void Hide()
        {
            // Scroll hides before the base view, the reverse of Show.
            _scroll.Hide();
            base.Hide();
        }

        public void ReloadTable()
        {
            _scroll.Reset();
        }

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
