/*
 * Keeps a cancel area on screen only while at least one TapJoystick has reserved it. It also
 * answers whether a screen point lies inside that area. Reservations are capped by _reserveCount.
 * The game object is deactivated in Awake, shown when the first reservation succeeds, and hidden
 * again when the last holder releases it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Client.Control
{
    public class JoystickCancelZone : MonoBehaviour
    {
        private RectTransform _rt;
        private bool _isZoneVisible;
        
        [SerializeField]
        private int _reserveCount = 1;

        private List<TapJoystick> _holders = new List<TapJoystick>();

        private void Awake()
        {
            // Deactivates its own game object at startup. The object stays inactive until a
            // reservation succeeds.
            HideZone();
            _rt = GetComponent<RectTransform>();    
        }

        public bool IsZoneContainTouch(Vector2 pos, Camera cam)
        {
            return RectTransformUtility.RectangleContainsScreenPoint(_rt, pos, cam);
        }

        /// <summary>
        /// Fails if the holder already has a reservation or if the zone is full. With the default
        /// count of 1, a second joystick gets false until the first one releases.
        /// </summary>
        public bool TryReserveZone(TapJoystick holder)
        {
            bool result = false;
            
            if (_holders.Count < _reserveCount 
                && !_holders.Contains(holder))
            {
                _holders.Add(holder);
                
                ChangeZoneVisibility(true);
                
                result = true;
            }

            return result;
        }

        public void ReleaseZone(TapJoystick holder)
        {
            // Releasing a holder that has no reservation does nothing. The zone hides only when no
            // holders remain.
            if (_holders.Contains(holder))
            {
                _holders.Remove(holder);
                if (_holders.Count == 0)
                {
                    ChangeZoneVisibility(false);
                }
            }
        }

        private void ChangeZoneVisibility(bool shouldBeVisible)
        {
            // _isZoneVisible is checked so that ShowZone and HideZone run only when the visibility
            // actually changes.
            if (shouldBeVisible && !_isZoneVisible)
            {
                ShowZone();
            }

            if (!shouldBeVisible && _isZoneVisible)
            {
                HideZone();
            }
        }

        private void ShowZone()
        {
            _isZoneVisible = true;
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
        }

        private void HideZone()
        {
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);    
            }

            _isZoneVisible = false;
        }
    }
}
