/*
 * Bottom-bar button of the main menu carrying a type, a modal flag and a notification badge, which
 * resizes itself when its Enable state changes: a disabled, selected button expands to show its
 * label and highlight, and an enabled one collapses to its icon.
 */
using System.Collections;
using UISystem;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Client.UI
{
	public class GUIMainMenuStateButtonView : UIButtonView
	{
		[SerializeField] private MainMenuButtonType _type;
		[SerializeField] private bool _modal;

		[SerializeField] private Image _imgNotificationBadge;
		[SerializeField] private TextMeshProUGUI _lblSectionName;
		[SerializeField] private Image _imgHighlight;
		[SerializeField] private Image _imgIcon;

		/// <summary>
		/// Horizontal padding on each side of the icon, and the label's x position and extra width
		/// in the expanded layout.
		/// </summary>
		[SerializeField] private int _offset;
		[SerializeField] private int _spacing;

		[SerializeField] private Color _selectedColor;
		[SerializeField] private Color _normalColor;

		private LayoutElement _layout;
		private LayoutElement layout
		{
			get
			{ 
				if(_layout == null)
					_layout = GetComponent<LayoutElement>();
				return _layout;
			}
		}

		public MainMenuButtonType Type
		{
			get { return _type; }
		}

		public bool IsModal
		{
			get { return _modal; }
		}

		/// <summary>
		/// A missing badge image is ignored, and enabled is written only on change.
		/// </summary>
		public void SwitchNotificationBadge(bool shouldShow)
		{
			if(_imgNotificationBadge == null)
				return;

			if(_imgNotificationBadge.enabled != shouldShow)
				_imgNotificationBadge.enabled = shouldShow;
		}



		public override bool Enable
		{
			get { return button.interactable; }
			set
			{
				if(button.interactable != value)
					button.interactable = value;

				// Layout changes run only while the object is active; otherwise only interactable
				// changes.
				if(isActiveAndEnabled && gameObject.activeSelf)
				{
					if(value)
						StartCoroutine(Collapse());
					else
						StartCoroutine(Expand());
				}
			}
		}

		[ContextMenu("Expand")]
		private IEnumerator Expand()
		{
			_lblSectionName.enabled = true;
			_imgHighlight.enabled = true;

			// wait for next frame, so we can get appropriate bounds
			yield return new WaitForEndOfFrame();

			// Example: icon 60 wide, label 100, offset 10 and spacing 8 give 60 + 100 + 20 + 8 =
			// 188.
			layout.preferredWidth = _imgIcon.rectTransform.rect.size.x + _lblSectionName.bounds.size.x + _offset*2 + _spacing;

			Vector2 pos  = _imgIcon.rectTransform.anchoredPosition;
			pos.x = _offset;
			_imgIcon.rectTransform.anchoredPosition = pos;

			pos  = _lblSectionName.rectTransform.anchoredPosition;
			pos.x = _spacing;
			_lblSectionName.rectTransform.anchoredPosition = pos;

			_lblSectionName.color = _selectedColor;
			_imgIcon.color = _selectedColor;
		}

		[ContextMenu("Collapse")]
		private IEnumerator Collapse()
		{
			_lblSectionName.enabled = false;
			_imgHighlight.enabled = false;

			// wait for next frame, so we can get appropriate bounds
			yield return new WaitForEndOfFrame();

			// Collapsed width is the icon plus both paddings; the same example gives 60 + 20 = 80.
			layout.preferredWidth = _imgIcon.rectTransform.rect.size.x + _offset*2;

			Vector2 pos  = _imgIcon.rectTransform.anchoredPosition;
			pos.x = _offset;
			_imgIcon.rectTransform.anchoredPosition = pos;

			_imgIcon.color = _normalColor;
		}
	}
}
