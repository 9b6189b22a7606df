/*
 * Stretches a channeling beam from the source anchor toward the target anchor. On Play it
 * positions the beam, aims it and scales its Z by distance over its authored length, for example
 * 12 over 6 giving 2. Each frame it is pinned back to the source anchor after the base movement.
 */
using UnityEngine;

namespace Visual
{
    public class TeleporterChanneling : DispatchBehaviour
    {
        [SerializeField]
        private float fxDefaultLength = 6.0f;

        public override void Play()
        {
            Position = _sourceAnchorTransform.Position;
            LookAt(_targetAnchorTransform.Position, Vector3.up);

            float distance = (_sourceAnchorTransform.Position - _targetAnchorTransform.Position).magnitude;

            Scale = new Vector3(1, 1, distance / fxDefaultLength);

            base.Play();
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            Position = _sourceAnchorTransform.Position;
        }
    }
}
