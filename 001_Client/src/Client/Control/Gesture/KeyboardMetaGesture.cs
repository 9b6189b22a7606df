/*
 * Turns held keyboard keys into the same begin, move and end calls a touch drag would send to an
 * IMetaGestureHandler. The constructor picks WASD or the arrow keys once, by storing one of two
 * update methods in a delegate. OnUpdate polls that delegate every update to rebuild a unit
 * direction. While Active, the first non-zero direction sends OnTouchBegan, each later update
 * sends OnTouchMoved, and going back to zero sends OnTouchEnded. The camera passed to the handler
 * is whatever the last OnPointerDown supplied.
 */
using UnityEngine;

namespace Client.Control.Gesture
{
    public class KeyboardMetaGesture : MetaGesture
    {
        /// <summary>
        /// Unit-length direction from the keys, or zero when no axis key is held; rebuilt from
        /// scratch on every update.
        /// </summary>
        private Vector2 _currentDirection;
        /// <summary>
        /// True between the OnTouchBegan and OnTouchEnded or OnTouchCanceled sent to the handler,
        /// so each key hold gives exactly one begin and one end.
        /// </summary>
        private bool _isMoved;
        private float _power;

        /// <summary>
        /// Chosen once in the constructor, so the key set cannot change afterwards.
        /// </summary>
        private System.Action _updateDirection;
        
        private Camera _cam;
        
        public KeyboardMetaGesture(IGestureHandler handler, float power, bool useArrows = false) : base(handler)
        {
            _power = power;

            if (useArrows)
            {
                _updateDirection = UpdateArrowKeyboardMovement;
            }
            else
            {
                _updateDirection = UpdateKeyboardMovement;
            }
        }
        
        private void UpdateKeyboardMovement()
        {
            // On each axis the first key checked wins when both are held, so A beats D and S beats
            // W rather than cancelling to zero.
            if (Input.GetKey(KeyCode.A))
            {
                _currentDirection.x = -1;
            }
            else if (Input.GetKey(KeyCode.D))
            {
                _currentDirection.x = 1;
            }
            else
            {
                _currentDirection.x = 0;
            }

            if (Input.GetKey(KeyCode.S))
            {
                _currentDirection.y = -1;
            }
            else if (Input.GetKey(KeyCode.W))
            {
                _currentDirection.y = 1;
            }
            else
            {
                _currentDirection.y = 0;
            }

            // Keeps diagonals at the same speed: W plus D gives (1,1), which becomes about (0.707,
            // 0.707). Unity's Normalize leaves a zero vector at zero, so the idle test in OnUpdate
            // still works.
            _currentDirection.Normalize();
        }

        private void UpdateArrowKeyboardMovement()
        {
            if (Input.GetKey(KeyCode.LeftArrow))
            {
                _currentDirection.x = -1;
            }
            else if (Input.GetKey(KeyCode.RightArrow))
            {
                _currentDirection.x = 1;
            }
            else
            {
                _currentDirection.x = 0;
            }

            if (Input.GetKey(KeyCode.DownArrow))
            {
                _currentDirection.y = -1;
            }
            else if (Input.GetKey(KeyCode.UpArrow))
            {
                _currentDirection.y = 1;
            }
            else
            {
                _currentDirection.y = 0;
            }

            _currentDirection.Normalize();
        }
        
        /// <summary>
        /// Returning false for both pointer hooks keeps this gesture from taking touch pointers for
        /// itself.
        /// </summary>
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
            // Runs even while inactive, so the direction is already current when the gesture
            // becomes Active.
            _updateDirection();

            if (Active)
            {
                if (_currentDirection != Vector2.zero)
                {
                    if (!_isMoved)
                    {
                        _handler.OnTouchBegan(Vector2.zero, _cam);
                        _isMoved = true;
                    }
                    
                    // Sends the scaled direction rather than a screen position: with power 5 and W
                    // plus D held, the handler gets about (3.54, 3.54).
                    _handler.OnTouchMoved(_currentDirection * _power, _cam);
                }
                else if (_isMoved)
                {
                    _handler.OnTouchEnded(Vector2.zero, _cam);
                    _isMoved = false;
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

        protected override void OnPointerCanceled(PointerData data)
        {
            // Clearing the flag first means that if a key is still held, the next update sends a
            // fresh OnTouchBegan.
            _isMoved = false;
            _handler.OnTouchCanceled(Vector2.zero, _cam);
        }
    }
}
