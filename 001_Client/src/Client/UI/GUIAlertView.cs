/*
 * Lays out and runs the alert popup: a title with a highlight bar between two top border pieces, a
 * message, an optional icon and up to three buttons (accept, cancel, discard). Button clicks are
 * subscribed in Show and removed in Reset, which Hide calls, and are routed to stored callbacks
 * that fall back to empty delegates. The number of active buttons in _btnCount drives
 * UpdateButtonSlot, which widens the button slot in the border. Border widths depend on the
 * rendered title size, so UpdateBorders runs as a coroutine after the frame ends, and only while
 * the object is active.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
using System.Collections;
using TMPro;

using UISystem;

namespace Client.UI
{
    public class GUIAlertView : View
    {
	    /// <summary>
	    /// The left border and button slot edges are placed at INITIAL_BUTTON_OFFSET minus
	    /// BUTTON_WIDTH per active button: with two buttons, 56 - 2 * 328 = -600.
	    /// </summary>
	    private const float INITIAL_BUTTON_OFFSET = 56.0f;
	    private const float BUTTON_WIDTH = 328.0f;

	    [Header("Back")]
        [SerializeField] private RectTransform _rtLeftButtonSlot;
        [SerializeField] private RectTransform _rtLeftBorder;
        [SerializeField] private GameObject _objBorderWithButtonSlot;
        [SerializeField] private GameObject _objFullBorder;

	    [Header("Buttons")]
		[SerializeField] private RectTransform _rtButtonContent;
		[SerializeField] private TextMeshProUGUI _lblAcceptButton;
        [SerializeField] private UIButtonView _btnAccept;
        [SerializeField] private TextMeshProUGUI _lblCancelButton;
        [SerializeField] private UIButtonView _btnCancel;
        [SerializeField] private TextMeshProUGUI _lblDiscardButton;
        [SerializeField] private UIButtonView _btnDiscard;

        [Header("Title")]
        [SerializeField] private TextMeshProUGUI _lblTitle;
        [SerializeField] private float _titleBorderOffset;
        [SerializeField] private RectTransform _rtCompactTitlePosition;
        [SerializeField] private Image _imgTitleHightlight;
        [SerializeField] private Image _imgTopLeftBorder;
        [SerializeField] private Image _imgTopRightBorder;

        [Header("Content")]
        [SerializeField] private TextMeshProUGUI _lblMessage;
        [SerializeField] private Image _imgIcon;

        /// <summary>
        /// Callbacks are never null: they start as empty delegates, and every setter and Reset
        /// replaces null with one, so clicks invoke them without checks.
        /// </summary>
        private System.Action _onAcceptCallback = delegate { };
        private System.Action _onDiscardCallback = delegate { };
        private System.Action _onCancelCallback = delegate { };
        private bool _isCompactTitle;
        private bool _showButtonSlot = true;
	    private int _btnCount;
		private float _topLeftBorderInitialWidth;

	    public bool ShowButtonSlot
	    {
		    get { return _showButtonSlot; }
		    set
		    {
			    _showButtonSlot = value;
				UpdateButtonSlot();
		    }
	    }

        private void Awake()
        {
	        // The starting width of the top left border is read once here, so each UpdateBorders
	        // run computes from this baseline instead of adding onto its own previous result.
	        _topLeftBorderInitialWidth = _imgTopLeftBorder.rectTransform.rect.size.x;
			UpdateButtonSlot();
        }

        public override void Show(int priority)
        {
            base.Show(priority);

            // These subscriptions are removed only in Reset, so every Show is expected to be
            // followed by a Hide before the next Show.
            _btnAccept.Command.Clicked += HandeButtonAcceptClick;
            _btnCancel.Command.Clicked += HandleButtonCancelClick;
            _btnDiscard.Command.Clicked += HandleButtonDiscardClick;
            
            ChangeTitlePosition(_isCompactTitle);

            // Coroutines can only be started on an active GameObject, so borders are recomputed
            // only while the view is active.
            if (this.gameObject.activeSelf)
            {
                StartCoroutine(UpdateBorders());
            }
        }

        public override void Hide()
        {
            // Reset unhooks the click handlers and restores defaults before the base class hides
            // the view.
            Reset();
            base.Hide();
        }

        /// <summary>
        /// Null or empty title and message leave the current text unchanged; the icon is always
        /// hidden first and shown again only when a sprite is given, so a call without an icon
        /// hides an earlier one.
        /// </summary>
        public void Setup(string title, string message, Sprite icon = null)
        {
	        if(_imgIcon != null)
		        _imgIcon.gameObject.SetActive(false);

            if(!string.IsNullOrEmpty(title))
            {
                _lblTitle.text = title;

                if(gameObject.activeSelf)
                {
                    StartCoroutine(UpdateBorders());
                }
            }

            if(!string.IsNullOrEmpty(message) && _lblMessage != null)
            {
                _lblMessage.text = message;
            }

            if(icon != null && _imgIcon != null)
            {
                _imgIcon.sprite = icon;
                _imgIcon.gameObject.SetActive(true);
            }
		}

	    public void SetTitleHighlightColor(Color c)
	    {
		    _imgTitleHightlight.color = c;
	    }

	    public void SetIconColor(Color c)
	    {
		    // Only an icon that is currently shown is recolored, so this has effect only after
		    // Setup has been given a sprite.
		    if (_imgIcon.gameObject.activeSelf)
		    {
			    _imgIcon.color = c;
		    }
	    }

	    public void SetupButtons(string acceptButton = "", System.Action acceptCallback = null,
			string cancelButton = "", System.Action cancelCallback = null,
			string discardButton = "", System.Action discardCallback = null)
        {
	        // Every button is hidden and recounted; only buttons with a non-empty label are shown,
	        // so a callback passed with an empty label is stored but its button stays hidden.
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
			UpdateButtonSlot();
        }

        public void SetupAcceptButton(string acceptButton, System.Action acceptCallback)
        {
            _lblAcceptButton.text = acceptButton;
            _onAcceptCallback = acceptCallback == null ? delegate { } : acceptCallback;

            // The count grows only when the button was hidden, so setting up the same button twice
            // still counts it once.
            if(!_btnAccept.gameObject.activeSelf)
            {
                _btnAccept.gameObject.SetActive(true);
                _btnCount++;
            }
            // Each configured button is moved to the front of its siblings, so the last one set up
            // comes first: accept and then cancel puts cancel before accept.
            _btnAccept.transform.SetAsFirstSibling();
            UpdateButtonSlot();
        }

        public void SetupDiscardButton(string discardButton, System.Action discardCallback)
        {
            _lblDiscardButton.text = discardButton;
            _onDiscardCallback = discardCallback == null ? delegate { } : discardCallback;

            if(!_btnDiscard.gameObject.activeSelf)
            {
                _btnDiscard.gameObject.SetActive(true);
                _btnCount++;
            }
            _btnDiscard.transform.SetAsFirstSibling();
            UpdateButtonSlot();
        }

        public void SetupCancelButton(string cancelButton, System.Action cancelCallback)
        {
            _lblCancelButton.text = cancelButton;
            _onCancelCallback = cancelCallback == null ? delegate { } : cancelCallback;

            if(!_btnCancel.gameObject.activeSelf)
            {
                _btnCancel.gameObject.SetActive(true);
                _btnCount++;
            }
            _btnCancel.transform.SetAsFirstSibling();
            UpdateButtonSlot();
        }

        public void ChangeTitlePosition(bool compact)
        {
            _isCompactTitle = compact;

            if(compact)
            {
                // Compact mode copies the marker transform's local position; otherwise the
                // highlight returns to its anchor.
                _imgTitleHightlight.rectTransform.localPosition = _rtCompactTitlePosition.localPosition;
            }
            else
            {
                _imgTitleHightlight.rectTransform.anchoredPosition = Vector2.zero;
            }

            if(gameObject.activeSelf)
            {
                StartCoroutine(UpdateBorders());
            }
        }

        protected void SwitchAcceptButtonInteraction(bool isInteractive)
        {
            _btnAccept.Enable = isInteractive;
        }

        protected void SwitchDiscardButtonInteraction(bool isInteractive)
        {
            _btnDiscard.Enable = isInteractive;
        }

        protected void SwitchCancelButtonInteraction(bool isInteractive)
        {
            _btnCancel.Enable = isInteractive;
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

        /// <summary>
        /// Restores the state a fresh Show expects: no handlers, hidden buttons, empty callbacks,
        /// non-compact title, button slot shown, zero count and white colors. Title and message
        /// text are left as they are.
        /// </summary>
        protected virtual void Reset()
        {
            _btnAccept.Command.Clicked -= HandeButtonAcceptClick;
            _btnCancel.Command.Clicked -= HandleButtonCancelClick;
            _btnDiscard.Command.Clicked -= HandleButtonDiscardClick;

            _btnAccept.gameObject.SetActive(false);
            _btnCancel.gameObject.SetActive(false);
            _btnDiscard.gameObject.SetActive(false);

            _onAcceptCallback = delegate { };
            _onDiscardCallback = delegate { };
            _onCancelCallback = delegate { };

            _isCompactTitle = false;
			this._showButtonSlot = true;
	        this._btnCount = 0;

            _imgTitleHightlight.color = Color.white;
	        if (_imgIcon != null)
		        _imgIcon.color = Color.white;
        }

		private void UpdateButtonSlot()
		{
			// With the slot shown, the split border is used and its left piece and the slot are
			// moved by the button count; otherwise the full border replaces it and the button
			// content pivot moves to the bottom.
			if(_showButtonSlot)
			{
				_objBorderWithButtonSlot.SetActive(true);
				_objFullBorder.SetActive(false);

				Vector2 temp = _rtLeftBorder.offsetMax;
				temp.x = INITIAL_BUTTON_OFFSET - BUTTON_WIDTH * _btnCount;
				_rtLeftBorder.offsetMax = temp;

				temp = _rtLeftButtonSlot.offsetMin;
				temp.x = INITIAL_BUTTON_OFFSET - BUTTON_WIDTH * _btnCount;
				_rtLeftButtonSlot.offsetMin = temp;
				_rtButtonContent.pivot = new Vector2(1, 0.5f);
			}
			else
			{
				_objBorderWithButtonSlot.SetActive(false);
				_objFullBorder.SetActive(true);

				_rtButtonContent.pivot = new Vector2(1, 0.0f);
			}
		}

        private IEnumerator UpdateBorders()
        {
            // Waits for the end of the frame so the title's bounds reflect text set earlier in
            // that frame.
            yield return new WaitForEndOfFrame();

            // delta is half the title's width; a title 200 units wide gives delta 100 and a
            // highlight width of 400.
            float delta = _lblTitle.bounds.size.x / 2.0f;

            Vector2 temp;
            if(_isCompactTitle)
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
                // Not compact: the left piece shrinks by the offset plus half the title, and the
                // right piece's left edge moves right by the same amount.
                temp.x = _topLeftBorderInitialWidth - _titleBorderOffset - delta;
                _imgTopLeftBorder.rectTransform.sizeDelta = temp;

                temp = _imgTopRightBorder.rectTransform.offsetMin;
                temp.x = _titleBorderOffset + delta;
                _imgTopRightBorder.rectTransform.offsetMin = temp;
            }

            temp = _imgTitleHightlight.rectTransform.sizeDelta;
            temp.x = delta * 4;
            _imgTitleHightlight.rectTransform.sizeDelta = temp;
        }

		public override string ToString()
		{
			// Produces "title:message", leaving out parts whose labels are not assigned.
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
}
