/*
 * Tap joystick callbacks keyed by an integer id: tap, press, long press, move with a cancel-zone
 * flag, cancel, and release with power and direction.
 */
using Shared;
using UnityEngine;
namespace Client.Control
{
	public interface ITapJoystickHandler
	{
		void OnTap(int id, Vector2 screenPos);
		void OnPress(int id);
		void OnLongPress(int id);
		void OnMove(int id, float power, Vector2 direction, bool cancelZone);
		void OnCancel(int id);
		void OnRelease(int id, float power, Vector2 direction);
	}
}
