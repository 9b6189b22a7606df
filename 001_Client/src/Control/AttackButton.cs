using UnityEngine;
using UnityEngine.EventSystems;

namespace Control
{
	public class AttackButton : JoystickButton
	{
		[SerializeField]
		private GameObject _attackEffect;

		/// <summary>
		/// A press is reported, and the pressed state and effect set, only while enabled.
		/// </summary>
		public override void OnPointerDown(PointerEventData eventData)
		{
			if (!_isDisabled)
			{
				_mediator.StartPressedAttackButton(true);
				IsPressed = true;
				_attackEffect.SetActive(true);
			}
		}

		public override void OnPointerUp(PointerEventData eventData)
		{
			if (IsPressed)
			{
				// Release is reported for each reported press, also one disabled while held.
				_mediator.StartPressedAttackButton(false);
				IsPressed = false;
			}
		}
	}
}
