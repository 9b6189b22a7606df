/*
 * Invitation popup view that shows localized inviter text and avatar and raises accept or reject
 * events when its buttons are clicked. Show unlocks the buttons and subscribes their handlers.
 * Hide unsubscribes them and removes every listener from both events, so listeners added through
 * the Add methods last only until the next Hide. LockButtons disables both buttons.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class GUIPartyMatchmakingInvitationScreenView : UISystem.View
{
    [SerializeField] TextMeshProUGUI _lblInvite = null;
    [SerializeField] Image _imgInviterAvatar = null;

    [SerializeField] UISystem.UIButtonView _btnAccept = null;
    [SerializeField] UISystem.UIButtonView _btnReject = null;

    /// <summary>
    /// Listeners added by callers are kept here and invoked from the button handlers below.
    /// </summary>
    UnityEvent _onClickButtonAccept = new UnityEvent();
    UnityEvent _onClickButtonNo = new UnityEvent();

    public override void Show(int priority)
    {
        base.Show(priority);

        UnLockButtons();

        _btnAccept.Command.Clicked += OnButtonAcceptClicked;
        _btnReject.Command.Clicked += OnButtonRejectClicked;
    }

    public override void Hide()
    {
        _btnAccept.Command.Clicked -= OnButtonAcceptClicked;
        _btnReject.Command.Clicked -= OnButtonRejectClicked;

		// Removes the controller's listeners as well, so a view shown again needs fresh listeners.
		_onClickButtonAccept.RemoveAllListeners();
		_onClickButtonNo.RemoveAllListeners();

        base.Hide();
    }

    public void SetInviterName(string name)
    {
        string locStr = I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/invite_screen_text");
        // The inviter name fills the first placeholder of the localized text.
        _lblInvite.text = string.Format(locStr, name);
    }

    public void SetInviterAvatarPath(string path)
    {
        // A missing path, or a sprite that fails to load, leaves the current avatar unchanged.
        if (string.IsNullOrEmpty(path)) return;

        var avatar = Client.ResourceSystem.Instance.LoadAsset<Sprite>(path);
        if (avatar != null)
        {
            _imgInviterAvatar.sprite = avatar;
        }
    }

    public void AddAcceptListener(UnityAction acceptListener)
    {
        _onClickButtonAccept.AddListener(acceptListener);
    }

    public void RemoveAcceptListener(UnityAction acceptListener)
    {
        _onClickButtonAccept.RemoveListener(acceptListener);
    }

    public void AddRejectListener(UnityAction rejectListener)
    {
        _onClickButtonNo.AddListener(rejectListener);
    }

    public void RemoveRejectListener(UnityAction rejectListener)
    {
        _onClickButtonNo.RemoveListener(rejectListener);
    }

    void OnButtonAcceptClicked(UISystem.View button)
    {
        _onClickButtonAccept.Invoke();
    }

    void OnButtonRejectClicked(UISystem.View button)
    {
        _onClickButtonNo.Invoke();
    }

    public void LockButtons()
    {
        _btnAccept.Enable = false;
        _btnReject.Enable = false;
    }

    /// <summary>
    /// Show calls this, so buttons locked after a choice become usable again on the next show.
    /// </summary>
    public void UnLockButtons()
    {
        _btnAccept.Enable = true;
        _btnReject.Enable = true;
    }
}
