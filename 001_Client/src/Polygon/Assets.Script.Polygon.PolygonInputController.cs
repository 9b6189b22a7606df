/*
 * Turns keyboard and on-screen joystick input into movement and animation hot keys, sent each
 * frame to an injected receiver. Update does nothing until InjectInputReciewer is called. The
 * keyboard path also needs InjectCameraControl, because WASD directions are rotated by the camera
 * transform. Only one of the two joystick objects is active at a time, and _currentJoystick tracks
 * the one in use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Client;
using Control;


namespace Polygon {
    public class PolygonInputController : MonoBehaviour
    {
        [SerializeField]
        private BlobJoystick _blobJoystick;
        [SerializeField]
        private Joystick _joystick;
        
        private IPlayerInputReciever _playerInputReciever;

        private PolygonCameraControl _cameraControl;
        private IJoystick _currentJoystick;

        public JoystickManager.JoystickType CurrentJoystick { get; private set; }

        /// <summary>
        /// Applies the property's default value, so a joystick is active before the first Update
        /// reads it.
        /// </summary>
        void Awake()
        {
            SwitchJoystickType(CurrentJoystick);
        }

        public void InjectInputReciewer(IPlayerInputReciever playerInputReciever)
        {
            _playerInputReciever = playerInputReciever;
        }

        public void InjectCameraControl(PolygonCameraControl cameraControl)
        {
            _cameraControl = cameraControl;
        }

        /// <summary>
        /// These strings must stay enum member names, because the selection is parsed back with
        /// Enum.Parse.
        /// </summary>
        public List<string> GetJoysticsList()
        {
            List<string> joysticks = new List<string>();
            joysticks.Add(JoystickManager.JoystickType.Blob.ToString());
            joysticks.Add(JoystickManager.JoystickType.Default.ToString());


            return joysticks;
        }

        void Update()
        {
            if (_playerInputReciever == null)
            {
                return;
            }

            UpdateMoveInput();
            UpdateAnimationInput();
        }

        private void UpdateMoveInput()
        {
            var x = 0f;
            var y = 0f;
            Vector3 moveDirection = Vector3.zero;

            // A wins over D and S wins over W when both are held.
            if (Input.GetKey(KeyCode.A))
            {
                x = -1;
            }
            else if (Input.GetKey(KeyCode.D))
            {
                x = +1;
            }
            if (Input.GetKey(KeyCode.S))
            {
                y = -1;
            }
            else if (Input.GetKey(KeyCode.W))
            {
                y = +1;
            }

            // Without keys the joystick drives movement in world space. Its angle is in radians
            // and its power only decides between zero and non-zero, because the vector is
            // normalized: angle π/2 and power 0.5 give (0, 0, 0.5), which becomes (0, 0, 1).
            if (y == 0 && x == 0)
            {
                x = (float)Math.Cos(_currentJoystick.MoveDirection) * _currentJoystick.MovePower;
                y = (float) Math.Sin(_currentJoystick.MoveDirection) * _currentJoystick.MovePower;
                var targetDirection = (new Vector3(x, 0f, y));

                moveDirection = targetDirection.normalized;
            }
            else
            {
                // Keys move relative to the camera. The vector is normalized before y is cleared,
                // so a tilted camera shortens it: W under a 45° downward pitch gives about (0, 0,
                // 0.71).
                moveDirection.x = x;
                moveDirection.z = y;
                var direction = _cameraControl.gameObject.transform.TransformDirection(moveDirection);
                moveDirection = direction.normalized;
                moveDirection.y = 0;
            }

            _playerInputReciever.Move(moveDirection);
        }

        /// <summary>
        /// Later checks overwrite earlier ones, so the highest held digit wins. Keys 1 to 9 map to
        /// 0 to 8, and the key is pushed every frame while it is held.
        /// </summary>
        private void UpdateAnimationInput()
        {
            int animationKey = -1;

            if (Input.GetKey(KeyCode.Alpha1))
            {
                animationKey = 0;
            }

            if (Input.GetKey(KeyCode.Alpha2))
            {
                animationKey = 1;
            }

            if (Input.GetKey(KeyCode.Alpha3))
            {
                animationKey = 2;
            }

            if (Input.GetKey(KeyCode.Alpha4))
            {
                animationKey = 3;
            }

            if (Input.GetKey(KeyCode.Alpha5))
            {
                animationKey = 4;
            }

            if (Input.GetKey(KeyCode.Alpha6))
            {
                animationKey = 5;
            }

            if (Input.GetKey(KeyCode.Alpha7))
            {
                animationKey = 6;
            }

            if (Input.GetKey(KeyCode.Alpha8))
            {
                animationKey = 7;
            }

            if (Input.GetKey(KeyCode.Alpha9))
            {
                animationKey = 8;
            }
            
            if (animationKey > -1 && animationKey < 9)
            {
                _playerInputReciever.PushHotKey(animationKey);
            }
        }

        /// <summary>
        /// The property changes only after a known type has been applied; any other value throws
        /// first.
        /// </summary>
        public void SwitchJoystickType(JoystickManager.JoystickType type)
        {
            switch (type)
            {
                case JoystickManager.JoystickType.Blob:
                    _blobJoystick.gameObject.SetActive(true);
                    _joystick.gameObject.SetActive(false);
                    _currentJoystick = _blobJoystick;
                    break;
                case JoystickManager.JoystickType.Default:
                    _blobJoystick.gameObject.SetActive(false);
                    _joystick.gameObject.SetActive(true);
                    _currentJoystick = _joystick;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("type", type, null);
            }

            CurrentJoystick = type;
        }

        /// <summary>
        /// Deactivating this object also stops Update until something outside reactivates it.
        /// </summary>
        public void SwitchOnPlayerInput(bool isOn)
        {
            (_currentJoystick as MonoBehaviour).gameObject.SetActive(isOn);
            gameObject.SetActive(isOn);
        }
    }
}
