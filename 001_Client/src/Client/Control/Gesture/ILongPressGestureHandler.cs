/*
 * Gesture handler that receives a long press as a 2D position and a camera.
 */
using UnityEngine;
namespace Client.Control.Gesture
{
	public interface ILongPressGestureHandler : IGestureHandler
	{
		void OnLongPress(Vector2 position, Camera cam);
	}
}
