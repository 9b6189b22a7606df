using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UISystem;
using Client.UI;


/// <summary>
/// One row of a friends list, showing avatar, name, level, online status and request buttons based
/// on FriendData and the cell state.
/// </summary>
public class FriendCell : UIScrollViewCell
{
    #region Main section

    [Header("Main section")]

    [SerializeField]
    private Image _imgCellBG;
    [SerializeField]
    private Image _imgPlayerAvatar;
    [SerializeField]
    private Image _imgPlayerStatus;

    [SerializeField]
    private TextMeshProUGUI _lblPlayerName;
    [SerializeField]
    private TextMeshProUGUI _lblPlayerLevel;
    [SerializeField]
    private TextMeshProUGUI _lblPlayerStatus;

    #endregion

    #region Functional section

    [Header("Functional section")]

    [SerializeField]
    private TextMeshProUGUI _lblRequestStatus;

    [SerializeField]
    private UIButtonView _btnAccept;
    [SerializeField]
    private UIButtonView _btnDelete;
    [SerializeField]
    private UIButtonView _btnInvite;

    #endregion

    #region BG colors

    [Header("BG colors")]

    [SerializeField]
    private Color _clrRequestBG;
    [SerializeField]
    private Color _clrOnlineBG;
    [SerializeField]
    private Color _clrOfflineBG;

    #endregion

    #region Status colors

    [Header("Status colors")]

    [SerializeField]
    private Color _clrStatusOnline;
    [SerializeField]
    private Color _clrStatusInGame;
    [SerializeField]
    private Color _clrStatusOffline;

    #endregion

    #region Label colors

    [Header("Label colors")]

    [SerializeField]
    private Color _clrNameOnline;
    [SerializeField]
    private Color _clrNameOffline;


    #endregion

    private FriendData _data;
    private FriendCellState _state;

    public IFriendCellDelegate Delegate { get; set; }

    public FriendCellState State
    {
        get
        {
            return _state;
        }

        set
        {
            // Setting the state immediately refreshes the buttons, so it needs _data to be set
            // first when the state is Full.
            _state = value;
            UpdateCellState();
        }
    }

    #region Overrides

    public override void Show(int priority)
    {
        base.Show(priority);

        // Button handlers live only between Show and Hide; each Show must be paired with a Hide or
        // the clicks will fire more than once.
        _btnAccept.Command.Clicked += OnButtonAcceptClick;
        _btnInvite.Command.Clicked += OnButtonInviteClick;
        _btnDelete.Command.Clicked += OnButtonDeleteClick;
    }

    public override void Hide()
    {
        // Clearing the delegate on hide means a recycled cell cannot report to the old owner; the
        // scroll view assigns it again when the cell shows.
        Delegate = null;

        _btnAccept.Command.Clicked -= OnButtonAcceptClick;
        _btnInvite.Command.Clicked -= OnButtonInviteClick;
        _btnDelete.Command.Clicked -= OnButtonDeleteClick;
        
        base.Hide();
    }

    #endregion

    #region Callbacks

    private void OnButtonAcceptClick(View button)
    {
        if (Delegate != null)
            Delegate.OnButtonAcceptClicked(_data);
    }

    private void OnButtonInviteClick(View button)
    {
        if (Delegate != null)
            Delegate.OnButtonInviteClicked(_data);
    }

    private void OnButtonDeleteClick(View button)
    {
        // The delete button reports as decline, which the friends list treats as removal.
        if (Delegate != null)
            Delegate.OnButtonDeclineClicked(_data);
    }

    #endregion

    #region Public API

