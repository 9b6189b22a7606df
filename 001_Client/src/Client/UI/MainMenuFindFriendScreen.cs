/*
 * Runs a modal screen that looks up one player by name and offers friendship to the result. Show
 * subscribes the handlers to the controller's back, search and invite events, and Hide removes
 * them. A search sends a find-by-name query, and its callback fills _findData, which the scroll
 * view reads through the IScrollViewDataSource methods, then asks the controller to reload. An
 * invite is first checked against the player's own ID and the known relationship before the add
 * request is sent. FriendData is the per-row record that both friend screens display, built from a
 * server FriendInfo or copied from another FriendData.
 */
using System.Collections.Generic;

using DG.Tweening;

using UnityEngine;
using UnityEngine.UI;

using UISystem;
using UnityUI = UnityEngine.UI;

using Network.Client;

using I2.Loc;
using Shared.BinarySerializer;

using Shared.Protocol;

using Common.MetaGame;

using Facebook.Unity;

using Client;

namespace Client.UI
{
    public class MainMenuFindFriendScreen : MainMenuBaseScreen, INetworkResponseListener, UISystem.IScrollViewDataSource
    {

        /// <summary>
        /// Created in Init and set to null in Hide; Show and Hide dereference it, so Show needs a
        /// prior Init.
        /// </summary>
        private FriendsFindController _screenController = null;

        public MainMenuFindFriendScreen(IScreenHolder screenHolder, IContextHolder contextHolder) : base(screenHolder, contextHolder)
        {
            _type = ScreenType.FindFriend;
            _isModal = true;
        }

        /// <summary>
        /// Search results for the scroll view: a search empties it, its response adds at most one
        /// entry, and Deactivate clears it again.
        /// </summary>
        private List<FriendData> _findData = new List<FriendData>();


        #region scrollviewController protocol impl

        /// <summary>
        /// Count the scroll view uses to build rows; UpdateCellAtIndex casts each cell to
        /// FriendCell and indexes the list, so index must stay below this count.
        /// </summary>
        int IScrollViewDataSource.GetCellsCount()
        {
            return _findData.Count;
        }

        void IScrollViewDataSource.UpdateCellAtIndex(UIScrollViewCell cell, int index)
        {
            ((FriendCell)cell).UpdateCellData(_findData[index]);
        }

        #endregion

        /// <summary>
        /// The base screen reaches the controller through this property, so it sees null once Hide
        /// has run.
        /// </summary>
        protected override BaseWindowController screenController
        {
            get { return _screenController; }
        }

        public override void Init()
        {
            base.Init();
            _screenController = new FriendsFindController(this);
        }

        public override void Deactivate()
        {
            base.Deactivate();
            _findData.Clear();
        }

        public override void Show()
        {
            // Each Show adds one handler per event and Hide removes it, so Show and Hide must stay
            // paired or a single click would run a handler twice.
            base.Show();
            _screenController.OnBackButtonClicked += HandleWindowWillHide;
            _screenController.OnButtonSearchClicked += HandleSearchClick;
            _screenController.OnButtonInviteFriendClicked += OnButtonInviteFriendClicked;
        }

        public override void Hide()
        {
            _screenController.OnBackButtonClicked -= HandleWindowWillHide;
            _screenController.OnButtonSearchClicked -= HandleSearchClick;
            _screenController.OnButtonInviteFriendClicked -= OnButtonInviteFriendClicked;
            base.Hide();
            // Cleared after base.Hide so that the base still sees the controller while hiding.
            // Until Init runs again, a late response callback that reaches UpdateFindList finds
            // no controller and skips the reload.
            _screenController = null;
        }


        private void HandleWindowWillHide()
        {
                // The back button closes this screen through the holder, using the type set in the
                // constructor.
                _screenHolder.HideScreen(_type);
        }

        private void HandleSearchClick(string name)
        {
            // A null or empty name sends no request and leaves the previous results as they are.
            if (string.IsNullOrEmpty(name))
                return;

            // Old results are dropped now, but the table is redrawn only in the callback, which
            // reloads whether or not a player was found.
            _findData.Clear();

            PlayerOperationRequest(PlayerSubCommand.PLAYER_FIND_BY_NAME, new PlayerNameRequest(name), (msg) =>
            {
                if (msg.IsOk)
                {
                    // The response holds a single FriendInfo; a failed response or data of another
                    // type adds nothing, and the reload shows an empty list.
                    FriendInfo info = msg.ResponseData as FriendInfo;
                    if (info != null)
                        _findData.Add(FriendData.CreateFrom(info));
                }

                UpdateFindList();
            });
        }

        private void UpdateFindList()
        {
            if (_screenController != null)
                _screenController.ReloadTable();
        }

        private void OnButtonInviteFriendClicked(FriendData data)
        {
            // CanRequestInvite shows its own warning when it refuses, so nothing more is needed
            // here.
            if (!CanRequestInvite(data))
                return;

            OfferFriendshipRequest(data.Id);
        }

