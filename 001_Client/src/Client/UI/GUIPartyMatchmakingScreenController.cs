/*
 * Controller for the party matchmaking window. It stores the data source and callbacks until the
 * window shows, wires them into the view, and turns header and button clicks into its public
 * Action events. SetupDelegates must run before OnWindowWillShow, because Init reads the stored
 * fields there; Clear drops them for the next show. OnWindowWillHide removes the same handlers
 * that OnWindowWillShow added. Most other methods forward to the cached view and need the window
 * to have shown at least once; only IsHostController and UpdateCurrencies check it for null.
 */
using System;
using UISystem;

namespace Client.UI
{
    public class GUIPartyMatchmakingScreenController : BaseWindowController, IScrollViewDelegate, ITabViewDelegate
    {
        /// <summary>
        /// Kept here so it can be set before the view exists; OnWindowWillShow applies it.
        /// </summary>
        bool _isHostController;
        GUIPartyMatchmakingScreenView _localView;
        IScrollViewDataSource _dataSource;

        Action<long> _cellCallback;
        Action<long> _partyMemberCallback;

        /// <summary>
        /// No-op defaults let the click handlers invoke these events even when nothing has
        /// subscribed.
        /// </summary>
        public Action OnButtonBackClicked = () => { };
        public Action OnButtonStartGameClicked = () => { };
        public Action OnButtonFindFriendClicked = () => { };
        public Action OnButtonStoreClicked = () => { };

        public GUIPartyMatchmakingScreenController() : base(null, UISystem.Constants.WindowType.PartyMatchmakingWindow) { }

        /// <summary>
        /// The controller is passed to the scroll view and tab view as their delegate, but these
        /// per-cell, reload and tab callbacks do nothing.
        /// </summary>
        void IScrollViewDelegate.CellWillDraw(UIScrollViewCell cell)
        {

        }

        void IScrollViewDelegate.CellWillHide(UIScrollViewCell cell)
        {

        }

        void IScrollViewDelegate.TableReloaded()
        {

        }

        void ITabViewDelegate.OnContentChanged(int tabNumber)
        {

        }

        public bool IsHostController
        {
            get
            { 
                return _isHostController;
            }

            set
            {
                _isHostController = value;

                // Before the first show the view is null, so the value is only stored here and
                // applied later in OnWindowWillShow.
                if (_localView != null)
                {
                    _localView.IsPlayerHost = _isHostController;
                }
            }
        }

        public override string GetPathToView()
        {
            return "Assets/_DATA/GUI/windows/PartyMatchmakingScreen/" + "PartyMatchmakingWindow.prefab";
        }

        public void SetupDelegates(IScrollViewDataSource dataSource, Action<long> cellCallback, Action<long> partyMemberCallback)
        {
            _dataSource = dataSource;
            _cellCallback = cellCallback;
            _partyMemberCallback = partyMemberCallback;
        }

        /// <summary>
        /// Affects only what the next OnWindowWillShow passes to Init; a scroll view that is
        /// already set up keeps its current source and callback.
        /// </summary>
        public void Clear()
        {
            _dataSource = null;
            _cellCallback = null;
            _partyMemberCallback = null;
        }

        public override void OnWindowWillShow()
        {
            base.OnWindowWillShow();

            // The as-cast yields null for any other view type, and the next line would then throw
            // NullReferenceException.
            _localView = View as GUIPartyMatchmakingScreenView;
            _localView.Init(this, _dataSource, _cellCallback, _partyMemberCallback);

            _localView.header.HidePlayerInfo();
            _localView.header.ShowTextSlot();
            _localView.header.SetHeaderText(I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/header_label_text"));
            // Party slots are emptied every time the window opens, so the caller must fill them
            // again after showing.
            _localView.ResetPartySlots();

            _localView.IsPlayerHost = IsHostController;

            _localView.header.SetupBackButtonListener(HandleBtnBackClick);
            _localView.header.SetupStoreButtonListener(HandleBtnStoreClick);

            // Start stays disabled until SetStartBattleState enables it.
            _localView.btnStartGame.Enable = false;
            // Paired with the removals in OnWindowWillHide; show and hide must alternate, or a
            // handler is subscribed more than once.
            _localView.btnStartGame.Command.Clicked += HandleBtnStartGameClick;
            _localView.btnFindFriend.Command.Clicked += HandleBtnFindFriendClick;

            _localView.tabView.Init(this);
            // Opens the first tab; the OnContentChanged callback it triggers is empty.
            _localView.tabView.SetActiveTab(0);
        }

        public override void OnWindowWillHide()
        {
            _localView.btnStartGame.Command.Clicked -= HandleBtnStartGameClick;
            _localView.btnFindFriend.Command.Clicked -= HandleBtnFindFriendClick;

            _localView.header.RemoveBackButtonListener(HandleBtnBackClick);
            _localView.header.RemoveStoreButtonListener(HandleBtnStoreClick);
            base.OnWindowWillHide();
        }

        /// <summary>
        /// Before the first show, the values are dropped rather than stored.
        /// </summary>
        public void UpdateCurrencies(int uncomValue, int rareValue)
        {
            if (_localView != null)
            {
                _localView.header.UpdateCurrencies(uncomValue, rareValue);
            }
        }

        public void UpdateOnlineCountLabel(string text)
        {
            _localView.UpdateOnlineFriends(text);
        }

        public void ReloadFriends()
        {
            _localView.ReloadTable();
        }

        public void SetStartBattleState(bool activeBattle)
        {
            _localView.btnStartGame.Enable = activeBattle;
        }

        public void ClearFriends()
        {
            _localView.ClearTable();
        }

        public void UpdateCellAtIndex(int index)
        {
            _localView.UpdateCellAtIndex(index);
        }

        /// <summary>
        /// Slots are indexed 0 to count minus 1 in SetPartyMemberSlot and ClearPartyMemberSlot.
        /// </summary>
        public int GetPartySlotCount()
        {
            return _localView.partySlots.Length;
        }

        /// <summary>
        /// Returns false, changing nothing, when the slot index is out of range.
        /// </summary>
        public bool SetPartyMemberSlot(int slot, PartyMemberInfo info)
        {
            return _localView.SetPartyMemberSlot(slot, info);
        }

        public bool ClearPartyMemberSlot(int slot)
        {
            return _localView.ClearPartyMemberSlot(slot);
        }

        public void ResetPartySlots()
        {
            _localView.ResetPartySlots();
        }

        void HandleBtnBackClick()
        {
            OnButtonBackClicked.Invoke();
        }

        void HandleBtnStartGameClick(View button)
        {
            OnButtonStartGameClicked.Invoke();
        }

        void HandleBtnFindFriendClick(View button)
        {
            OnButtonFindFriendClicked.Invoke();
        }

        void HandleBtnStoreClick()
        {
            OnButtonStoreClicked.Invoke();
        }
    }
}
