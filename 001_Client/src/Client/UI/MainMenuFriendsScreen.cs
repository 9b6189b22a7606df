/*
 * Runs the non-modal friends list, which loads the full list from the server in pages and reloads
 * it every FRIENDS_UPDATE_TIME while the screen is active. Activate requests the list at once and
 * schedules RequestFriends on the Director's scheduler; Deactivate unschedules it, removes this
 * screen's local command handlers and clears the data. Each load chains FRIENDSHIP_GET_PART
 * queries into a temporary list, merges entries by player ID, then sorts them by relationship,
 * online state and name into _friendsData, which the scroll view reads. Confirm, reject and remove
 * actions send their own queries and patch _friendsData on success, refreshing the online-count
 * label whenever the list changes.
 */
using System;
using System.Linq;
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

    public class MainMenuFriendsScreen : MainMenuBaseScreen, INetworkResponseListener, UISystem.IScrollViewDataSource
    {
        private FriendsController _screenController = null;
        /// <summary>
        /// Interval given to the scheduler for repeating RequestFriends while the screen is active.
        /// </summary>
        const float FRIENDS_UPDATE_TIME = 30.0f;


        public MainMenuFriendsScreen(IScreenHolder screenHolder, IContextHolder contextHolder) : base(screenHolder, contextHolder)
        {
            _type = ScreenType.Friends;
            _isModal = false;
        }

        /// <summary>
        /// Sorted list read by the scroll view: replaced as a whole by RequestFriendsComplete, and
        /// patched in place by ConfirmFriendship and RemoveFriend.
        /// </summary>
        private List<FriendData> _friendsData = new List<FriendData>();


        #region scread

        int IScrollViewDataSource.GetCellsCount()
        {
            return _friendsData.Count;
        }

        void IScrollViewDataSource.UpdateCellAtIndex(UIScrollViewCell cell, int index)
        {
            ((FriendCell)cell).UpdateCellData(_friendsData[index]);
        }

        #endregion

        protected override BaseWindowController screenController
        {
            get { return _screenController; }
        }

        public override void Init()
        {
            base.Init();
            _screenController = new FriendsController(this);
        }

        public override void Activate()
        {
            base.Activate();
            // The first load is sent right away; the timer only provides the later repeats.
            RequestFriends();
            StartUpdateTimer();
        }

        public override void Deactivate()
        {
            base.Deactivate();
            // Drops the command handlers registered with this screen as listener, and stops the
            // timer, so no refresh starts after deactivation.
            _contextHolder.network.CommandHandler.RemoveLocalCommandHandlers(this, MetaCommand.UNDEFINED);
            StopUpdateTimer();
            _friendsData.Clear();
        }

        public override void Show()
        {
            base.Show();
            _screenController.OnButtonAddFriendClicked += HandleAddFriendClick;
            _screenController.OnWillConfirmFriend += HandleWillConfirmFriend;
            _screenController.OnWillRemoveFriend += HandleWillRemoveFriend;

        }

        public override void Hide()
        {
            _screenController.OnButtonAddFriendClicked -= HandleAddFriendClick;
            _screenController.OnWillConfirmFriend -= HandleWillConfirmFriend;
            _screenController.OnWillRemoveFriend -= HandleWillRemoveFriend;
            base.Hide();
            _screenController = null;
        }

        private void HandleAddFriendClick()
        {
            _screenHolder.ShowScreen(ScreenType.FindFriend);
        }

        private void HandleWillConfirmFriend(FriendData data)
        {
            // Only incoming requests can be confirmed. For any other
            // relationship the click is ignored.
            if (data.Relationship == FriendRequestStatus.Incoming)
                ConfirmFriendshipRequest(data.Id);
        }

        /// <summary>
        /// Confirmed friends and outgoing requests are both ended with the cancel-or-remove query,
        /// while an incoming request is rejected; any other relationship is ignored.
        /// </summary>
        private void HandleWillRemoveFriend(FriendData data)
        {
            switch (data.Relationship)
            {
                case FriendRequestStatus.Confirmed:
                case FriendRequestStatus.Outgoing:
                    BreakFriendshipRequest(data.Id);
                    break;

                case FriendRequestStatus.Incoming:
                    RejectFriendshipRequest(data.Id);
                    break;
            }
        }


        private void StartUpdateTimer()
        {
            Director.Instance.Scheduler.ScheduleUpdate(RequestFriends, FRIENDS_UPDATE_TIME);
        }

        private void StopUpdateTimer()
        {
            Director.Instance.Scheduler.Unschedule(RequestFriends);
        }


        private void RequestFriends()
        {
            // Every refresh collects into its own new list, so pages of one refresh are never
            // mixed into another's list.
            List<FriendData> tempFriendsData = new List<FriendData>();

            const int LIMIT = 15;
            RequestFriendsRecursive(tempFriendsData, LIMIT);
        }

        /// <summary>
        /// Sort keys in order: relationship weight, online weight, then name with the default
        /// string comparer. Example: an offline incoming request has keys (0, 3) and comes before
        /// an online confirmed friend with (1, 0).
        /// </summary>
        private void RequestFriendsComplete(List<FriendData> targetList)
        {
            _friendsData.Clear();
            var sortedList = 
                from x in targetList
                orderby RelationshipWeight(x.Relationship), OnlineWeight(x.OnlineStatus), x.Name
                select x;

            foreach (var x in sortedList)
            {
                _friendsData.Add(x);
            }
            // The temporary list is emptied once its entries have been moved into _friendsData.
            targetList.Clear();

            UpdateFriendsList();
        }


        /// <summary>
        /// Lower weight sorts first: Online 0, InGroup and InAsyncBattle 1, InSyncBattle 2, Offline
        /// 3, Undefined 4. An unlisted value such as 7 gets 107 and sorts after all listed ones.
        /// </summary>
        private int OnlineWeight(FriendOnlineStatus status)
        {
            int weight = 0;
            switch (status)
            {
                case FriendOnlineStatus.Online:
                    weight = 0;
                    break;

                case FriendOnlineStatus.InGroup                           :
                case FriendOnlineStatus.InAsyncBattle                 :
                    weight = 1;
                    break;

                case FriendOnlineStatus.InSyncBattle                       :
                    weight = 2;
                    break;

                case FriendOnlineStatus.Offline                         :
                    weight = 3;
                    break;

                case FriendOnlineStatus.Undefined                         :
                    weight = 4;
                    break;

                default:
                    weight = (int)status + 100;
                    break;
            }
            return weight;
        }

        /// <summary>
        /// Incoming 0, Confirmed 1, Outgoing 2; an unlisted value such as 5 gets 105 and sorts
        /// last.
        /// </summary>
        public int RelationshipWeight(FriendRequestStatus status)
        {
            int weight = 0;
            switch (status)
            {
                case FriendRequestStatus.Incoming:
                    weight = 0;
                    break;

                case FriendRequestStatus.Confirmed:
                    weight = 1;
                    break;

                case FriendRequestStatus.Outgoing:
                    weight = 2;
                    break;

                default:
                    weight = (int)status + 100;
                    break;
            }
            return weight;
        }


        /// <summary>
        /// Requests one page at offset with at most limit entries. A full page asks for the next
        /// one at offset plus limit; a shorter page ends the load. Example with limit 15 and 32
        /// friends: pages at 0, 15 and 30 return 15, 15 and 2, and the third completes the load.
        /// </summary>
        private void RequestFriendsRecursive(List<FriendData> targetList, int limit = 15, int offset = 0)
        {
            const PlayerSubCommand  opCode = PlayerSubCommand.FRIENDSHIP_GET_PART;
            FriendListPartRequest  request = new FriendListPartRequest();
            request.type = FriendListPartRequest.Type.All;
            // The short casts keep only the low 16 bits, so an offset above 32767 does not reach
            // the server unchanged.
            request.offset = (short)offset;
            request.limit = (short)limit;


            PlayerOperationRequest(opCode, request, msg =>
            {
                FriendListPartResponce responseInfo = msg.ResponseData as FriendListPartResponce;
                // A failed or empty response ends the load with whatever earlier pages gathered,
                // and that partial list still replaces _friendsData.
                if (!msg.IsOk || responseInfo == null || responseInfo.friends == null)
                {
                    RequestFriendsComplete(targetList);
                    return;
                }

                AppendFriendsInfo(targetList, responseInfo.friends);

                // With exactly 30 friends the third page comes back with no entries, which is
                // shorter than limit and ends the load.
                if (responseInfo.friends.Length >= limit)
                {
                    RequestFriendsRecursive(targetList, limit, offset + limit);
                }
                else
                {
                    RequestFriendsComplete(targetList);
                }


                    });
        }

        /// <summary>
        /// Merges one page into targetList by player ID: an entry already in the list is updated in
        /// place and its slot in appendInfo is set to null, then the second pass appends every slot
        /// left non-null. The response array itself is modified.
        /// </summary>
        private void AppendFriendsInfo(List<FriendData> targetList, FriendInfo[] appendInfo)
        {
            if (appendInfo == null || appendInfo.Length == 0)
                return;

            int inputCount = appendInfo.Length;
            // Read once, so matching only checks entries that were in the list before this page;
            // two equal IDs within one page are both appended.
            int targetCount = targetList.Count;
            for (int appendIndex = 0; appendIndex < inputCount; appendIndex++)
            {
                FriendInfo inputInfo = appendInfo[appendIndex];
                for (int targetIndex = 0; targetIndex < targetCount; targetIndex++)
                {
                    FriendData friend = targetList[targetIndex];
                    if (friend.Id == inputInfo.playerId)
                    {
                        Log.i("Name: {0}, online: {1}, friendship: {2}", inputInfo.name, inputInfo.onlineStatus, inputInfo.relationship);
                        friend.UpdateFrom(inputInfo);
                        appendInfo[appendIndex] = null;
                        break;
                    }
                }
            }

            for (int index = 0; index < inputCount; index++)
            {
                FriendInfo inputInfo = appendInfo[index];
                if (inputInfo != null)
                {
                    Log.i("Name: {0}, online: {1}, friendship: {2}", inputInfo.name, inputInfo.onlineStatus, inputInfo.relationship);
                    targetList.Add(FriendData.CreateFrom(inputInfo));
                }
            }
        }

        /// <summary>
        /// Recounts the label before the full reload, so both reflect the same list.
        /// </summary>
        private void UpdateFriendsList()
        {
            UpdateOnlineState();
            _screenController.ReloadFriends();
        }

        /// <summary>
        /// Marks the first entry with this ID as Confirmed and redraws only that cell; its sorted
        /// position is recomputed only on the next refresh. With no match nothing changes.
        /// </summary>
        private void ConfirmFriendship(long playerId)
        {
            int friendsCount = _friendsData.Count;
            for (int index = 0; index < friendsCount; index++)
            {
                FriendData data = _friendsData[index];
                if (data.Id == playerId)
                {
                    data.Relationship = FriendRequestStatus.Confirmed;

                    UpdateFriendItem(index);
                    break;
                }
            }
        }

        /// <summary>
        /// Removes the first entry with this ID and reloads the whole table; the loop stops right
        /// away because the count has changed. With no match the UI is not touched.
        /// </summary>
        private void RemoveFriend(long playerId)
        {
            int friendsCount = _friendsData.Count;
            for (int index = 0; index < friendsCount; index++)
            {
                FriendData data = _friendsData[index];
                if (data.Id == playerId)
                {
                    _friendsData.RemoveAt(index);
                    UpdateFriendsList();
                    break;
                }
            }
        }

        private void UpdateFriendItem(int index)
        {
            UpdateOnlineState();
            _screenController.UpdateCellAtIndex(index);
        }

        /// <summary>
        /// Counts only confirmed friends; Online, InGroup and either battle state count as online.
        /// Example: three confirmed friends that are Online, InSyncBattle and Offline give 2 and 3
        /// for the format string, while incoming and outgoing entries count toward neither.
        /// </summary>
        private void UpdateOnlineState()
        {
            int online = 0;
            int count = 0;

            int friendsCount = _friendsData.Count;
            for (int index = 0; index < friendsCount; index++)
            {
                FriendData data = _friendsData[index];
                if (data.Relationship != FriendRequestStatus.Confirmed)
                    continue;

                count++;
                switch (data.OnlineStatus)
                {
                    case FriendOnlineStatus.Online:
                    case FriendOnlineStatus.InGroup:
                    case FriendOnlineStatus.InSyncBattle:
                    case FriendOnlineStatus.InAsyncBattle:
                        online++;
                        break;

                    default:
                        break;
                }
            }

            _screenController.UpdateOnlineCountLabel(string.Format(ScriptLocalization.Get("friends_screen/online_count_format"), online, count));
        }

        private void ConfirmFriendshipRequest(long playerId)
        {
            const PlayerSubCommand opCode = PlayerSubCommand.FRIENDSHIP_CONFIRM;
            // On Ok the entry is marked confirmed locally without asking the server for the list
            // again; three known errors show their own warnings.
            PlayerOperationRequest(opCode, playerId, msg =>
            {
                switch (msg.ResponseState)
                {
                    case Error.action_không_thành_công_friendship_alreay_sent:
                        ShowWarningAlert(ScriptLocalization.warnings.player_in_list_title, ScriptLocalization.warnings.player_in_list_text, null);
                        break;

                    case Error.action_không_thành_công_no_request:
                        ShowWarningAlert(ScriptLocalization.warnings.players_request_not_found_title, ScriptLocalization.warnings.players_request_not_found_text, null);
                        break;

                    case Error.action_không_thành_công_friend_cant_confirm:
                        ShowWarningAlert(ScriptLocalization.warnings.cant_confirm_friendship_title, ScriptLocalization.warnings.cant_confirm_friendship_text, null);
                        break;

                    case Error.Ok:
                        ConfirmFriendship(playerId);
                        break;

                    default:
                        ShowAlert(msg.ResponseState);
                        break;
                }
            });
        }

        private void RejectFriendshipRequest(long playerId)
        {
            const PlayerSubCommand opCode = PlayerSubCommand.FRIENDSHIP_REJECT;
            // On Ok the incoming request disappears locally through RemoveFriend.
            PlayerOperationRequest(opCode, playerId, msg =>
            {
                switch (msg.ResponseState)
                {
                    case Error.action_không_thành_công_no_request:
                        ShowWarningAlert(ScriptLocalization.warnings.players_request_not_found_title, ScriptLocalization.warnings.players_request_not_found_text, null);
                        break;

                    case Error.action_không_thành_công_friend_cant_confirm:
                        ShowWarningAlert(ScriptLocalization.warnings.cant_reject_friendship_title, ScriptLocalization.warnings.cant_reject_friendship_text, null);
                        break;

                    case Error.Ok:
                        RemoveFriend(playerId);
                        break;

                    default:
                        ShowAlert(msg.ResponseState);
                        break;
                }
            });
        }

        private void BreakFriendshipRequest(long playerId)
        {
            const PlayerSubCommand opCode = PlayerSubCommand.FRIENDSHIP_CANCEL_OR_REMOVE;
            PlayerOperationRequest(opCode, playerId, msg =>
            {
                switch (msg.ResponseState)
                {
                    case Error.action_không_thành_công_no_request:
                        ShowWarningAlert(ScriptLocalization.warnings.players_request_not_found_title, ScriptLocalization.warnings.players_request_not_found_text, null);
                        break;

                    case Error.action_không_thành_công_friend_cant_confirm:
                        ShowWarningAlert(ScriptLocalization.warnings.player_is_not_in_list_title, ScriptLocalization.warnings.player_is_not_in_list_text, null);
                        break;

                    case Error.Ok:
                        RemoveFriend(playerId);
                        break;

                    default:
                        ShowAlert(msg.ResponseState);
                        break;
                }
                // Runs whatever the response was, so the entry leaves the local list even after an
                // error; on Ok the second call finds no match and changes nothing.
                RemoveFriend(playerId);
            });
        }

        /// <summary>
        /// Shows no warning for Ok; any code without its own text shows its enum name.
        /// </summary>
        private void ShowAlert(Error error)
        {
            switch (error)
            {
                case Error.Ok:
                    return;

                case Error.action_không_thành_công_user_not_found:
                    ShowWarningAlert(ScriptLocalization.warnings.player_not_found_in_search_title, ScriptLocalization.warnings.player_not_found_in_search_text, null);
                    break;

                case Error.action_không_thành_công_friendship_full:
                    ShowWarningAlert(ScriptLocalization.warnings.friendlist_is_full_title       , ScriptLocalization.warnings.friendlist_is_full_text, null);
                    break;

                default:
                    ShowWarningAlert(ScriptLocalization.warnings.friend_request_failed_title   , error.ToString(), null);
                    break;
            }

        }

        #region player action requests

        private void PlayerOperationRequest(PlayerSubCommand subCommand, long playerId, Network.ClientMessage.responseHandler handler)
        {
            PlayerOperationRequest(subCommand, new ObjectValueLong(playerId), handler);
        }

        /// <summary>
        /// Sends a PLAYER meta command with the sub command as a byte and this screen as listener,
        /// then attaches the handler to the returned query.
        /// </summary>
        private void PlayerOperationRequest(PlayerSubCommand subCommand, IDataStruct data = null, Network.ClientMessage.responseHandler handler = null)
        {
            _contextHolder.network.SendQuery(MetaCommand.PLAYER, (byte)subCommand, data, this, false).ResponseHandler(handler);
        }

        #endregion

        #region Debug fake

        /// <summary>
        /// Builds friendsCount random entries with IDs counting up from 1000, OnlineStatus from the
        /// values 0 to 5, Relationship from 0 to 3 and names TestName_0 to TestName_99, so names
        /// can repeat while IDs stay unique.
        /// </summary>
        private static List<FriendData> CreateFriendTestData(int friendsCount)
        {
            List<FriendData> friendList = new List<FriendData>();

            long nextId = 1000L;
            System.Random random = new System.Random();
            for (int index = 0; index < friendsCount; index++)
            {
                FriendData info = new FriendData();
                info.Level = 1;
                info.OnlineStatus = (FriendOnlineStatus)(byte)random.Next(6);
                info.Relationship = (FriendRequestStatus)(short)random.Next(4);
                info.Name = string.Format("{0}_{1}", "TestName", random.Next(100));
                info.Id = nextId + index;

                friendList.Add(info);
            }

            return friendList;
        }

        #endregion
    }
}
