/*
 * Displays one party member slot, either empty or filled with a name, an avatar and a status icon.
 * UpdateSlot fills it from a PartyMemberInfo, ResetSlot returns it to the empty state, and a
 * player ID of -1 marks it empty. The status icon depends on two flags: whether this member leads
 * the party, and whether IsPlayerHost is set. Those flags also decide whether the discard button
 * is live; when it is, clicking it raises OnButtonDiscardClicked with the member's ID.
 */
using System;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;


public class GUIPartyMemberSlot : View
{
    [SerializeField] private TextMeshProUGUI _lblPlayerName;
    [Header("Full slot")]
    [SerializeField] private GameObject _objFullSlot;
    [SerializeField] private Image _imgPlayerAvatar;
    [SerializeField] private UIButtonView _btnDiscardPartyMember;
    [SerializeField] private Image _imgPartyMemberStatus;
    [SerializeField] private Sprite _hostIcon;
    [SerializeField] private Sprite _discardIcon;
    [SerializeField][Header("Empty slot")] private GameObject _objEmptySlot;

    /// <summary>
    /// -1 means no member; IsSlotEmpty and ResetSlot both rely on this value.
    /// </summary>
    private long _playerID = -1;

    private bool _isPlayerHost;
    private bool _isPartyLeader;

    public bool IsPlayerHost { get { return _isPlayerHost; } set { _isPlayerHost = value; UpdatePartyStatusIcon(); } }

    public Action<long> OnButtonDiscardClicked = delegate { };

    public bool IsContainPlayerWithID(long id)
    {
        return id == _playerID;
    }

    public bool IsSlotEmpty()
    {
        return _playerID == -1;
    }

    public void ResetSlot()
    {
        _playerID = -1;
        _lblPlayerName.SetText(string.Empty);

        _objFullSlot.SetActive(false);
        _objEmptySlot.SetActive(true);

        _btnDiscardPartyMember.Command.Clicked -= OnButtonDiscardClick;
        // Replacing the delegate drops every listener attached by outside code, so those listeners
        // must subscribe again after the slot is refilled.
        OnButtonDiscardClicked = delegate { };
    }

    public void UpdateSlot(PartyMemberInfo info)
    {
        _playerID = info.playerID;
        _isPartyLeader = info.isHost;

        _lblPlayerName.SetText(info.name);

        // If the path is empty or the load returns null, the previous avatar sprite stays in
        // place.
        if (!string.IsNullOrEmpty(info.iconPath))
        {
            Sprite sprite = Client.ResourceSystem.Instance.LoadAsset<Sprite>(info.iconPath);
            if (sprite != null)
            {
                _imgPlayerAvatar.sprite = sprite;
            }
        }

        _objEmptySlot.SetActive(false);
        _objFullSlot.SetActive(true);

        UpdatePartyStatusIcon();
    }

    void UpdatePartyStatusIcon()
    {
        _btnDiscardPartyMember.Enable = false;
        _imgPartyMemberStatus.enabled = true;

        if (_isPartyLeader)
        {
            _imgPartyMemberStatus.sprite = _hostIcon;
        }
        else if (_isPlayerHost)
        {
            _btnDiscardPartyMember.Enable = true;
            _imgPartyMemberStatus.sprite = _discardIcon;
            // Removing before adding keeps a single handler, even though this runs on every
            // UpdateSlot call and every IsPlayerHost change.
            _btnDiscardPartyMember.Command.Clicked -= OnButtonDiscardClick;
            _btnDiscardPartyMember.Command.Clicked += OnButtonDiscardClick;
        }
        else
        {
            _imgPartyMemberStatus.enabled = false;
        }
    }

    void OnButtonDiscardClick(View button)
    {
        OnButtonDiscardClicked.Invoke(_playerID);
    }
}
