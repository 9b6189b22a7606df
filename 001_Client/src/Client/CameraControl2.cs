/*
 * Keeps a camera orbiting a target. CameraSettings holds pitch, yaw, distance and field of view.
 * In every LateUpdate, in play and edit mode, CameraControl2 applies that rotation and places the
 * camera Distance units behind the target. Listeners are then notified with the updated camera.
 */
using System;

using UnityEngine;

using Visual;

namespace Client
{
    [Serializable]
    public struct CameraSettings
    {
        [Range(0, 360)]
        public float Alpha;
        [Range(0, 180)]
        public float FOV;
        public float Distance;
        [Range(0, 360)]
        public float Beta;

        public Quaternion Rotation { get { return Quaternion.Euler(Alpha, Beta, 0); } }

        public static CameraSettings Lerp(CameraSettings from, CameraSettings to, float k)
        {
            // Slerp takes the shortest turn, so Beta 350 to 10 at k = 0.5 gives about 0 rather
            // than 180.
            Vector3 euler = Quaternion.Slerp(from.Rotation, to.Rotation, k).eulerAngles;

            return new CameraSettings()
            {
                Alpha = euler.x,
                Beta = euler.y,
                Distance = Mathf.Lerp(from.Distance, to.Distance, k),
                FOV = Mathf.Lerp(from.FOV, to.FOV, k),
            };
        }

        public static implicit operator CameraSettings(Shared.Battle.MapData.CameraSettings cs)
        {
            return new CameraSettings()
            {
                Alpha = cs.Alpha,
                Beta = cs.Beta,
                Distance = cs.Distance,
                FOV = cs.FOV,
            };
        }
    }

    [RequireComponent(typeof(Camera))]
    [ExecuteInEditMode]
    public class CameraControl2 : MonoBehaviour
    {
        [SerializeField]
        public CameraSettings Settings = new CameraSettings() { Distance = 20, Alpha = 40, Beta = 270, FOV = 26.9f };

        public Vector3 Offset;
        public Vector3 TargetPosition;
        public IVisualObjectTransformProvider TargetTransform;

        /// <summary>
        /// The default is an empty delegate, so LateUpdate can invoke it without a null check.
        /// </summary>
        public ValueChangedDelegate<Camera> OnCameraPostLateUpdate = (Camera a) => { };

        private Camera _camera;

        public Vector3 Position { get { return TargetTransform != null ? TargetTransform.Position : TargetPosition; } }

        private void Awake()
        {
            if (_camera == null)
                _camera = GetComponent<Camera>();
        }

        private void LateUpdate()
        {
            UpdateCamera();

            OnCameraPostLateUpdate(_camera);
        }

        public void UpdateCamera()
        {
            if (_camera != null)
            {
                _camera.fieldOfView = Settings.FOV;
            }

            // Rotation is set first because the position below is computed from it. With no
            // rotation and Distance 20, the camera sits at target plus offset plus (0, 0, -20),
            // looking along +z.
            transform.rotation = Settings.Rotation;
            transform.position = Position + Offset + transform.rotation * new Vector3(0, 0, -Settings.Distance);
        }
    }
}
