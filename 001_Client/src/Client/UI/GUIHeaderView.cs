/*
 * Drives the top bar of a screen: a back button, a header title that can give way to either a
 * free-text slot or a player info button, two currency labels, a store button and an embedded ping
 * indicator. Button clicks reach outside code in two hops: Show subscribes private handlers to
 * each button's Command.Clicked, and those handlers invoke UnityEvents that callers fill through
 * the Setup and Remove listener methods. The listener events are created lazily and live
 * independently of Show and Hide, so listeners added while hidden fire once the view is shown.
 * SetHeaderText, ShowPlayerInfo and the text slot methods toggle overlapping objects, so the last
 * call decides what is visible.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UISystem;
using TMPro;

namespace Client.UI
{
    public class GUIHeaderView : View
    {
        [Header("Common section")]
        [SerializeField]
        private UIButtonView _btnBack;
        [SerializeField] 
        private TextMeshProUGUI _lblHeader;

        [Header("Text slot section")]
        [SerializeField]
        private TextMeshProUGUI _lblText;
        [SerializeField]
        private Image _imgTextHighlight;
        [SerializeField]
        private GameObject _objTextSlot;
        [SerializeField]
        private GameObject _objTextDummy;

        [Header("Player info")]
        [SerializeField]
        private GUIPlayerInfoButtonView _btnPlayerInfo;

        [SerializeField]
        [Header("Currency section")]
        private TextMeshProUGUI _lblUncomCurrency;
        [SerializeField]
        private TextMeshProUGUI _lblRareCurrency;
        [SerializeField]
        private UIButtonView _btnToStore;

        [SerializeField]
        [Header("Ping section")]
        private GUIPingControl _ctrlPing;

        /// <summary>
        /// Created on the first Setup call and null until then; the click handlers skip invoking it
        /// while it is null, so clicks before any setup are dropped.
        /// </summary>
        private UnityEvent _evtBtnToStoreCallback;
        private UnityEvent _evtBtnBackCallback;
        private UnityEvent _evtBtnPlayerInfoCallback;

        public override void Show(int priority)
        {
            // Subscriptions are added after base.Show. Show and Hide must alternate, because a
            // second Show without a Hide adds each handler again and a click would then fire the
            // listeners twice.
            base.Show(priority);

            _btnToStore.Command.Clicked += OnStoreButtonCallback;
            _btnBack.Command.Clicked += OnBackButtonCallback;

            // The player info button may be unassigned in the prefab, so its subscription is
            // skipped in that case.
            if (_btnPlayerInfo != null)
            {
                _btnPlayerInfo.Command.Clicked += OnPlayerInfoButtonCallback;
            }
        }

        /// <summary>
        /// Detaches click handlers, then hides the view through base.Hide.
        /// </summary>
        public override void Hide()
        {
            _btnToStore.Command.Clicked -= OnStoreButtonCallback;
            _btnBack.Command.Clicked -= OnBackButtonCallback;

            if (_btnPlayerInfo != null)
            {
                _btnPlayerInfo.Command.Clicked -= OnPlayerInfoButtonCallback;
            }

            base.Hide();
        }

        public void SetTextSlotText(string text)
        {
            // Only sets the label; the slot stays hidden until ShowTextSlot is called.
            _lblText.text = text;
        }

        public void ShowTextSlot()
        {
            // Clearing the title keeps it from showing alongside the slot. The dummy placeholder
            // and the slot then swap places, and the activeSelf checks skip SetActive calls that
            // would change nothing.
            _lblHeader.text = string.Empty;

            if (_objTextDummy.activeSelf)
            {
                _objTextDummy.SetActive(false);
            }

            if (!_objTextSlot.activeSelf)
            {
                _objTextSlot.SetActive(true);
            }
        }

        public void HideTextSlot()
        {
            // Restores the dummy placeholder but leaves the header text as it is; SetHeaderText is
            // what sets the title.
            if (!_objTextDummy.activeSelf)
            {
                _objTextDummy.SetActive(true);
            }

            if (_objTextSlot.activeSelf)
            {
                _objTextSlot.SetActive(false);
            }
        }

        public void SetHeaderText(string text)
        {
            // Setting a title returns the bar to its default layout: the back button is shown,
            // player info is hidden and the text slot is replaced by its dummy.
            _lblHeader.text = text;
            HidePlayerInfo();
            HideTextSlot();
        }

        public void SetupBackButtonListener(UnityAction listener)
        {
            // Passing null still creates the event; it just adds no listener.
            if (_evtBtnBackCallback == null)
            {
                _evtBtnBackCallback = new UnityEvent();
            }

            if (listener != null)
            {
                _evtBtnBackCallback.AddListener(listener);
            }
        }

        public void RemoveBackButtonListener(UnityAction listener)
        {
            // Returns quietly when no listener was ever set up, so removing a listener before any
            // setup is harmless.
            if (_evtBtnBackCallback == null)
            {
                return;
            }

            if (listener != null)
            {
                _evtBtnBackCallback.RemoveListener(listener);
            }
        }

        /// <summary>
        /// Requires the player info button to be assigned; avatarPath defaults to an empty string.
        /// </summary>
        public void SetupPlayerInfo(string name, int level, string avatarPath = "")
        {
            _btnPlayerInfo.SetupPlayerName(name);
            _btnPlayerInfo.SetupPlayerLevel(level);
            _btnPlayerInfo.SetupPlayerAvatar(avatarPath);
        }

        public void ShowPlayerInfo()
        {
            // SetHeaderText has to run first. It calls HidePlayerInfo, which re-shows the back
            // button and hides player info, and the lines below then invert that so player info
            // appears in place of the back button.
            SetHeaderText(string.Empty);

            if (_btnBack.gameObject.activeSelf)
            {
                _btnBack.gameObject.SetActive(false);
            }

            if (!_btnPlayerInfo.gameObject.activeSelf)
            {
                _btnPlayerInfo.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Unlike ShowPlayerInfo, this tolerates an unassigned player info button, which matters
        /// because SetHeaderText calls it every time a title is set.
        /// </summary>
        public void HidePlayerInfo()
        {
            if (!_btnBack.gameObject.activeSelf)
            {
                _btnBack.gameObject.SetActive(true);
            }

            if (_btnPlayerInfo != null)
            {
                if (_btnPlayerInfo.gameObject.activeSelf)
                {
                    _btnPlayerInfo.gameObject.SetActive(false);
                }
            }   
        }

        public void SetupPlayerInfoButtonListener(UnityAction listener)
        {
            if (_evtBtnPlayerInfoCallback == null)
            {
                _evtBtnPlayerInfoCallback = new UnityEvent();
            }

            if (listener != null)
            {
                _evtBtnPlayerInfoCallback.AddListener(listener);
            }
        }

        public void RemovePlayerInfoButtonListener(UnityAction listener)
        {
            if (_evtBtnPlayerInfoCallback == null)
            {
                return;
            }

            if (listener != null)
            {
                _evtBtnPlayerInfoCallback.RemoveListener(listener);
            }
        }

        public void SetupStoreButtonListener(UnityAction listener)
        {
            if (_evtBtnToStoreCallback == null)
            {
                _evtBtnToStoreCallback = new UnityEvent();
            }

            if (listener != null)
            {
                _evtBtnToStoreCallback.AddListener(listener);
            }            
        }

        public void RemoveStoreButtonListener(UnityAction listener)
        {
            if (_evtBtnToStoreCallback == null)
            {
                return;
            }

            if (listener != null)
            {
                _evtBtnToStoreCallback.RemoveListener(listener);
            }
        }

        public void UpdateCurrencies(int uncomCurrency, int rareCurrency)
        {
            // Plain integer formatting, so 1500 is shown as 1500 with no group separators.
            _lblUncomCurrency.text = string.Format("{0}", uncomCurrency);
            _lblRareCurrency.text = string.Format("{0}", rareCurrency);
        }

        public void SetupPingThresholds(int goodPing, int badPing)
        {
            // Forwarded to the ping control, which recolors its indicator immediately using the
            // new thresholds.
            _ctrlPing.SetupPingThresholds(goodPing, badPing);
        }

        public void UpdatePing(int value)
        {
            _ctrlPing.UpdatePing(value);
        }

        #region --Handlers--
        private void OnStoreButtonCallback(View button)
        {
            // The handlers ignore the clicked View argument and only relay the click; a null event
            // means no listener was ever set up.
            if (_evtBtnToStoreCallback != null)
            {
                _evtBtnToStoreCallback.Invoke();
            }
        }

        private void OnBackButtonCallback(View button)
        {
            if (_evtBtnBackCallback != null)
            {
                _evtBtnBackCallback.Invoke();
            }
        }

        private void OnPlayerInfoButtonCallback(View button)
        {
            if (_evtBtnPlayerInfoCallback != null)
            {
                _evtBtnPlayerInfoCallback.Invoke();
            }
        }
        #endregion
    }
}
