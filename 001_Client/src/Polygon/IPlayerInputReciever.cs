/*
 * Receives a 3D move direction and integer hotkey presses.
 */
using UnityEngine;

namespace Polygon
{
    public interface IPlayerInputReciever
    {
        void Move(Vector3 direction);
        void PushHotKey(int key);
    }
}
