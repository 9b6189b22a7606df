/*
 * Implements the general popup: a title with a highlight and a split top border, a message, an
 * optional icon, and up to three buttons (accept, cancel, discard). Layout is recomputed in two
 * places. UpdateButtonSlot sizes the button slot from _btnCount, and the UpdateBorders coroutine
 * fits the top borders and highlight around the title after it renders. Callbacks are kept as
 * non-null delegates and wired to the buttons in Show. Hide clears everything, so each showing
 * must configure its buttons again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Client;
using DG.Tweening;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

public class GUIPopupView : View
{
    /// <summary>
    /// These are layout constants for UpdateButtonSlot. The slot edge starts at this offset and
    /// moves left by one button width per active button.
    /// </summary>
    private const float INITIAL_BUTTON_OFFSET = 56f;
    private const float BUTTON_WIDTH = 328f;

    [Header("Back")]
    [SerializeField] RectTransform _rtLeftButtonSlot;
    [SerializeField] RectTransform _rtLeftBorder;
    [SerializeField] GameObject _objBorderWithButtonSlot;
    [SerializeField] GameObject _objFullBorder;

    [Header("Buttons")]
    [SerializeField] RectTransform _rtButtonContent;

    [SerializeField] TextMeshProUGUI _lblAcceptButton;
    [SerializeField] UIButtonView _btnAccept;
    [SerializeField] TextMeshProUGUI _lblCancelButton;
    [SerializeField] UIButtonView _btnCancel;
    [SerializeField] TextMeshProUGUI _lblDiscardButton;
    [SerializeField] UIButtonView _btnDiscard;

    [Header("Title")]
    [SerializeField] TextMeshProUGUI _lblTitle;
    [SerializeField] float _titleBorderOffset;
    [SerializeField] RectTransform _rtCompactTitlePosition;
    [SerializeField] Image _imgTitleHightlight;
    [SerializeField] Image _imgTopLeftBorder;
    [SerializeField] Image _imgTopRightBorder;

    [Header("Content")]
    [SerializeField] TextMeshProUGUI _lblMessage;
    [SerializeField] Image _imgIcon;

    /// <summary>
    /// Never null: the setters replace null with an empty delegate, so the click handlers can call
    /// these directly.
    /// </summary>
    private Action _onAcceptCallback = delegate { };
    private Action _onDiscardCallback = delegate { };
    private Action _onCancelCallback = delegate { };

    private bool _showButtonSlot;
    private bool _isCompactTitle;

    /// <summary>
    /// Counts the active buttons. It must match the active button objects, because UpdateButtonSlot
    /// sizes the slot from it.
    /// </summary>
    private int _btnCount = 0;
    /// <summary>
    /// Holds the top-left border width captured in Awake. It is the base for every later border
    /// calculation.
    /// </summary>
    private float _topLeftBorderInitialWidth = 0f;

    public bool ShowButtonSlot
    {
        get
        {
            return _showButtonSlot;
        }
        set
        {
            _showButtonSlot = value;
            UpdateButtonSlot();
        }
    }

    /// <summary>
    /// Records the border width before any resize changes it, then lays out once from the prefab's
    /// initial state.
    /// </summary>
    private void Awake()
    {
        _topLeftBorderInitialWidth = _imgTopLeftBorder.rectTransform.rect.size.x;

        StartCoroutine(UpdateBorders());
        UpdateButtonSlot();
    }

    public override void Show(int priority)
    {
        base.Show(priority);
        _btnAccept.Command.Clicked += HandeButtonAcceptClick;
        _btnCancel.Command.Clicked += HandleButtonCancelClick;
        _btnDiscard.Command.Clicked += HandleButtonDiscardClick;
        // Coroutines can't start on an inactive object, hence this check and the same check before
        // the other UpdateBorders calls.
        if(gameObject.activeSelf)
        {
            StartCoroutine(UpdateBorders());
        }
    }

    public override void Hide()
    {
        _btnAccept.Command.Clicked -= HandeButtonAcceptClick;
        _btnCancel.Command.Clicked -= HandleButtonCancelClick;
        _btnDiscard.Command.Clicked -= HandleButtonDiscardClick;

        // Hides every button, drops the callbacks and zeroes the count, so a reopened popup shows
        // no buttons until it is set up again.
        _btnAccept.gameObject.SetActive(false);
        _btnCancel.gameObject.SetActive(false);
        _btnDiscard.gameObject.SetActive(false);

        _onAcceptCallback = delegate { };
        _onDiscardCallback = delegate { };
        _onCancelCallback = delegate { };

        _btnCount = 0;

        base.Hide();
    }

    public void Setup(string title, string message, Sprite icon = null)
    {
        // The icon is hidden up front, so a call without an icon removes one left by an earlier
        // call.
        _imgIcon.gameObject.SetActive(false);
        if (!string.IsNullOrEmpty(title))
        {
            _lblTitle.text = title;
            if (gameObject.activeSelf)
            {
                StartCoroutine(UpdateBorders());
            }
        }

        if (!string.IsNullOrEmpty(message))
        {
            _lblMessage.text = message;
        }

        if(icon != null)
        {
            _imgIcon.sprite = icon;
            _imgIcon.gameObject.SetActive(true);
        }
    }

    public void SetTitleHighlightColor(Color c)
    {
        _imgTitleHightlight.color = c;
    }

    /// <summary>
    /// Rebuilds the button set from scratch; an empty label leaves that button hidden and
    /// uncounted. Example: passing only accept and cancel labels gives a _btnCount of 2.
    /// </summary>
    public void SetupButtons(string acceptButton = "", Action acceptCallback = null, string cancelButton = "", Action cancelCallback = null, string discardButton = "", Action discardCallback = null)
    {
        _btnCount = 0;
        _btnAccept.gameObject.SetActive(false);
        _btnCancel.gameObject.SetActive(false);
        _btnDiscard.gameObject.SetActive(false);

        if (!string.IsNullOrEmpty(acceptButton))
        {
            _lblAcceptButton.text = acceptButton;
            _btnAccept.gameObject.SetActive(true);
            _btnCount++;
        }
        if (!string.IsNullOrEmpty(cancelButton))
        {
            _lblCancelButton.text = cancelButton;
            _btnCancel.gameObject.SetActive(true);
            _btnCount++;
        }
        if (!string.IsNullOrEmpty(discardButton))
        {
            _lblDiscardButton.text = discardButton;
            _btnDiscard.gameObject.SetActive(true);
            _btnCount++;
        }

        _onAcceptCallback = acceptCallback == null ? delegate { } : acceptCallback;
        _onCancelCallback = cancelCallback == null ? delegate { } : cancelCallback;
        _onDiscardCallback = discardCallback == null ? delegate { } : discardCallback;

        // Called last so that the slot width uses the final count.
        UpdateButtonSlot();
    }

    public void SetupAcceptButton(string acceptButton, Action acceptCallback)
    {
        _lblAcceptButton.text = acceptButton;
        _onAcceptCallback = acceptCallback == null ? delegate { } : acceptCallback;
        // The count rises only when the button was hidden, so reconfiguring a visible button
        // doesn't count it twice.
        if (!_btnAccept.gameObject.activeSelf)
        {
            _btnAccept.gameObject.SetActive(true);
            _btnCount++;
        }
        // Moves this button to the front of its siblings, so the button set up last comes first.
        _btnAccept.transform.SetAsFirstSibling();
        UpdateButtonSlot();
    }

    public void SetupDiscardButton(string discardButton, Action discardCallback)
    {
        _lblDiscardButton.text = discardButton;
        _onDiscardCallback = discardCallback == null ? delegate { } : discardCallback;
        if (!_btnDiscard.gameObject.activeSelf)
        {
            _btnDiscard.gameObject.SetActive(true);
            _btnCount++;
        }
        _btnDiscard.transform.SetAsFirstSibling();
        UpdateButtonSlot();
    }

    public void SetupCancelButton(string cancelButton, Action cancelCallback)
    {
        _lblCancelButton.text = cancelButton;
        _onCancelCallback = cancelCallback == null ? delegate { } : cancelCallback;
        if (!_btnCancel.gameObject.activeSelf)
        {
            _btnCancel.gameObject.SetActive(true);
            _btnCount++;
        }
        _btnCancel.transform.SetAsFirstSibling();
        UpdateButtonSlot();
    }

    /// <summary>
    /// Compact mode moves the highlight to the marker's position; otherwise the highlight returns
    /// to its anchor. UpdateBorders then uses the flag to choose the border layout.
    /// </summary>
    public void ChangeTitlePosition(bool compact)
    {
        _isCompactTitle = compact;
        if (compact)
        {
            _imgTitleHightlight.rectTransform.localPosition = _rtCompactTitlePosition.localPosition;
        }
        else
        {
            _imgTitleHightlight.rectTransform.anchoredPosition = Vector2.zero;
        }
        if (gameObject.activeSelf)
        {
            StartCoroutine(UpdateBorders());
        }
    }

    private void HandeButtonAcceptClick(View button)
    {
        _onAcceptCallback();
    }

    private void HandleButtonCancelClick(View button)
    {
        _onCancelCallback();
    }

    private void HandleButtonDiscardClick(View button)
    {
        _onDiscardCallback();
    }

    private void UpdateButtonSlot()
    {
        if (_showButtonSlot)
        {
            _objBorderWithButtonSlot.SetActive(true);
            _objFullBorder.SetActive(false);

            Vector2 v2 = _rtLeftBorder.offsetMax;
            // Both edges move left by one button width per button. Example: 2 buttons give 56 - 2
            // * 328 = -600.
            v2.x = INITIAL_BUTTON_OFFSET - BUTTON_WIDTH * _btnCount;
            _rtLeftBorder.offsetMax = v2;

            v2 = _rtLeftButtonSlot.offsetMin;
            v2.x = INITIAL_BUTTON_OFFSET - BUTTON_WIDTH * _btnCount;
            _rtLeftButtonSlot.offsetMin = v2;

            // With the slot shown, the buttons pivot at the right middle; without it, at the
            // bottom right.
            _rtButtonContent.pivot = new Vector2(1f, 0.5f);
        }
        else
        {
            _objBorderWithButtonSlot.SetActive(false);
            _objFullBorder.SetActive(true);

            _rtButtonContent.pivot = new Vector2(1f, 0f);
        }
    }

    IEnumerator UpdateBorders()
    {
        // Waits for the end of the frame so the title's text bounds match the text just set.
        yield return new WaitForEndOfFrame();

        // This is half the rendered title width. The highlight is made four times this value,
        // which is twice the title width.
        float delta = _lblTitle.bounds.size.x/2f;

        Vector2 temp;

        // In compact mode the borders get fixed sizes from the offset, regardless of the title
        // width. In normal mode the left border shrinks, and the right border's left edge moves,
        // by the offset plus half the title width. Example: an initial width of 600, an offset of
        // 20 and a title 200 wide give a left border of 480 and a right edge of 120.
        if (_isCompactTitle)
        {
            temp = _imgTopLeftBorder.rectTransform.sizeDelta;
            temp.x = _topLeftBorderInitialWidth + _titleBorderOffset;
            _imgTopLeftBorder.rectTransform.sizeDelta = temp;

            temp = _imgTopRightBorder.rectTransform.sizeDelta;
            temp.x = -_titleBorderOffset;
            _imgTopRightBorder.rectTransform.sizeDelta = temp;
        }
        else
        {
            temp = _imgTopLeftBorder.rectTransform.sizeDelta;
            temp.x = _topLeftBorderInitialWidth - _titleBorderOffset - delta;
            _imgTopLeftBorder.rectTransform.sizeDelta = temp;

            temp = _imgTopRightBorder.rectTransform.offsetMin;
            temp.x = _titleBorderOffset + delta;
            _imgTopRightBorder.rectTransform.offsetMin = temp;
        }

        temp = _imgTitleHightlight.rectTransform.sizeDelta;
        temp.x = delta * 4f;
        _imgTitleHightlight.rectTransform.sizeDelta = temp;
    }

    /// <summary>
    /// Returns the title, a colon and the message; a missing label drops its part.
    /// </summary>
    public override string ToString()
    {
        string str = string.Empty;
        if(_lblTitle != null)
        {
            str = _lblTitle.text + ":";
        }
        if(_lblMessage != null)
        {
            str += _lblMessage.text;
        }
        return str;
    }
}
