/*
 * A placeholder IJoystickButton with no visual. Most members only log "NotImplemented" and return
 * neutral values, while ChangeIcon, Enable and Disable do nothing. SetClicked and its setter are
 * the only ways to change state.
 */
using Client.Battle;
using Geom2d;

namespace MobaUI
{
	public class FakeJoystickButton : IJoystickButton
	{
		public bool IsClicked { get; set; }

		public JoystickButtonType JoystickButtonType { get; private set; }

		/// <summary>
		/// Nothing in this class assigns IsPressed, so it always reads false.
		/// </summary>
		public bool IsPressed { get; private set; }

		/// <summary>
		/// Returns zero after logging, so callers get no direction.
		/// </summary>
		public float GetButtonDirection()
		{
			Log.e("NotImplemented");
			return 0f;
		}

		public Vector GetButtonPosition()
		{
			Log.e("NotImplemented");
			return new Vector(0f, 0f);
		}

		public void ChangeIcon(ushort iconId)
		{
		}

		public void Enable()
		{
		}

		public void Disable(string message)
		{
		}

		public void SetCoolDown(float f, float coolDownTime)
		{
			Log.e("NotImplemented");
		}

		public void SetUnderStatus()
		{
			Log.e("NotImplemented");
		}

		public void ResetUnderStatus()
		{
			Log.e("NotImplemented");
		}

		public void AfterCast()
		{
			Log.e("NotImplemented");
		}

		public void Clear()
		{
			Log.e("NotImplemented");
		}

		public void EndBattle()
		{
			Log.e("NotImplemented");
		}

		public void SetCanCancel(bool isCan)
		{
			Log.e("NotImplemented");
		}

		public void CancelUse()
		{
			Log.e("NotImplemented");
		}

		public void SetClicked(bool isPressed)
		{
			IsClicked = isPressed;
		}
	}
}
