/*
 * A skill button pressed by hovering rather than clicking. Entering it while usable registers it
 * with its BlobSkillsPanel. Leaving cancels it.
 */
using MobaUI;
using UnityEngine.EventSystems;

namespace Control
{
	public class BlobJoystickButton : JoystickButton, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler
	{
		private BlobSkillsPanel _panel;

		public void Init(BlobSkillsPanel panel)
		{
			_panel = panel;
		}

		public override float GetButtonDirection()
		{
			return 0f;
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (!_isDisabled && !_isCoolDown)
			{
				_panel.SetPressedButton(this);
				IsPressed = true;
			}
		}

		/// <summary>
		/// Only a button marked pressed on entry sends a cancel.
		/// </summary>
		public void OnPointerExit(PointerEventData eventData)
		{
			if (IsPressed)
			{
				IsPressed = false;
				_panel.CancelPressButton(this);
			}
		}
	}
}