    public void UpdateCellData(FriendData incomData)
    {
        _data = incomData;

        // A null path keeps the sprite already shown, as does an asset that fails to load, so a
        // recycled cell may keep the previous player's avatar.
        if (incomData.AvatarPath != null)
        {
            var avatar = Client.ResourceSystem.Instance.LoadAsset<Sprite>(incomData.AvatarPath);

            if (avatar != null)
                _imgPlayerAvatar.sprite = avatar;
        }

        _lblPlayerName.SetText(incomData.Name);
        // The localized format string takes the level as {0}.
        _lblPlayerLevel.SetText(string.Format(I2.Loc.ScriptLocalization.Get("friends_screen/friend_level_format"), incomData.Level));

        // Sets the buttons for Full mode first; UpdateCellState at the end then applies the
        // current state, so Invite mode wins.
        UpdateFullStateCell();

        switch (incomData.OnlineStatus)
        {
            // Background color is the same for every status: a row with any relationship other
            // than Confirmed uses the request color over the online or offline color.
            case Shared.Protocol.FriendOnlineStatus.Online:
                {
                    if (incomData.Relationship == Shared.Protocol.FriendRequestStatus.Confirmed)
                        _imgCellBG.color = _clrOnlineBG;
                    else
                        _imgCellBG.color = _clrRequestBG;

                    _lblPlayerName.color = _clrNameOnline;
                    _lblPlayerLevel.color = _clrNameOnline;
                    _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("friends_screen/online_status"));
                    _lblPlayerStatus.color = _clrStatusOnline;
                    _imgPlayerStatus.color = _clrStatusOnline;
                }
                break;
            case Shared.Protocol.FriendOnlineStatus.InGroup:
                {
                    if (incomData.Relationship == Shared.Protocol.FriendRequestStatus.Confirmed)
                        _imgCellBG.color = _clrOnlineBG;
                    else
                        _imgCellBG.color = _clrRequestBG;

                    _lblPlayerName.color = _clrNameOnline;
                    _lblPlayerLevel.color = _clrNameOnline;
                    _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("friends_screen/in_group_status"));
                    _lblPlayerStatus.color = _clrStatusInGame;
                    _imgPlayerStatus.color = _clrStatusInGame;
                }
                break;
            // Finding a game and being in battle share one label and the in-game color.
            case Shared.Protocol.FriendOnlineStatus.InAsyncBattle:
            case Shared.Protocol.FriendOnlineStatus.InSyncBattle:
                {
                    if (incomData.Relationship == Shared.Protocol.FriendRequestStatus.Confirmed)
                        _imgCellBG.color = _clrOnlineBG;
                    else
                        _imgCellBG.color = _clrRequestBG;

                    _lblPlayerName.color = _clrNameOnline;
                    _lblPlayerLevel.color = _clrNameOnline;
                    _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("friends_screen/in_battle_status"));
                    _lblPlayerStatus.color = _clrStatusInGame;
                    _imgPlayerStatus.color = _clrStatusInGame;
                }
                break;
            // Away is drawn with the offline colors but gets its own label.
            case Shared.Protocol.FriendOnlineStatus.RecentlyOnline:
                {
                    if (incomData.Relationship == Shared.Protocol.FriendRequestStatus.Confirmed)
                        _imgCellBG.color = _clrOfflineBG;
                    else
                        _imgCellBG.color = _clrRequestBG;

                    _lblPlayerName.color = _clrNameOffline;
                    _lblPlayerLevel.color = _clrNameOffline;
                    _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("friends_screen/away_status"));
                    _lblPlayerStatus.color = _clrStatusOffline;
                    _imgPlayerStatus.color = _clrStatusOffline;
                }
                break;
            case Shared.Protocol.FriendOnlineStatus.Offline:
                {
                    if (incomData.Relationship == Shared.Protocol.FriendRequestStatus.Confirmed)
                        _imgCellBG.color = _clrOfflineBG;
                    else
                        _imgCellBG.color = _clrRequestBG;

                    _lblPlayerName.color = _clrNameOffline;
                    _lblPlayerLevel.color = _clrNameOffline;
                    _lblPlayerStatus.SetText(I2.Loc.ScriptLocalization.Get("friends_screen/offline_status"));
                    _lblPlayerStatus.color = _clrStatusOffline;
                    _imgPlayerStatus.color = _clrStatusOffline;
                }
                break;
        }

        // Must run after _data is assigned, because Full state reads the relationship from it.
        UpdateCellState();
    }

    #endregion

    #region Private

    /// <summary>
    /// Only Full and Invite are handled; any other state leaves the buttons as they are.
    /// </summary>
    private void UpdateCellState()
    {
        switch (_state)
        {
            case FriendCellState.Full:
                UpdateFullStateCell();
                break;
            case FriendCellState.Invite:
                _lblRequestStatus.SetText(string.Empty);
                _btnAccept.gameObject.SetActive(false);
                _btnInvite.gameObject.SetActive(true);
                _btnDelete.gameObject.SetActive(false);
                break;
        }
    }

    /// <summary>
    /// Sets the request label and visible buttons from the relationship; _data must not be null.
    /// </summary>
    private void UpdateFullStateCell()
    {
        switch (_data.Relationship)
        {
            case Shared.Protocol.FriendRequestStatus.Confirmed:
                _lblRequestStatus.SetText(string.Empty);
                _btnAccept.gameObject.SetActive(false);
                _btnInvite.gameObject.SetActive(false);
                _btnDelete.gameObject.SetActive(true);
                break;
            // A request the player received shows accept and the confirm text; a request the
            // player sent only waits for the answer.
            case Shared.Protocol.FriendRequestStatus.Incoming:
                _lblRequestStatus.SetText(I2.Loc.ScriptLocalization.Get("friends_screen/confirm_friend_request_status"));
                _btnAccept.gameObject.SetActive(true);
                _btnInvite.gameObject.SetActive(false);
                _btnDelete.gameObject.SetActive(true);
                break;
            case Shared.Protocol.FriendRequestStatus.Outgoing:
                _lblRequestStatus.SetText(I2.Loc.ScriptLocalization.Get("friends_screen/waiting_for_answer_status"));
                _btnAccept.gameObject.SetActive(false);
                _btnInvite.gameObject.SetActive(false);
                _btnDelete.gameObject.SetActive(true);
                break;
            case Shared.Protocol.FriendRequestStatus.Undefined:
                _lblRequestStatus.SetText(string.Empty);
                _btnAccept.gameObject.SetActive(false);
                _btnInvite.gameObject.SetActive(true);
                _btnDelete.gameObject.SetActive(false);
                break;
            // An unknown relationship hides all buttons and the request text.
            default:
                _lblRequestStatus.SetText(string.Empty);
                _btnAccept.gameObject.SetActive(false);
                _btnInvite.gameObject.SetActive(false);
                _btnDelete.gameObject.SetActive(false);
                break;
        }
    }

    #endregion
}
