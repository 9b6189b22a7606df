/*
 * Told when the camera should be set to a world position, optionally animated, or move to one.
 */
using UnityEngine;
namespace Client.Visual.Controllers
{
	public interface IMiniMapController2Listener
	{
		void OnCameraShouldSet(Vector3 worldPos, bool animated);
		void OnCameraShouldMove(Vector3 worldPos);
	}
}
