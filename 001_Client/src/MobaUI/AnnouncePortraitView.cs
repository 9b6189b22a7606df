/*
 * Shows an announce portrait with an optional cross overlay. Awake only logs missing image
 * references. Setup shows the whole object with the given sprite, hides it when the sprite is
 * null, and sets the cross's active state separately from the portrait.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MobaUI
{
    public class AnnouncePortraitView : MonoBehaviour
    {
        [SerializeField]
        private Image _portrait;

        [SerializeField]
        private Image _cross;

        void Awake()
        {
            if (_portrait == null)
            {
                Log.e("AnnouncePortrait.Awake: _portrait is null");
            }

            if (_cross == null)
            {
                Log.e("AnnouncePortrait.Awake: _cross is null");
            }
        }

        public void Setup(Sprite portrait, bool isCross)
        {
            // When _portrait is unassigned, the object's visibility is left unchanged.
            if (_portrait != null)
            {
                if (portrait != null)
                {
                    if (!gameObject.activeSelf)
                        gameObject.SetActive(true);

                    _portrait.sprite = portrait;
                }
                else
                {
                    if (gameObject.activeSelf)
                        gameObject.SetActive(false);
                }
            }

            // Runs after either branch above, including when the portrait object has just been
            // hidden.
            if (_cross != null)
            {
                _cross.gameObject.SetActive(isCross);
            }
        }
    }
}
