/*
 * Draws the blob's move stick: Show activates it and puts both base and hat at the touch point,
 * UpdatePosition moves only the hat to follow the finger, and Hide deactivates it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MobaUI
{
    public class BlobMoveControl : MonoBehaviour
    {
        [SerializeField]
        private Image _baseImage = null;
        [SerializeField]
        private Image _hatImage = null;

        private RectTransform _baseRect = null;
        private RectTransform _hatRect = null;

        private void Awake()
        {
            // Both images must sit on RectTransforms; otherwise the cast yields null and Show
            // fails.
            _baseRect = _baseImage.transform as RectTransform;
            _hatRect = _hatImage.transform as RectTransform;
        }
        
        public void Show(Vector2 position)
        {
            gameObject.SetActive(true);

            _baseRect.position = position;
            _hatRect.position = position;
        }

        public void UpdatePosition(Vector2 position)
        {
            _hatRect.position = position;
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
