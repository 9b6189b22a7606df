/*
 * Runs the co-op party screen: on activation it either creates a new group or loads the current
 * one, shows a paged and sorted friends list, lets the host invite friends or kick members, and
 * starts or joins a co-op online battle search. Friends arrive through chained FRIENDS queries
 * that fill a temporary list, which replaces _friends only when paging ends; a scheduler repeats
 * that fetch and a one-unit tick expires per-friend invite states. Party membership is a fixed
 * slot array of player ids, where 0 means empty and slot 0 is the host. Server pushes (dissolve,
 * leave, kick, confirm, reject, find game) reach the screen through local handlers that Activate
 * registers and Deactivate removes. Hide drops the controller, so Init must run again before the
 * next Show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Client.UI
{
	/// <summary>
	/// Parameter object for SetupParameters; createGroup chooses between creating a new group and
	/// loading the existing one when the screen activates.
	/// </summary>
	public class PartyContext
	{
		/// <summary>
		/// Copied into _createGroup, which Deactivate resets to false, so each opening must pass a
		/// fresh context to create a group again.
		/// </summary>
		public bool createGroup;

		public PartyContext()
		{
		}
	}

    /// <summary>
    /// Modal screen that also feeds the friend scroll view and listens for network responses;
    /// queries and local handlers are registered with this instance as their owner.
    /// </summary>
    public class MainMenuPartyScreen : MainMenuBaseScreen, Network.Client.INetworkResponseListener,
        UISystem.IScrollViewDataSource
    {
        /// <summary>
        /// Seconds, since TrySetInviteTimeout adds it to Time.time: how long a Pending invite to an
        /// Online friend is kept. StartUpdateTimer also uses it as the friends refresh period.
        /// </summary>
        private const int CONFIRM_INVITE_ONLINE_TIMEOUT = 30;
        /// <summary>
        /// Pending-invite hold time for a friend whose online status is Undefined.
        /// </summary>
        private const int CONFIRM_INVITE_OFFLINE_TIMEOUT = 60;
        /// <summary>
        /// Hold time for any status that is neither Pending nor cleared, such as Rejected.
        /// </summary>
        private const int REJECT_INVITE_STATE_TIMEOUT = 20;

        /// <summary>
        /// Size of _partyMembers, host included; invites are refused once every slot holds an id.
        /// </summary>
        private const int MAX_PARTY_MEMBERS = 3;

        /// <summary>
        /// A friend's invite status with an expiry time. UpdateInviteStatus drops the entry once
        /// Time.time reaches statusDropTime, and the friend's cell then falls back to None.
        /// </summary>
        private class PlayerInviteStatusTimeout
        {
            public long playerId;
            public Shared.Protocol.FriendInviteStatus inviteStatus;
            /// <summary>
            /// Absolute Time.time value; for example, Pending set at 100 s for an Online friend
            /// gives 130.
            /// </summary>
            public float statusDropTime;

            public override string ToString()
            {
                return string.Format("[pID = {0}, st = {1}, tt = {2}]",
                    playerId, inviteStatus, statusDropTime);
            }
        }

        /// <summary>
        /// Besides choosing create or load in Activate, it also sets the status a departed member's
        /// friend cell gets in OnGroupLeave: Rejected when this screen created the group, otherwise
        /// None.
        /// </summary>
        private bool _createGroup = false;
        /// <summary>
        /// Set only after a create or info query succeeds. CloseState sends dissolve or leave only
        /// while it is true, and the dissolve and leave handlers clear it so their alert and the
        /// leave request do not repeat.
        /// </summary>
        private bool _groupInited = false;
        /// <summary>
        /// True when the first id in the group info is the local player; it gates inviting, kicking
        /// and the start button.
        /// </summary>
        private bool _isGroupHolder = false;

        private GUIPartyMatchmakingScreenController _screenController = null;

        private List<PartyMMCellData> _friends = new List<PartyMMCellData>();
        /// <summary>
        /// One id per slot, 0 for empty; AddMember marks slot 0 as host.
        /// </summary>
        private long[] _partyMembers = new long[MAX_PARTY_MEMBERS];

        /// <summary>
        /// Holds at most one entry per player id, because TrySetInviteTimeout replaces an existing
        /// entry in place.
        /// </summary>
        private List<PlayerInviteStatusTimeout> _friendStatusTimeouts = new List<PlayerInviteStatusTimeout>();

        public MainMenuPartyScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
            : base(screenHolder, contextHolder)
        {
            _type = ScreenType.Party;
            _isModal = true;
        }

        #region IScrollViewDataSource impl

        /// <summary>
        /// The index must be below GetCellsCount, which is _friends.Count; the cast assumes the
        /// view only creates GUIPartyMMFriendCell cells.
        /// </summary>
        void UISystem.IScrollViewDataSource.UpdateCellAtIndex(UISystem.UIScrollViewCell cell, int index)
        {
            (cell as GUIPartyMMFriendCell).UpdateCellData(_friends[index]);
        }

        int UISystem.IScrollViewDataSource.GetCellsCount()
        {
            return _friends.Count;
        }

        #endregion

        /// <summary>
        /// The setter pushes the value to the controller so host-only controls follow it, which
        /// needs a live controller. Deactivate resets the backing field directly and leaves the
        /// controller alone.
        /// </summary>
        public bool IsGroupHolder
        {
            get
            {
                return _isGroupHolder;
            }
            private set
            {
                _isGroupHolder = value;
                _screenController.IsHostController = _isGroupHolder;
            }
        }

        protected override UISystem.BaseWindowController screenController
        {
            get
            {
                return _screenController;
            }
        }

        #region BaseScreen impl

        /// <summary>
        /// The controller exists only from here until Hide sets it to null, so Init has to come
        /// before each Show.
        /// </summary>
        public override void Init()
        {
            base.Init();

            _screenController = new GUIPartyMatchmakingScreenController();
        }

        /// <summary>
        /// A context that is not a PartyContext leaves _createGroup unchanged.
        /// </summary>
        public override void SetupParameters<TContext>(TContext context)
        {
            base.SetupParameters(context);
            var partyContext = context as PartyContext;
            if (partyContext != null)
            {
                _createGroup = partyContext.createGroup;
            }
        }

        /// <summary>
        /// The four button events subscribed here are the ones Hide unsubscribes.
        /// </summary>
        public override void Show()
        {
            _screenController.SetupDelegates(this, OnFriendInviteCallback, OnPartyMemberDiscardCallback);

            _screenController.OnButtonStartGameClicked += HandleBtnStartGameClick;
            _screenController.OnButtonFindFriendClicked += HandleBtnFindFriendClick;
            _screenController.OnButtonBackClicked += HandleBtnBackClick;
            _screenController.OnButtonStoreClicked += HandleBtnStoreClick;

            base.Show();
        }

        public override void Hide()
        {
            // The controller is cleared and unsubscribed before the reference is dropped at the
            // end of Hide.
            _screenController.Clear();

            _screenController.OnButtonStartGameClicked -= HandleBtnStartGameClick;
            _screenController.OnButtonFindFriendClicked -= HandleBtnFindFriendClick;
            _screenController.OnButtonBackClicked -= HandleBtnBackClick;
            _screenController.OnButtonStoreClicked -= HandleBtnStoreClick;

            base.Hide();
            _screenController = null;
        }

        /// <summary>
        /// Local handlers are registered before the create or info query, so group pushes that
        /// arrive afterwards are caught.
        /// </summary>
        public override void Activate()
        {
            base.Activate();
            RegisterLocalHandlers();

            if (_createGroup)
            {
                CreateParty();
            }
            else
            {
                RequestPartyInfo();
            }
            UpdateOnlineState();
            _contextHolder.playerData.CommonData.Bind(OnCommonDataUpdate, true);

            RequestFriends();
            StartUpdateTimer();

            // The slots are still empty here, so the start button stays off until AddMember fills
            // members.
            UpdatePartyBattleState();
        }

        /// <summary>
        /// Resets all per-opening state so that the next Activate starts from empty lists, slots
        /// and flags.
        /// </summary>
        public override void Deactivate()
        {
            _contextHolder.playerData.CommonData.Detach(OnCommonDataUpdate);
            RemoveLocalHandler();
            StopUpdateTimer();

            _groupInited = false;
            _createGroup = false;
            _isGroupHolder = false;
            _friends.Clear();
            _friendStatusTimeouts.Clear();
            ClearPartyMembers();

            base.Deactivate();
        }

        #endregion

        #region Callbacks

        private void OnCommonDataUpdate(CommonData data)
        {
            _screenController.UpdateCurrencies(data.UncomBalance, data.RareBalance);
        }

        private void HandleBtnBackClick()
        {
            CloseState();
        }

        private void HandleBtnFindFriendClick()
        {
            _screenHolder.ShowScreen(ScreenType.FindFriend);
        }

        /// <summary>
        /// Reachable only while UpdatePartyBattleState has enabled the button, which means a host
        /// with at least one other member. This is the owner path; JoinGroupBattle is the matching
        /// path for members.
        /// </summary>
        private void HandleBtnStartGameClick()
        {
            var context = new GameSearchContext();
            context.isPlayerGroupOwner = true;
            context.isPlayerInGroup = true;
            context.Type = Shared.Meta.BattleType.BATTLE_TYPE_COOP_ONLINE;

            _screenHolder.Reload(ScreenType.GameSearch, context);
        }

        private void HandleBtnStoreClick()
        {
            _screenHolder.ShowScreen(ScreenType.CrystalStore);
        }

        #endregion

        /// <summary>
        /// Leaves the server group only when one was initialized, dissolving it if this player is
        /// host and leaving it otherwise. It then returns Home either way, and alerts also use it
        /// as their close callback.
        /// </summary>
        private void CloseState()
        {
            if (_groupInited)
            {
                if (IsGroupHolder)
                {
                    PlayerOperationRequest(Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_DISSOLVE);
                }
                else
                {
                    PlayerOperationRequest(Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_LEAVE);
                }
            }

            _screenHolder.Reload(ScreenType.Home);
        }

        /// <summary>
        /// RequestFriends repeats with the CONFIRM_INVITE_ONLINE_TIMEOUT period;
        /// UpdateInviteStatusTimer runs every 1 to expire invite states.
        /// </summary>
        private void StartUpdateTimer()
        {
            MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(RequestFriends, CONFIRM_INVITE_ONLINE_TIMEOUT);
            MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(UpdateInviteStatusTimer, 1f);
        }

        private void StopUpdateTimer()
        {
            MonoSingleton<Director>.Instance.Scheduler.Unschedule(RequestFriends);
            MonoSingleton<Director>.Instance.Scheduler.Unschedule(UpdateInviteStatusTimer);
        }

        #region Server callbacks

        /// <summary>
        /// Server push that the group is gone. The alert shows only the first time, and clearing
        /// _groupInited first makes the CloseState that follows skip a dissolve or leave request
        /// for a group that no longer exists.
        /// </summary>
        private void OnGroupDisolve(Common.MetaGame.Error code, Shared.BinarySerializer.IDataStruct response)
        {
            if (code == Common.MetaGame.Error.OK)
            {
                if (_groupInited)
                {
                    _groupInited = false;
                    ShowWarningAlert(I2.Loc.ScriptLocalization.warnings.group_not_found_title,
                                     I2.Loc.ScriptLocalization.warnings.group_not_found_text,
                                     CloseState);
                }
            }
        }

        /// <summary>
        /// Registered for both FRIEND_GROUP_LEAVE and FRIEND_GROUP_KICK pushes.
        /// </summary>
        private void OnGroupLeave(Common.MetaGame.Error code, Shared.BinarySerializer.IDataStruct response)
        {
            if (code == Common.MetaGame.Error.OK)
            {
                var res = response as Shared.Protocol.FriendGroupLeaveResponse;

                // The answer to the leader's own kick comes here too and carries nothing: its
                // response handler removes the member.
                if (response == null)
                    return;
                if (res == null)
                {
                    Log.e("Wrong data type");
                    return;
                }

                // The local player was removed. Clearing the flag before the alert stops
                // CloseState from sending a leave request.
                if (IsMe(res.playerId))
                {
                    _groupInited = false;
                    ShowWarningAlert(I2.Loc.ScriptLocalization.warnings.you_were_dismissed_title,
                                     I2.Loc.ScriptLocalization.warnings.you_were_dismissed_text,
                                     CloseState);
                }
                else
                {
                    // Another member left: their slot is cleared, and their friend cell shows
                    // Rejected for REJECT_INVITE_STATE_TIMEOUT if this screen created the group,
                    // or None otherwise.
                    RemoveFromParty(res.playerId, _createGroup ? Shared.Protocol.FriendInviteStatus.Rejected : Shared.Protocol.FriendInviteStatus.None);
                }
            }
        }

        /// <summary>
        /// Push when an invited player accepts: they take the first free slot (-1), the invite
        /// timeout is cleared through None, and their cell is marked RecentlyOnline.
        /// </summary>
        private void OnGroupConfirmInvite(Common.MetaGame.Error code, Shared.BinarySerializer.IDataStruct response)
        {
            if (code == Common.MetaGame.Error.OK)
            {
                var res = response as Shared.Protocol.ObjectValueLong;

                if (res == null)
                {
                    Log.e("Wrong data type");
                    return;
                }

                TryAddPlayerToPartyList(-1, res.value);
                SetInviteStatus(res.value, Shared.Protocol.FriendInviteStatus.None);
                SetOnlineState(res.value, Shared.Protocol.FriendOnlineStatus.RecentlyOnline);
            }
        }

        /// <summary>
        /// Only the host marks the rejecting friend; a member's screen ignores this push.
        /// </summary>
        private void OnGroupRejectInvite(Common.MetaGame.Error code, Shared.BinarySerializer.IDataStruct response)
        {
            if (code == Common.MetaGame.Error.OK)
            {
                var res = response as Shared.Protocol.ObjectValueLong;

                if (res == null)
                    return;
                if (IsGroupHolder)
                    SetInviteStatus(res.value, Shared.Protocol.FriendInviteStatus.Rejected);
            }
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// FIND_GAME push. A member's screen follows the host into game search as a non-owner.
        /// </summary>
        private void JoinGroupBattle(Common.MetaGame.Error code, Shared.BinarySerializer.IDataStruct response)
        {
            if (code == Common.MetaGame.Error.OK)
            {
                var context = new GameSearchContext();
                context.isPlayerGroupOwner = false;
                context.isPlayerInGroup = true;
                context.Type = Shared.Meta.BattleType.BATTLE_TYPE_COOP_ONLINE;

                _screenHolder.Reload(ScreenType.GameSearch, context);
            }
        }

        private void RegisterLocalHandlers()
        {
            // Every handler is registered with this screen as owner; RemoveLocalHandler passes the
            // same owner in Deactivate.
            _contextHolder.network.CommandHandler.RegisterLocalCommandHandler(Common.MetaGame.MetaCommand.PLAYER_OPERATION, (byte)Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_DISSOLVE, this, OnGroupDisolve);
            _contextHolder.network.CommandHandler.RegisterLocalCommandHandler(Common.MetaGame.MetaCommand.PLAYER_OPERATION, (byte)Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_LEAVE, this, OnGroupLeave);
            _contextHolder.network.CommandHandler.RegisterLocalCommandHandler(Common.MetaGame.MetaCommand.PLAYER_OPERATION, (byte)Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_KICK, this, OnGroupLeave);
            _contextHolder.network.CommandHandler.RegisterLocalCommandHandler(Common.MetaGame.MetaCommand.PLAYER_OPERATION, (byte)Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_CONFIRM_INVITE, this, OnGroupConfirmInvite);
            _contextHolder.network.CommandHandler.RegisterLocalCommandHandler(Common.MetaGame.MetaCommand.PLAYER_OPERATION, (byte)Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_REJECT_INVITE, this, OnGroupRejectInvite);
            _contextHolder.network.CommandHandler.RegisterLocalCommandHandler(Common.MetaGame.MetaCommand.GAME_OPERATION, (byte)Common.MetaGame.GameSubCommand.FIND_GAME, this, JoinGroupBattle);
        }

        private void RemoveLocalHandler()
        {
            _contextHolder.network.CommandHandler.RemoveLocalCommandHandlers(this, Common.MetaGame.MetaCommand.NONE, 0);
        }

        /// <summary>
        /// Wraps a player id in ObjectValueLong; invite and kick use this form.
        /// </summary>
        private void PlayerOperationRequest(Common.MetaGame.PlayerSubCommand subCommand, long playerId, Network.ClientMessage.responseHandler handler)
        {
            var data = new Shared.Protocol.ObjectValueLong();
            data.value = playerId;
            PlayerOperationRequest(subCommand, data, handler);
        }

        /// <summary>
        /// Data and handler both default to null; CloseState sends dissolve and leave with neither.
        /// </summary>
        private void PlayerOperationRequest(Common.MetaGame.PlayerSubCommand subCommand, Shared.BinarySerializer.IDataStruct data = null, Network.ClientMessage.responseHandler handler = null)
        {
            _contextHolder.network.SendQuery(Common.MetaGame.MetaCommand.PLAYER_OPERATION, (byte)subCommand, data, this).ResponseHandler(handler);
        }

        private void UpdateFriendsList()
        {
            UpdateOnlineState();
            _screenController.ReloadFriends();
        }

        private void UpdateFriendItem(int index)
        {
            UpdateOnlineState();
            _screenController.UpdateCellAtIndex(index);
        }

        /// <summary>
        /// Online, InAsyncBattle, RecentlyOnline and InSyncBattle count as online; Offline,
        /// Undefined, InGroup and any other status do not. For example, 5 friends with 2 Online and
        /// 1 InGroup produce the counter arguments (2, 5).
        /// </summary>
        private void UpdateOnlineState()
        {
            int onlineCount = 0;
            int friendsCount = _friends.Count;

            for (int index = 0; index < friendsCount; index++)
            {
                var info = _friends[index];
                switch (info.OnlineStatus)
                {
                    case Shared.Protocol.FriendOnlineStatus.Online:
                    case Shared.Protocol.FriendOnlineStatus.InAsyncBattle:
                    case Shared.Protocol.FriendOnlineStatus.RecentlyOnline:
                    case Shared.Protocol.FriendOnlineStatus.InSyncBattle:
                        {
                            ++onlineCount;
                        }
                        break;
                }
            }

            _screenController.UpdateOnlineCountLabel(
                string.Format(I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/online_counter_format"),
                              onlineCount,
                              friendsCount));
        }

        private void UpdateInviteStatusTimer()
        {
            UpdateInviteStatus(true);
        }

        /// <summary>
        /// Each refresh gets its own list, so _friends keeps showing the old data until the whole
        /// chain finishes.
        /// </summary>
        private void RequestFriends()
        {
            var targetList = new List<PartyMMCellData>();

            RequestFriendsRecursive(targetList);
        }

        /// <summary>
        /// Fetches one page and chains the next while pages come back full. With 32 friends the
        /// offsets are 0, 15 and 30, and the third page returns 2 &lt; 15 and completes. An exact
        /// multiple ends on a short or empty page. A failed page completes with what has been
        /// gathered so far, and offset and limit are cast to short.
        /// </summary>
        private void RequestFriendsRecursive(List<PartyMMCellData> targetList, int limit = 15, int offset = 0)
        {
            var request = new Shared.Protocol.FriendListPartRequest();
            request.type = Shared.Protocol.FriendListPartRequest.Type.All;
            request.offset = (short)offset;
            request.limit = (short)limit;

            PlayerOperationRequest(Common.MetaGame.PlayerSubCommand.FRIENDS, request,
                (msg) =>
                {
                    var response = msg.ResponseData as Shared.Protocol.FriendListPartResponce;

                    if (!msg.IsOk || response == null || response.friends == null)
                    {
                        RequestFriendsComplete(targetList);
                        return;
                    }

                    AppendFriendsInfo(targetList, response.friends);

                    if (response.friends.Length >= limit)
                    {
                        RequestFriendsRecursive(targetList, limit, offset + limit);
                    }
                    else
                    {
                        RequestFriendsComplete(targetList);
                    }
                }
           );
        }

        /// <summary>
        /// Replaces _friends with the gathered list, sorted by OnlineWeight and then by name. The
        /// new cell data is then given the statuses of any live invite timeouts. Cells are not
        /// refreshed one by one here because UpdateFriendsList reloads the whole view.
        /// </summary>
        private void RequestFriendsComplete(List<PartyMMCellData> targetList)
        {
            _friends.Clear();

            var orderedFriends = targetList.OrderBy(x => OnlineWeight(x.OnlineStatus)).ThenBy(x => x.Name);

            foreach (var friend in orderedFriends)
            {
                _friends.Add(friend);
            }
            targetList.Clear();

            UpdateInviteStatus(false);
            UpdateFriendsList();
        }

        /// <summary>
        /// Merges a page into the list. Ids already present are updated in place and nulled in the
        /// page array, and the rest are appended with invite status None. The caller's response
        /// array is modified. targetListLen is read before appending, so only entries from earlier
        /// pages are matched.
        /// </summary>
        private void AppendFriendsInfo(List<PartyMMCellData> targetList, Shared.Protocol.FriendInfo[] appendInfo)
        {
            if (appendInfo == null || appendInfo.Length == 0)
                return;

            int appendInfoLen = appendInfo.Length;
            int targetListLen = targetList.Count;

            for (int appendIndex = 0; appendIndex < appendInfoLen; appendIndex++)
            {
                var requestedInfo = appendInfo[appendIndex];
                for (int targetListIndex = 0; targetListIndex < targetListLen; targetListIndex++)
                {
                    var friendInfo = targetList[targetListIndex];

                    if (friendInfo.Id == requestedInfo.playerId)
                    {
                        friendInfo.UpdateFrom(requestedInfo);
                        appendInfo[appendIndex] = null;
                        break;
                    }
                }
            }

            for (int i = 0; i < appendInfoLen; i++)
            {
                var item = appendInfo[i];
                if (item == null)
                    continue;
                targetList.Add(PartyMMCellData.CreateFrom(item, Shared.Protocol.FriendInviteStatus.None));
            }
        }

        /// <summary>
        /// First drops expired timeouts, then sets each friend's status to its live timeout status
        /// or None. For example, Rejected set at 50 s has a drop time of 70, and the first tick at
        /// 70 or later removes the entry and returns the cell to None. Only the timer call redraws
        /// changed cells.
        /// </summary>
        private void UpdateInviteStatus(bool updateFriendSlots)
        {
            float curTime = Time.time;

            for (int i = 0; i < _friendStatusTimeouts.Count; )
            {
                var friendStatusTimeout = _friendStatusTimeouts[i];
                if (friendStatusTimeout.statusDropTime <= curTime)
                {
                    _friendStatusTimeouts.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            int friendsCount = _friends.Count;
            int friendTimeoutsCount = _friendStatusTimeouts.Count;

            for (int friendsIdx = 0; friendsIdx < friendsCount; friendsIdx++)
            {
                var friend = _friends[friendsIdx];

                Shared.Protocol.FriendInviteStatus inviteStatus = Shared.Protocol.FriendInviteStatus.None;

                for (int timeoutIdx = 0; timeoutIdx < friendTimeoutsCount; timeoutIdx++)
                {
                    var timeout = _friendStatusTimeouts[timeoutIdx];
                    if (timeout.playerId == friend.Id)
                    {
                        inviteStatus = timeout.inviteStatus;
                        break;
                    }
                }

                if (friend.InviteStatus != inviteStatus)
                {
                    friend.InviteStatus = inviteStatus;

                    if (updateFriendSlots)
                    {
                        _screenController.UpdateCellAtIndex(friendsIdx);
                    }
                }
            }
        }

        /// <summary>
        /// Lower weights sort first: Online 0, Undefined 1, in a battle 2, RecentlyOnline 3,
        /// InGroup 4. Any other status, such as Offline, gets 100 plus its enum value and so comes
        /// after every listed one.
        /// </summary>
        private int OnlineWeight(Shared.Protocol.FriendOnlineStatus status)
        {
            int weight = 0;
            switch (status)
            {
                case Shared.Protocol.FriendOnlineStatus.Online: weight = 0; break;
                case Shared.Protocol.FriendOnlineStatus.Undefined: weight = 1; break;
                case Shared.Protocol.FriendOnlineStatus.InSyncBattle:
                case Shared.Protocol.FriendOnlineStatus.InAsyncBattle: weight = 2; break;
                case Shared.Protocol.FriendOnlineStatus.RecentlyOnline: weight = 3; break;
                case Shared.Protocol.FriendOnlineStatus.InGroup: weight = 4; break;
                default: weight = ((int)status) + 100; break;
            }
            return weight;
        }

        #endregion

        /// <summary>
        /// Host only. The full check counts filled slots with the host included; pending invites do
        /// not take a slot, so more invites than free slots can be out at the same time.
        /// </summary>
        private void OnFriendInviteCallback(long playerID)
        {
            if (!IsGroupHolder)
                return;

            if (GetPartyMembersCount() >= MAX_PARTY_MEMBERS)
            {
                ShowWarningAlert(I2.Loc.ScriptLocalization.warnings.group_is_full_title,
                                 I2.Loc.ScriptLocalization.warnings.group_is_full_text);
                return;
            }

            PlayerOperationRequest(Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_INVITE, playerID,
                (msg) =>
                {
                    // Maps the reply to the friend cell. Not a friend or not online becomes
                    // Rejected, group full shows the friend as InGroup, CRITICAL_ERROR shows
                    // InSyncBattle, OK becomes Pending, and already invited shows RecentlyOnline.
                    // Anything else shows an error alert and Rejected.
                    switch (msg.ResponseState)
                    {
                        case Common.MetaGame.Error.FRIEND_GROUP_INVITE_NOT_A_FRIEND:
                        case Common.MetaGame.Error.FRIEND_GROUP_INVITE_NOT_ONLINE:
                            {
                                SetInviteStatus(playerID, Shared.Protocol.FriendInviteStatus.Rejected);
                            }
                            break;

                        case Common.MetaGame.Error.FRIEND_GROUP_INVITE_GROUP_IS_FULL:
                            SetOnlineState(playerID, Shared.Protocol.FriendOnlineStatus.InGroup);
                            break;
                        case Common.MetaGame.Error.CRITICAL_ERROR: //E_ERROR in response
                            SetOnlineState(playerID, Shared.Protocol.FriendOnlineStatus.InSyncBattle);
                            break;
                        case Common.MetaGame.Error.OK:
                            SetInviteStatus(playerID, Shared.Protocol.FriendInviteStatus.Pending);
                            break;
                        case Common.MetaGame.Error.FRIEND_GROUP_ALREADY_INVITED:
                            SetOnlineState(playerID, Shared.Protocol.FriendOnlineStatus.RecentlyOnline);
                            break;
                        default:
                            ShowErrorAlert(I2.Loc.ScriptLocalization.errors.cant_complete_request_text);
                            SetInviteStatus(playerID, Shared.Protocol.FriendInviteStatus.Rejected);
                            break;
                    }
                }
            );
        }

        /// <summary>
        /// Updates the matching friend cell and then its timeout. A player missing from _friends
        /// gets neither, so no expiry is tracked for them.
        /// </summary>
        private void SetInviteStatus(long playerID, Shared.Protocol.FriendInviteStatus status)
        {
            Shared.Protocol.FriendOnlineStatus onlineStatus = Shared.Protocol.FriendOnlineStatus.Offline;
            bool wasFound = false;

            int friendsCount = _friends.Count;
            for (int index = 0; index < friendsCount; index++)
            {
                var cellData = _friends[index];
                if (cellData.Id == playerID)
                {
                    onlineStatus = cellData.OnlineStatus;
                    cellData.InviteStatus = status;
                    UpdateFriendItem(index);
                    wasFound = true;
                    break;
                }
            }

            if (wasFound)
            {
                TrySetInviteTimeout(playerID, status, onlineStatus);
            }
        }

        /// <summary>
        /// None removes the player's entry if one exists. If there is none, it falls through to the
        /// default case and stores a None entry, which UpdateInviteStatus treats the same as no
        /// entry. Pending lasts 30 s for Online and 60 s for Undefined; for any other online status
        /// it stores nothing and leaves an older entry in place. Every other status lasts 20 s.
        /// </summary>
        private void TrySetInviteTimeout(long playerId, Shared.Protocol.FriendInviteStatus inviteStatus, Shared.Protocol.FriendOnlineStatus onlineStatus)
        {
            float timeoutTime;
            float curTime = Time.time;

            int bufferLength;

            if (inviteStatus == Shared.Protocol.FriendInviteStatus.None)
            {
                bufferLength = _friendStatusTimeouts.Count;
                for (int index = 0; index < bufferLength; index++)
                {
                    if (_friendStatusTimeouts[index].playerId == playerId)
                    {
                        _friendStatusTimeouts.RemoveAt(index);
                        return;
                    }
                }
            }

            switch (inviteStatus)
            {
                case Shared.Protocol.FriendInviteStatus.Pending:
                    if (onlineStatus == Shared.Protocol.FriendOnlineStatus.Online)
                    {
                        timeoutTime = CONFIRM_INVITE_ONLINE_TIMEOUT;
                    }
                    else if (onlineStatus == Shared.Protocol.FriendOnlineStatus.Undefined)
                    {
                        timeoutTime = CONFIRM_INVITE_OFFLINE_TIMEOUT;
                    }
                    else
                    {
                        return;
                    }
                    break;
                default:
                    timeoutTime = REJECT_INVITE_STATE_TIMEOUT;
                    break;
            }

            var statusTimeout = new PlayerInviteStatusTimeout();
            statusTimeout.playerId = playerId;
            statusTimeout.statusDropTime = timeoutTime + curTime;
            statusTimeout.inviteStatus = inviteStatus;

            bufferLength = _friendStatusTimeouts.Count;
            for (int index = 0; index < bufferLength; index++)
            {
                var item = _friendStatusTimeouts[index];
                if (item.playerId == statusTimeout.playerId)
                {
                    _friendStatusTimeouts[index] = statusTimeout;
                    return;
                }
            }

            _friendStatusTimeouts.Add(statusTimeout);
        }

        /// <summary>
        /// Changes only the displayed status of a loaded friend. Sorting is not redone until the
        /// next RequestFriendsComplete.
        /// </summary>
        private void SetOnlineState(long playerID, Shared.Protocol.FriendOnlineStatus status)
        {
            int friendsCount = _friends.Count;
            for (int index = 0; index < friendsCount; index++)
            {
                var cellData = _friends[index];
                if (cellData.Id == playerID)
                {
                    cellData.OnlineStatus = status;
                    UpdateFriendItem(index);
                    break;
                }
            }
        }

        /// <summary>
        /// Host only. The slot is cleared here when the kick succeeds.
        /// </summary>
        private void OnPartyMemberDiscardCallback(long playerID)
        {
            if (!IsGroupHolder)
                return;

            PlayerOperationRequest(Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_KICK, playerID,
                (msg) =>
                {
                    if (!msg.IsOk)
                    {
                        ShowErrorAlert(I2.Loc.ScriptLocalization.errors.cant_complete_request_text);
                    }
                    else
                    {
                        RemoveFromParty(playerID, Shared.Protocol.FriendInviteStatus.Rejected);
                    }
                }
            );
        }

        /// <summary>
        /// A missing id logs and stops. Otherwise the UI slot is cleared, the friend cell gets the
        /// given status, and the start button state is recomputed.
        /// </summary>
        private void RemoveFromParty(long playerID, Shared.Protocol.FriendInviteStatus status)
        {
            var memberSlot = RemovePartyMember(playerID);
            if (memberSlot < 0)
            {
                Log.e("Something strange!");
                return;
            }

            _screenController.ClearPartyMemberSlot(memberSlot);
            SetInviteStatus(playerID, status);

            UpdatePartyBattleState();
        }

        #region Party info

        /// <summary>
        /// The create reply is read as FriendsGroupInfo, the same as a group info reply. On
        /// failure, CloseState runs with _groupInited still false, so no leave request is sent.
        /// </summary>
        private void CreateParty()
        {
            PlayerOperationRequest(Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_CREATE, null,
                (msg) =>
                {
                    if (!msg.IsOk)
                    {
                        ShowErrorAlert(I2.Loc.ScriptLocalization.errors.cant_complete_request_text, CloseState);
                        return;
                    }

                    _groupInited = true;
                    FillGroupMembers(msg);
                }
            );
        }

        /// <summary>
        /// Reserves the slot first (-1 means first free), then finds display data: for the local
        /// player it is built locally, for a loaded friend it comes from _friends, and otherwise a
        /// FRIEND_GET_INFO query fetches it. If the reservation fails, AddMember later finds no
        /// slot and logs.
        /// </summary>
        private void TryAddPlayerToPartyList(int slot, long playerId)
        {
            SetPartyMemberToSlot(slot, playerId);

            if (playerId == 0)
                return;

            if (IsMe(playerId))
            {
                AddPartyMemberInfo(GetMe());
                return;
            }

            int bufferLength = _friends.Count;
            for (int index = 0; index < bufferLength; index++)
            {
                var friendInfo = _friends[index];
                if (friendInfo.Id == playerId)
                {
                    AddPartyMemberInfo(friendInfo);
                    return;
                }
            }

            // Kept so the reply can be checked against the id that was asked for.
            long requestPlayerId = playerId;
            var request = new Shared.Protocol.GetPlayerInfoRequest();
            request.players = new long[] { requestPlayerId };
            PlayerOperationRequest(Common.MetaGame.PlayerSubCommand.FRIEND_GET_INFO, request,
                (info) =>
                {
                    if (!info.IsOk)
                    {
                        ShowErrorAlert(I2.Loc.ScriptLocalization.errors.cant_complete_request_text);
                        return;
                    }

                    var response = info.ResponseData as Shared.Protocol.FriendListPartResponce;
                    int friendsLength = response.friends.Length;
                    if (friendsLength > 0 && response.friends[0].playerId == requestPlayerId)
                    {
                        AddPartyMemberInfo(response.friends[0]);
                    }
                }
            );
        }

        /// <summary>
        /// The position in the group array is used as the slot, so the first id is the host.
        /// IsGroupHolder is only ever set to true here, never back to false.
        /// </summary>
        private void FillGroupMembers(Network.ClientMessage msg)
        {
            var partyMembers = msg.ResponseData as Shared.Protocol.FriendsGroupInfo;
            if (partyMembers != null && partyMembers.group != null)
            {
                int groupLength = partyMembers.group.Length;
                for (int memberIndex = 0; memberIndex < groupLength; memberIndex++)
                {
                    long memberId = partyMembers.group[memberIndex];
                    if (memberIndex == 0 && IsMe(memberId))
                    {
                        IsGroupHolder = true;
                    }
                    TryAddPlayerToPartyList(memberIndex, memberId);
                }
            }
        }

        /// <summary>
        /// A reply of no group shows the group-not-found warning, and any other failure shows a
        /// generic error; both then close the screen.
        /// </summary>
        private void RequestPartyInfo()
        {
            PlayerOperationRequest(Common.MetaGame.PlayerSubCommand.FRIEND_GROUP_INFO, null,
                (msg) =>
                {
                    if (!msg.IsOk)
                    {
                        switch (msg.ResponseState)
                        {
                            case Common.MetaGame.Error.FRIEND_GROUP_INFO_EMPTY_NO_GROUP:
                                {
                                    ShowWarningAlert(I2.Loc.ScriptLocalization.warnings.group_not_found_title,
                                                     I2.Loc.ScriptLocalization.warnings.group_not_found_text,
                                                     CloseState);
                                }
                                break;
                            default:
                                {
                                    ShowErrorAlert(I2.Loc.ScriptLocalization.errors.cant_complete_request_text, CloseState);
                                }
                                break;
                        }
                        return;
                    }

                    _groupInited = true;
                    FillGroupMembers(msg);
                }
            );
        }

        private void ClearPartyMembers()
        {
            for (int index = 0; index < _partyMembers.Length; index++)
            {
                _partyMembers[index] = 0;
            }
        }

        /// <summary>
        /// Frees the first slot holding the id and returns its index, or -1 if there is none.
        /// </summary>
        private int RemovePartyMember(long playerId)
        {
            for (int index = 0; index < _partyMembers.Length; index++)
            {
                if (_partyMembers[index] == playerId)
                {
                    _partyMembers[index] = 0;
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// return index -1 if not found
        /// </summary>
        /// <param name="playerId"></param>
        /// <returns></returns>
        private int GetPartyMemberSlot(long playerId)
        {
            for (int index = 0; index < _partyMembers.Length; index++)
            {
                if (_partyMembers[index] == playerId)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// return actual index, -1 if failed
        /// </summary>
        private int SetPartyMemberToSlot(int slot, long playerId)
        {
            for (int index = 0; index < _partyMembers.Length; index++)
            {
                if (_partyMembers[index] == 0)
                {
                    if (index == slot || slot < 0)
                    {
                        _partyMembers[index] = playerId;
                        return index;
                    }
                }
            }
            return -1;
        }

        private int GetPartyMembersCount()
        {
            int count = 0;
            for (int index = 0; index < _partyMembers.Length; index++)
            {
                if (_partyMembers[index] != 0)
                {
                    ++count;
                }
            }
            return count;
        }

        /// <summary>
        /// Enabled only for a host with at least one other filled slot.
        /// </summary>
        private void UpdatePartyBattleState()
        {
            _screenController.SetStartBattleState(IsGroupHolder &&
                GetPartyMembersCount() > 1);
        }

        /// <summary>
        /// Id 0 never matches, because 0 marks an empty slot.
        /// </summary>
        private bool IsMe(long playerId)
        {
            return playerId != 0 &&
                    playerId == _contextHolder.playerData.PlayerID.Get();
        }

        /// <summary>
        /// Builds a minimal FriendInfo for the local player from player data; the avatar is not
        /// set.
        /// </summary>
        private Shared.Protocol.FriendInfo GetMe()
        {
            var info = new Shared.Protocol.FriendInfo();
            info.playerId = _contextHolder.playerData.PlayerID.Get();
            info.name = _contextHolder.playerData.CommonData.Get().PlayerName;
            info.relationship = Shared.Protocol.FriendRequestStatus.Confirmed;
            return info;
        }

        private void AddPartyMemberInfo(Shared.Protocol.FriendInfo playerInfo)
        {
            var memberInfo = new PartyMemberInfo();
            memberInfo.name = playerInfo.name;
            memberInfo.playerID = playerInfo.playerId;
            memberInfo.iconPath = playerInfo.avatar;

            AddMember(memberInfo);
        }

        private void AddPartyMemberInfo(PartyMMCellData playerInfo)
        {
            var memberInfo = new PartyMemberInfo();
            memberInfo.name = playerInfo.Name;
            memberInfo.playerID = playerInfo.Id;
            memberInfo.iconPath = playerInfo.AvatarPath;

            AddMember(memberInfo);
        }

        /// <summary>
        /// The player must already hold a slot through SetPartyMemberToSlot; slot 0 is shown as
        /// host.
        /// </summary>
        private void AddMember(PartyMemberInfo info)
        {
            int index = GetPartyMemberSlot(info.playerID);
            if (index < 0)
            {
                Log.e("Katastrofa!!!");
                return;
            }

            info.isHost = index == 0;
            _screenController.SetPartyMemberSlot(index, info);
            UpdatePartyBattleState();
        }

        #endregion

        #region Temp - debug data

        /// <summary>
        /// Builds friendsCount fake entries with ids from 1000 upward, random online and
        /// relationship values drawn from the first enum values, and random names.
        /// </summary>
        private static List<PartyMMCellData> GetTempFriends(int friendsCount)
        {
            var resultFriendsList = new List<PartyMMCellData>();
            long friendStartId = 1000;
            System.Random random = new System.Random();

            for (int i = 0; i < friendsCount; ++i)
            {
                var tmpData = new PartyMMCellData();
                tmpData.Level = 1;
                tmpData.InviteStatus = Shared.Protocol.FriendInviteStatus.None;
                tmpData.OnlineStatus = (Shared.Protocol.FriendOnlineStatus)(byte)random.Next(6);
                tmpData.Relationship = (Shared.Protocol.FriendRequestStatus)(short)random.Next(4);

                tmpData.Name = string.Format("{0}_{1}", "TestName", random.Next(100));

                var newTmpData = PartyMMCellData.CreateFrom(tmpData);
                newTmpData.Id = friendStartId + i;
                resultFriendsList.Add(newTmpData);
            }

            return resultFriendsList;
        }

        #endregion
    }
}
