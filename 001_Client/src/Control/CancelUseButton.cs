/*
 * A cancel target that shows and hides through animator bools and reports pointer hover changes to
 * OnCancelUseEvent while shown. Init must supply the GUI camera before any pointer exit, because
 * OnPointerExit tests the pointer against the button's rectangle in that camera's space. Start
 * deactivates the object, and Show reactivates it and sets the Show flag. Hide only flips the
 * flags; DeactivateAfterHide is what switches the object off.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

namespace Control {
	public class CancelUseButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        public enum CancelUseButtonEvent {
            Hovered,
            Unhovered,
            MouseUp
        }

        public Action<CancelUseButtonEvent> OnCancelUseEvent;

        [SerializeField]
        private Image _normalSprite;
        [SerializeField]
        private Image _pressedSprite;
        [SerializeField]
        private Text _text;
        [SerializeField]
        private Animator _animator;

        private PointerEventData _eventData;
        private bool _isShow;
        private bool _isHowered = false;
        private const string SHOW_TRIGGER_KEY = "Show";
        private const string HIDE_TRIGGER_KEY = "Hide";

        private Camera guiCamera;

        public void Init(Camera guiCamera) {
            this.guiCamera = guiCamera;
        }

        public void Start() {
            DeactivateAfterHide();
        }

        public void OnPointerEnter(PointerEventData eventData) {
            _isHowered = true;
            _eventData = eventData;
            SetHoveredStatus(true);
            // While hidden, hover changes swap the sprites but send no event.
            if (OnCancelUseEvent != null && _isShow) { OnCancelUseEvent.Invoke(CancelUseButtonEvent.Hovered); }
        }

        public void OnPointerExit(PointerEventData eventData) {
            _eventData = eventData;
            // If the exit comes while the pointer is still inside the rectangle, it counts as a
            // release over the button. It sends MouseUp and keeps the pressed look.
            if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform) transform, eventData.position, guiCamera)) {
                if (OnCancelUseEvent != null && _isShow) { OnCancelUseEvent.Invoke(CancelUseButtonEvent.MouseUp); }
                return;
            }
            _isHowered = false;
            SetHoveredStatus(false);
            if (OnCancelUseEvent!=null && _isShow) {
                OnCancelUseEvent.Invoke(CancelUseButtonEvent.Unhovered);
            }
        }

        /// <summary>
        /// Exactly one of the two images is active: the pressed one when true, the normal one
        /// otherwise.
        /// </summary>
        private void SetHoveredStatus(bool isPressed) {
            _normalSprite.gameObject.SetActive(!isPressed);
            _pressedSprite.gameObject.SetActive(isPressed);
        }

		public void Show() {
            // A repeated Show is ignored so the state and animator flags are not reset mid-show.
            if (_isShow) { return; }
			gameObject.SetActive (true);
            _isHowered = false;
            SetHoveredStatus(false);
            _isShow = true;
            // Both bools are set each time so the animator never sees Show and Hide true together.
            _animator.SetBool(HIDE_TRIGGER_KEY, false);
            _animator.SetBool(SHOW_TRIGGER_KEY, true);

        }

		public void Hide() {
            if (!_isShow) { return; }
            _isShow = false;
            _animator.SetBool(HIDE_TRIGGER_KEY, true);
            _animator.SetBool(SHOW_TRIGGER_KEY, false);
		}

        public void DeactivateAfterHide() {
            gameObject.SetActive(false);
        }
        
        private Rect CalcButtonRect() {
            RectTransform rt = transform as RectTransform;
            float width = rt.rect.width;
            float height = rt.rect.height;
            Vector3 pos = transform.position;
            // The origin is the position minus the pivot share of the size. For example, a 100x40
            // rect with pivot (0.5, 0.5) at (300, 200) starts at (250, 180).
            Rect buttonRect = new Rect(pos.x - rt.pivot.x * width, transform.position.y - rt.pivot.y * height, width, height);
            return buttonRect;
        }

        /// <summary>
        /// Enable and Disable only switch the object on and off; _isShow and the animator flags are
        /// untouched.
        /// </summary>
        public void Enable() {
            gameObject.SetActive(true);
        }

        public void Disable()
        {
            gameObject.SetActive(false);
        }
    }
}