        private void OfferFriendshipRequest(long playerId)
        {
            const PlayerSubCommand opCode = PlayerSubCommand.FRIENDSHIP_ADD;
            // On Ok the screen closes; an already-sent error shows the invitation-sent warning,
            // and every other code goes through ShowAlert.
            PlayerOperationRequest(opCode, playerId, (msg) =>
            {
                FriendInfo   responseInfo = msg.ResponseData as FriendInfo;
                switch (msg.ResponseState)
                {
                    case Error.Ok:
                        _screenHolder.HideScreen(_type);
                        break;

                    case Error.action_không_thành_công_friendship_alreay_sent:
                        ShowWarningAlert(ScriptLocalization.warnings.invitation_sent_title        , ScriptLocalization.warnings.invitation_sent_text, null);
                        break;

                    default:
                        ShowAlert(msg.ResponseState);
                        break;
                }

            });
        }


        /// <summary>
        /// Refuses, with a warning, when the target is the player's own ID, is already a confirmed
        /// friend, or already has an outgoing request. Any other relationship, for example
        /// Incoming, passes and the add request is sent.
        /// </summary>
        private bool CanRequestInvite(FriendData data)
        {
            long playerId = _contextHolder.playerData.PlayerID.Get();
            if (playerId == data.Id)
            {
                ShowWarningAlert(ScriptLocalization.warnings.send_frendship_to_yourself_title, ScriptLocalization.warnings.send_frendship_to_yourself_text, null);
                return false;
            }

            switch (data.Relationship)
            {

                case FriendRequestStatus.Confirmed:
                    ShowWarningAlert(ScriptLocalization.warnings.player_in_list_title, string.Format(ScriptLocalization.warnings.player_in_list_text, data.Name), null);
                    return false;

                case FriendRequestStatus.Outgoing:
                    ShowWarningAlert(ScriptLocalization.warnings.invitation_sent_title, string.Format(ScriptLocalization.warnings.invitation_sent_text, data.Name), null);
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Turns a response code into a warning: Ok shows nothing, two codes have their own texts,
        /// and any other code shows its enum name as the message.
        /// </summary>
        private void ShowAlert(Error error)
        {
            switch (error)
            {
                case Error.Ok:
                    return;

                case Error.action_không_thành_công_user_not_found:
                    ShowWarningAlert  (ScriptLocalization.warnings.player_not_found_in_search_title    , ScriptLocalization.warnings.player_not_found_in_search_text, null);
                    break;

                case Error.action_không_thành_công_friendship_full:
                    ShowWarningAlert(ScriptLocalization.warnings.friendlist_is_full_title        , ScriptLocalization.warnings.friendlist_is_full_text, null);
                    break;

                default:
                    ShowWarningAlert(ScriptLocalization.warnings.friend_request_failed_title, error.ToString(), null);
                    break;
            }

        }

        #region player action requests

        /// <summary>
        /// Wraps the player ID in ObjectValueLong so it can be sent as the query's data.
        /// </summary>
        private void PlayerOperationRequest(PlayerSubCommand subCommand, long playerId, Network.ClientMessage.responseHandler handler)
        {
            PlayerOperationRequest(subCommand, new ObjectValueLong(playerId), handler);
        }

        private void PlayerOperationRequest(PlayerSubCommand subCommand, IDataStruct data = null, Network.ClientMessage.responseHandler handler = null)
        {
            // Sends a PLAYER meta command with the sub command as its byte, registers this screen
            // as the listener and attaches the handler to the returned query.
            _contextHolder.network.SendQuery(MetaCommand.PLAYER, (byte)subCommand, data, this, false ).ResponseHandler(handler);            
        }        

        #endregion
    }

    /// <summary>
    /// Display record for one player in a friend list, filled field by field from the server data.
    /// </summary>
    public class FriendData
    {
        public long Id;
        public string Name;
        public string AvatarPath;
        public int Level;
        public FriendOnlineStatus OnlineStatus;
        public FriendRequestStatus Relationship;

        public FriendData()
        {

        }

        public void UpdateFrom(FriendData from)
        {
            Id = from.Id;
            Name = from.Name;
            AvatarPath = from.AvatarPath;
            Level = from.Level;
            OnlineStatus = from.OnlineStatus;
            Relationship = from.Relationship;
        }

        /// <summary>
        /// Maps the server field names of FriendInfo onto this record, overwriting all six fields.
        /// </summary>
        public void UpdateFrom(FriendInfo info)
        {
            Id = info.playerId;
            Name = info.name;
            AvatarPath = info.avatar;
            Level = info.level;
            OnlineStatus = info.onlineStatus;
            Relationship = info.relationship;
        }

        /// <summary>
        /// Both CreateFrom overloads return a new instance filled by the matching UpdateFrom.
        /// </summary>
        public static FriendData CreateFrom(FriendData from)
        {
            FriendData result = new FriendData();
            result.UpdateFrom(from);
            return result;
        }

        public static FriendData CreateFrom(FriendInfo info)
        {
            FriendData result = new FriendData();
            result.UpdateFrom(info);
            return result;
        }
    }


}
