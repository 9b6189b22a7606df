/*
 * Turns the release of one keyboard key into an OnTap for the tap handler while the gesture is
 * Active. The tap is reported at Vector2.zero, together with the camera from the last
 * OnPointerDown.
 */
using UnityEngine;

namespace Client.Control.Gesture
{
    public class KeyboardTapGesture : TapGesture
    {
        private Camera _cam;
        /// <summary>
        /// The default is always replaced by the key passed to the constructor.
        /// </summary>
        private KeyCode _tapKeyCode = KeyCode.Space;

        public KeyboardTapGesture(IGestureHandler handler, float tapTime, KeyCode tapKeyCode) : base(handler, tapTime)
        {
            _tapKeyCode = tapKeyCode;
        }

        protected override bool TryAddPointer(int id)
        {
            return false;
        }

        protected override bool TryRemovePointer(int id)
        {
            return false;
        }

        protected override void OnUpdate()
        {
            if (Active)
            {
                // GetKeyUp is true only on the update when the key is released, so each press and
                // release gives one tap, however long the key was held.
                if (Input.GetKeyUp(_tapKeyCode))
                {
                    _handler.OnTap(Vector2.zero, _cam);
                }
            }
        }

        protected override void OnPointerDown(PointerData data)
        {
            _cam = data.camera;
        }

        protected override void OnPointerMoved(PointerData data)
        {
        }

        protected override void OnPointerUp(PointerData data)
        {
        }
    }
}
