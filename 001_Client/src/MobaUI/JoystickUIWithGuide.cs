/*
 * Extends the base joystick UI with a guide image that shares the stick's transparency, can be
 * shown or hidden, and is turned to point along the current touch offset. Init must run before
 * SetTouchOffset, because it caches the guide's RectTransform.
 */
namespace MobaUI {
    using UnityEngine;
    using UnityEngine.UI;

    public class JoystickUIWithGuide : JoystickUI {

        [SerializeField]
        private Image _guide;
        private RectTransform _rectTransformGuide;


        public override void Init(int nubMaxOffset) {
            base.Init(nubMaxOffset);

            _rectTransformGuide = _guide.transform as RectTransform;
        }

        public override void SetJoystickTransparency(float alpha) {
            base.SetJoystickTransparency(alpha);
            _guide.color = new Color(_guide.color.r, _guide.color.g, _guide.color.b, alpha);
        }

        public void SetGuideActive(bool isActive) {
            _guide.gameObject.SetActive(isActive);
        }

        public override Vector2 SetTouchOffset(Vector2 nubOffset) {
            var touchOffset = base.SetTouchOffset(nubOffset);

            // Vector2.Angle is unsigned (0..180), and the sign comes from the z of the cross
            // product. Example: offset (0,-1) gives angle 90 and cross z -1, so -90. Mathf.Sign(0)
            // is 1, so (-1,0) gives 180.
            var angle = Vector2.Angle(Vector2.right, nubOffset);
            var rotationSign = Mathf.Sign(Vector3.Dot(Vector3.forward, Vector3.Cross(Vector2.right, nubOffset)));
            var newAngle = angle * rotationSign;

            _guide.transform.rotation = Quaternion.Euler(_rectTransformGuide.rotation.x, _rectTransformGuide.rotation.y, newAngle);
            // The offset computed by the base joystick is returned to the caller.
            return touchOffset;
        }
    }
}
