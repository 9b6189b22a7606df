/*
 * Shows a popup with a title, a message, a text field, and accept and cancel buttons. Setup fills
 * the labels and, when a title is given, starts a coroutine that resizes the top borders and title
 * highlight around the title's rendered width. SetupButtons stores the callbacks that the click
 * handlers invoke; those handlers are subscribed in Show and removed in Hide. Accept passes the
 * current input text.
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

public class GUIInputPoputView : View
{
    /// <summary>
    /// These are the base widths of the two top border pieces. Each is shrunk by half the title
    /// width, so the title sits in the gap between them.
    /// </summary>
    const float topLeftBorderInitialWidth = 540f;
    const float topRightBorderInitialWidth = 1432f;

    [Header("Back")]
    [SerializeField] Image _imgBottomBorder;
    [SerializeField] GameObject _objButtonSlot;
    [SerializeField] RectTransform _rtLeftButtonSlot;
    [SerializeField] RectTransform _rtLeftBorder;

    [Header("Buttons")]
    [SerializeField] TextMeshProUGUI _lblAcceptButton;
    [SerializeField] UIButtonView _btnAccept;
    [SerializeField] TextMeshProUGUI _lblCancelButton;
    [SerializeField] UIButtonView _btnCancel;

    [Header("Text")]
    [SerializeField] TextMeshProUGUI _lblTitle;
    [SerializeField] Image _imgTitleHightlight;
    [SerializeField] Image _imgTopLeftBorder;
    [SerializeField] Image _imgTopRightBorder;

    [SerializeField] TextMeshProUGUI _lblMessage;
    [SerializeField] UIInputFieldView _input;

    Action<string> _onAcceptCallback;
    Action _onCancelCallback;

    public override void Show(int priority)
    {
        base.Show(priority);
        _btnAccept.Command.Clicked += OnButtonAcceptClick;
        _btnCancel.Command.Clicked += OnButtonCancelClick;
        transform.SetAsLastSibling();
    }

    public override void Hide()
    {
        _btnAccept.Command.Clicked -= OnButtonAcceptClick;
        _btnCancel.Command.Clicked -= OnButtonCancelClick;

        base.Hide();
    }

    /// <summary>
    /// A null or empty argument leaves the matching label or field as it was, so callers can update
    /// one part alone.
    /// </summary>
    public void Setup(string title, string message, string input)
    {
        if (!string.IsNullOrEmpty(title))
        {
            _lblTitle.text = title;
            StartCoroutine(UpdateBorders());
        }
        if (!string.IsNullOrEmpty(message))
        {
            _lblMessage.text = message;
        }
        if(!string.IsNullOrEmpty(input))
        {
            _input.Text = input;
        }
    }

    public void SetupButtons(string acceptButton = "", Action<string> acceptCallback = null, string cancelButton = "", Action cancelCallback = null)
    {
        if (!string.IsNullOrEmpty(acceptButton))
        {
            _lblAcceptButton.text = acceptButton;
        }
        if(!string.IsNullOrEmpty(cancelButton))
        {
            _lblCancelButton.text = cancelButton;
        }

        // The callbacks are replaced even when null, which clears earlier ones; the click handlers
        // skip a null callback.
        _onAcceptCallback = acceptCallback;
        _onCancelCallback = cancelCallback;
    }

    void OnButtonAcceptClick(View button)
    {
        if (_onAcceptCallback != null)
        {
            _onAcceptCallback(_input.Text);
        }
    }

    void OnButtonCancelClick(View button)
    {
        if (_onCancelCallback != null)
        {
            _onCancelCallback();
        }
    }

    /// <summary>
    /// Waits for the end of the frame so the title's text bounds reflect the new text. Example: a
    /// title 300 wide gives delta 150, a left border of 390, a right border of 1282 and a highlight
    /// of 600.
    /// </summary>
    IEnumerator UpdateBorders()
    {
        yield return new WaitForEndOfFrame();

        float delta = _lblTitle.bounds.size.x / 2f;

        Vector2 temp = _imgTopLeftBorder.rectTransform.sizeDelta;
        temp.x = topLeftBorderInitialWidth - delta;
        _imgTopLeftBorder.rectTransform.sizeDelta = temp;

        temp = _imgTopRightBorder.rectTransform.sizeDelta;
        temp.x = topRightBorderInitialWidth - delta;
        _imgTopRightBorder.rectTransform.sizeDelta = temp;

        temp = _imgTitleHightlight.rectTransform.sizeDelta;
        temp.x = delta * 4f;
        _imgTitleHightlight.rectTransform.sizeDelta = temp;
    }
}
