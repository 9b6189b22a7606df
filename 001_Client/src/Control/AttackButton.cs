using UnityEngine;
using UnityEngine.EventSystems;

namespace Control
{
	public class AttackButton : JoystickButton
	{
		[SerializeField]
		private GameObject _attackEffect;

		/// <summary>
		/// The mediator is told of the press even while disabled; only the pressed state and effect
		/// depend on being enabled.
		/// </summary>
		public override void OnPointerDown(PointerEventData eventData)
		{
			_mediator.StartPressedAttackButton(true);
			if (!_isDisabled)
			{
				IsPressed = true;
				_attackEffect.SetActive(true);
			}
		}

		public override void OnPointerUp(PointerEventData eventData)
		{
			if (!_isDisabled)
			{
				// Release is reported only when enabled.
				_mediator.StartPressedAttackButton(false);
				IsPressed = false;
			}
		}
	}
}
