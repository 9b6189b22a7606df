/*
 * Invisible UI Graphic that catches pointer events and passes each one to every registered Gesture
 * in list order, and drives the gestures' timing from Update. Gestures can be added, removed,
 * reset or toggled one at a time or by the handler, and optionally the type, they report.
 * _gestureCount mirrors the list size and bounds every forwarding loop, so it changes only
 * together with the list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.Control.Gesture {
    public class GestureController : Graphic, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        private Vector2 _scale;
        private int _gestureCount;
        private List<Gesture> _gestures = new List<Gesture>();

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData) {
            for (var i = 0; i < _gestureCount; i++) {
                _gestures[i].OnPointerDown(eventData);
            }
        }

        void IDragHandler.OnDrag(PointerEventData eventData)
        {
            for (var i = 0; i < _gestureCount; i++)
            {
                _gestures[i].OnDrag(eventData);
            }
        }

        void IPointerUpHandler.OnPointerUp(PointerEventData eventData) {
            for (var i = 0; i < _gestureCount; i++) {
                _gestures[i].OnPointerUp(eventData);
            }
		}

        /// <summary>
        /// Ratio of the CanvasScaler reference resolution to the screen size, computed on first
        /// read and then cached; it is (1,1) when there is no scaler. Example: a 1920x1080
        /// reference on a 3840x2160 screen gives (0.5, 0.5).
        /// </summary>
        public Vector2 Scale {
            get {
                if (_scale == Vector2.zero) {
                    var scaler = GetComponentInParent<CanvasScaler>();
                    if (scaler != null) {
                        _scale = new Vector2(scaler.referenceResolution.x / Screen.width,
                                             scaler.referenceResolution.y / Screen.height);
                    } else {
                        _scale = Vector2.one;
                    }
                }
                return _scale;
            }
        }

        /// <summary>
        /// Pausing cancels all live pointers and then deactivates each gesture; resuming
        /// reactivates them but does not bring back the cancelled touches.
        /// </summary>
        private void OnApplicationPause(bool isPaused) {
            if (isPaused) {
                for (int i = 0; i < _gestureCount; i++) {
                    _gestures[i].OnCancel();
                }
            }
            for (int i = 0; i < _gestureCount; i++) {
                _gestures[i].Active = !isPaused;
            }
        }

		public void AddGesture(Gesture gesture) {
			_gestures.Add(gesture);
            _gestureCount++;
        }

		/// <summary>
		/// Counts the matches first to size the array exactly, then fills it in list order; returns
		/// null, not an empty array, when nothing matches.
		/// </summary>
		public Gesture[] GetGesturesForHandler(IGestureHandler handler, GestureType type) {
            Gesture[] result = null;
            var count = 0;
            for (int i = 0; i < _gestureCount; i++) {
                if (_gestures[i].Handler.Equals(handler) && _gestures[i].Type == type) {
                    count++;
                }
            }
            if (count > 0) {
                result = new Gesture[count];
                count = 0;
                for (int i = 0; i < _gestureCount; i++) {
                    if (_gestures[i].Handler.Equals(handler) && _gestures[i].Type == type) {
                        result[count] = _gestures[i];
                        count++;
                    }
                }
            }
            return result;
        }

        public void ChangeGestureActiveState(Gesture gesture, bool isActive) {
            if (_gestures.Contains(gesture)) {
                gesture.Active = isActive;
            }
        }

        public void ChangeGesturesActiveState(IGestureHandler handler, bool isActive) {
            for (int i = 0; i < _gestureCount; i++) {
                if (_gestures[i].Handler.Equals(handler)) {
                    _gestures[i].Active = isActive;
                }
            }
        }

		/// <summary>
		/// The Contains check stops _gestureCount from dropping when the gesture is not registered.
		/// </summary>
		public void RemoveGesture(Gesture gesture) {
			if (_gestures.Contains(gesture)) {
				_gestures.Remove(gesture);
				_gestureCount--;
			}
		}

		/// <summary>
		/// Walks backwards so RemoveAt does not shift entries the loop has yet to visit.
		/// </summary>
		public void RemoveGesturesForHandler(IGestureHandler handler) {
			var count = _gestures.Count;
			for (var i = count - 1; i >= 0; i--) {
				if (_gestures[i].Handler.Equals(handler)) {
					_gestures.RemoveAt(i);
					_gestureCount--;
				}
			}
		}

        public void RemoveGesturesForHandler(IGestureHandler handler, GestureType type) {
            var count = _gestures.Count;
            for (var i = count - 1; i >= 0; i--) {
                if (_gestures[i].Handler.Equals(handler) && _gestures[i].Type == type) {
                    _gestures.RemoveAt(i);
                    _gestureCount--;
                }
            }
        }

        public void ResetGestures(IGestureHandler handler) {
            for (int i = 0; i < _gestureCount; i++) {
                if (_gestures[i].Handler.Equals(handler)) {
                    _gestures[i].Reset();
                }
            }
        }

        public void ResetGestures(IGestureHandler handler, GestureType type) {
            for (int i = 0; i < _gestureCount; i++) {
                if (_gestures[i].Handler.Equals(handler) && _gestures[i].Type == type) {
                    _gestures[i].Reset();
                }
            }
        }

        public void RefreshGestures(IGestureHandler handler) {
            for (int i = 0; i < _gestureCount; i++) {
                if (_gestures[i].Handler.Equals(handler)) {
                    _gestures[i].Refresh();
                }
            }
        }

		/// <summary>
		/// Unscaled time keeps touch durations independent of Time.timeScale.
		/// </summary>
		private void Update() {
		    for (var i = 0; i < _gestureCount; i++) {
		        _gestures[i].Update(Time.unscaledDeltaTime);
		    }
		}

		/// <summary>
		/// Builds no geometry, so nothing is drawn while the graphic still takes part in raycasts.
		/// </summary>
		protected override void OnPopulateMesh(VertexHelper vh) {
			vh.Clear();
		}

		/// <summary>
		/// Accepting every point means this graphic's own test never rejects a hit that reaches it.
		/// </summary>
		public override bool Raycast(Vector2 sp, Camera eventCamera) {
			return true;
		}
	}
}
