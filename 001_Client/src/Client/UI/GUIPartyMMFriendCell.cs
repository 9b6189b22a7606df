/*
 * Renders one friend row in the party matchmaking list and reports invite clicks by player id.
 * UpdateCellData copies id, avatar, name and level from PartyMMCellData and colors the row by
 * online status. A pending or rejected invite then overrides the status text and colors. The
 * invite button is shown only when the local player is host and the friend can be invited.
 * IsPlayerHost and UpdateCellData both recompute that visibility, so either may be set first. Show
 * subscribes the click handler and Hide removes it.
 */
using UISystem;
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Shared.Protocol;

namespace Client.UI
{
    public class GUIPartyMMFriendCell : UIScrollViewCell
    {
		[SerializeField] [Header("Main section")] Image _imgCellBG = null;
		[SerializeField] Image _imgPlayerAvatar = null;
		[SerializeField] TextMeshProUGUI _lblPlayerName = null;
        [SerializeField] TextMeshProUGUI _lblPlayerLevel = null;

		[SerializeField] TextMeshProUGUI _lblPlayerStatus = null;
		[SerializeField] Image _imgPlayerStatus = null;

		[SerializeField] UIButtonView _btnInvite = null;

        [SerializeField] [Header("Colors BG")] Color _clrOnlineBG;
        [SerializeField] Color _clrOfflineBG;

        [SerializeField] [Header("Status colors")] Color _clrStatusOnline;
        [SerializeField] Color _clrStatusInGame;
        [SerializeField] Color _clrStatusPending;
        [SerializeField] Color _clrStatusOffline;

        [SerializeField] [Header("Label colors")] Color _clrNameOnline;
        [SerializeField] Color _clrNameOffline;

        /// <summary>
        /// Starts as a no-op so an invite click never invokes null; the scroll view replaces it
        /// with its own callback when the cell is about to show.
        /// </summary>
        public Action<long> OnButtonInviteClicked = (a) => {};

        bool _isPlayerHost;
        /// <summary>
        /// Id of the friend from the last UpdateCellData call; it is the value sent with an invite
        /// click.
        /// </summary>
        long _playerID;

        public bool IsPlayerHost
        {
            get
            {
                return _isPlayerHost;
            }

            set
            {
                _isPlayerHost = value;
                // Reuses the Enable value computed by the last UpdateCellData, so turning host on
                // alone does not reveal the button for a friend who cannot be invited.
                _btnInvite.gameObject.SetActive(_isPlayerHost && _btnInvite.Enable);
            }
        }

        public override void Show(int priority)
        {
            base.Show(priority);
            // Removing before adding keeps exactly one subscription even if Show runs twice
            // without a Hide in between.
            _btnInvite.Command.Clicked -= OnButtonInviteClick;
            _btnInvite.Command.Clicked += OnButtonInviteClick;
        }

        public override void Hide()
        {
            _btnInvite.Command.Clicked -= OnButtonInviteClick;
            base.Hide();
        }

        public void UpdateCellData(PartyMMCellData data)
        {
            _playerID = data.Id;

            // With an empty path, or a sprite that fails to load, the image keeps whatever sprite
            // it already had.
            if (!string.IsNullOrEmpty(data.AvatarPath))
            {
                Sprite avatar = ResourceSystem.Instance.LoadAsset<Sprite>(data.AvatarPath);
                if(avatar != null)
                {
                    _imgPlayerAvatar.sprite = avatar;
                }
            }

            _lblPlayerName.SetText(data.Name);
            // The localized format string receives the level as its first argument.
            _lblPlayerLevel.SetText(string.Format(I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/player_level_format"), data.Level));

            // Background and name colors are set only in this switch, so a status with no case
            // here leaves the previous colors in place.
            switch (data.OnlineStatus)
            {
                case FriendOnlineStatus.Online:
                    _imgCellBG.color = _clrOnlineBG;
                    _lblPlayerName.color = _clrNameOnline;
                    _lblPlayerLevel.color = _clrNameOnline;

                    _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/player_status_online"));
                    _lblPlayerStatus.color = _clrStatusOnline;
                    _imgPlayerStatus.color = _clrStatusOnline;
                    break;

                case FriendOnlineStatus.InGroup:
                    _imgCellBG.color = _clrOnlineBG;
                    _lblPlayerName.color = _clrNameOnline;
                    _lblPlayerLevel.color = _clrNameOnline;

                    _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/player_status_in_group"));
                    _lblPlayerStatus.color = _clrStatusInGame;
                    _imgPlayerStatus.color = _clrStatusInGame;
                    break;

                // Both battle kinds share one status text and the in-game color.
                case FriendOnlineStatus.InSyncBattle:
                case FriendOnlineStatus.InAsyncBattle:
                    _imgCellBG.color = _clrOnlineBG;
                    _lblPlayerName.color = _clrNameOnline;
                    _lblPlayerLevel.color = _clrNameOnline;

                    _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/player_status_in_battle"));
                    _lblPlayerStatus.color = _clrStatusInGame;
                    _imgPlayerStatus.color = _clrStatusInGame;
			        break;

                // Recently online friends keep the online background and name colors but get the
                // away text and the pending color.
                case FriendOnlineStatus.RecentlyOnline:
			        _imgCellBG.color = _clrOnlineBG;
			        _lblPlayerName.color = _clrNameOnline;
                    _lblPlayerLevel.color = _clrNameOnline;

			        _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/player_status_away"));
			        _lblPlayerStatus.color = _clrStatusPending;
			        _imgPlayerStatus.color = _clrStatusPending;
			        break;

			    case FriendOnlineStatus.Offline:
			        _imgCellBG.color = _clrOfflineBG;
			        _lblPlayerName.color = _clrNameOffline;
                    _lblPlayerLevel.color = _clrNameOffline;

			        _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/player_status_offline"));
			        _lblPlayerStatus.color = _clrStatusOffline;
			        _imgPlayerStatus.color = _clrStatusOffline;
			        break;
            }

            // Runs after the online-status switch so that a pending or rejected invite replaces
            // the status label and icon color. The background and name colors still follow online
            // status. With None, nothing here changes.
            switch (data.InviteStatus)
            {
                case FriendInviteStatus.Pending:
                    _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/player_status_pending"));
                    _lblPlayerStatus.color = _clrStatusPending;
                    _imgPlayerStatus.color = _clrStatusPending;
                    break;

                case FriendInviteStatus.Rejected:
                    _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/player_status_rejected"));
                    _lblPlayerStatus.color = _clrStatusInGame;
                    _imgPlayerStatus.color = _clrStatusInGame;
                    break;
            }

            // Example: an Online friend with invite status None while the local player is host
            // gives Enable true and a visible button. The same friend InGroup gives false and the
            // button is hidden.
            _btnInvite.Enable = UpdateInviteBtnState(data);
            _btnInvite.gameObject.SetActive(IsPlayerHost && _btnInvite.Enable);
        }

        /// <summary>
        /// True only when no invite is outstanding or answered and the friend is Online or
        /// RecentlyOnline. Offline with None gives false, and Online with Pending gives false.
        /// </summary>
        bool UpdateInviteBtnState(PartyMMCellData cellData)
        {
            return cellData.InviteStatus == FriendInviteStatus.None &&
                (cellData.OnlineStatus == FriendOnlineStatus.Online || cellData.OnlineStatus == FriendOnlineStatus.RecentlyOnline);
        }

        /// <summary>
        /// The clicked button argument is ignored; only the stored friend id is reported.
        /// </summary>
        void OnButtonInviteClick(View button)
        {
            OnButtonInviteClicked.Invoke(_playerID);
        }
    }
}
