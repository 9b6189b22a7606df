/*
 * In each LateUpdate, turns the object only about its own right axis so that its forward follows
 * the camera's view direction with the right-axis component removed.
 */
using UnityEngine;

public class WallOrientation : MonoBehaviour
{
    Camera _camera;

    void Start() {
        _camera = Camera.main;
    }
    void LateUpdate() {
        if (_camera != null) {
            Vector3 p1 = _camera.transform.forward - transform.right;
            Vector3 p2 = transform.right;
            Vector3 p3 = Vector3.Cross(p1, p2);
            p1 = Vector3.Cross(p2, p3);
            p1.Normalize();
            p3.Normalize();
            transform.rotation = Quaternion.LookRotation(p1, p3);
        }
    }
}
