/*
 * Gesture handler that receives a tap as a 2D position and a camera.
 */
using UnityEngine;
namespace Client.Control.Gesture
{
	public interface ITapGestureHandler : IGestureHandler
	{
		void OnTap(Vector2 position, Camera cam);
	}
}
