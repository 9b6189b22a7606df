/*
 * Gesture handler that receives each raw touch phase (began, moved, ended and canceled) as a 2D
 * position with a camera.
 */
using UnityEngine;
namespace Client.Control.Gesture
{
    public interface IMetaGestureHandler : IGestureHandler
    {
        void OnTouchBegan(Vector2 position, Camera cam);
        void OnTouchMoved(Vector2 position, Camera cam);
        void OnTouchEnded(Vector2 position, Camera cam);
        void OnTouchCanceled(Vector2 position, Camera cam);
    }
}
