/*
 * Owns a default joystick and a blob joystick and hands out one JoystickProxy that points at
 * whichever is active. The first read of CurrentJoystick builds the proxy and the type map and
 * activates the default joystick. SetActiveJoystick then switches which GameObject is active and
 * redirects the proxy, so callers keep the same object and their subscriptions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Control
{
    public class JoystickManager : MonoBehaviour
    {
        public enum JoystickType
        {
            Blob,
            Default
        }

        private JoystickProxy _joystickProxy;

        [SerializeField]
        private Joystick _joystick;

        [SerializeField]
        private BlobJoystick _blobJoystick;

        private Dictionary<JoystickType, IJoystick> _joysticksMap;

        public IJoystick CurrentJoystick
        {
            get
            {
                // The map is created only here, so SetActiveJoystick works only after
                // CurrentJoystick has been read once.
                if (_joystickProxy == null)
                {
                    _joystickProxy = new JoystickProxy(null);
                    _joysticksMap = new Dictionary<JoystickType, IJoystick>
                    {
                        {JoystickType.Default, _joystick},
                        {JoystickType.Blob, _blobJoystick}
                    };

                    SetActiveJoystick(JoystickType.Default);
                }

                return _joystickProxy;
            }
        }

        /// <summary>
        /// Activates the matching joystick's GameObject, points the proxy at it, and deactivates
        /// every other one. Each map value must be a MonoBehaviour.
        /// </summary>
        public void SetActiveJoystick(JoystickType type)
        {
            foreach (var joystick in _joysticksMap)
            {
                if (joystick.Key == type)
                {
                    (joystick.Value as MonoBehaviour).gameObject.SetActive(true);
                    _joystickProxy.ChangeJoystick(joystick.Value);
                }
                else
                {
                    (joystick.Value as MonoBehaviour).gameObject.SetActive(false);
                }
            }
        }
    }
}
