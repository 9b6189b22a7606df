/*
 * After movement each frame, rolls the object about its forward axis so that its up vector points
 * toward the camera's position, projected onto the plane across that axis.
 */
using UnityEngine;

public class BulletOrientation : MonoBehaviour {

    Camera _camera;

    void Start() {
        _camera = Camera.main;
    }

    void LateUpdate() {
        if (_camera != null) {
            Vector3 p1 = _camera.transform.position - transform.position;
            Vector3 p2 = transform.forward;
            Vector3 p3 = Vector3.Cross(p1, p2);
            p1 = Vector3.Cross(p2, p3);
            p1.Normalize();
            p3.Normalize();
			transform.rotation = Quaternion.LookRotation(transform.forward, p1);
        }
    }
}
