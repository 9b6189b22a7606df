/*
 * Shows a marker at a screen position or hides it. Show activates the object before positioning
 * it, so Awake has cached the RectTransform on first activation.
 */
using UnityEngine;

namespace MobaUI
{
	public class BlobAttackControl : MonoBehaviour
	{
		private RectTransform _rectTransform;

		private void Awake()
		{
			_rectTransform = base.transform as RectTransform;
		}

		public void Show(Vector2 position)
		{
			base.gameObject.SetActive(true);
			_rectTransform.position = position;
		}

		public void Hide()
		{
			base.gameObject.SetActive(false);
		}
	}
}
