/*
 * Joystick UI variant with two underlay and nub image pairs, one for a normal look and one for a
 * can-cancel look; SetState shows one pair and hides the other. Transparency is written to all
 * four images, so switching pairs keeps the same alpha. Each entry point first checks that all
 * four serialized images are assigned, and it logs and returns when one is missing. Unlike the
 * guide variant, SetJoystickTransparency does not call the base implementation, so only these four
 * images change.
 */
namespace MobaUI {
    using UnityEngine;
    using UnityEngine.UI;

    public class MiniJoystickUi : JoystickUI {
        [SerializeField]
        private Image _underlayNormal;
        [SerializeField]
        private Image _underlayCanCancel;
        [SerializeField]
        private Image _nubNormal;
        [SerializeField]
        private Image _nubCanCancel;

        public enum MiniJoystickState {
            Normal,
            CanCancel
        }

        /// <summary>
        /// The base Init runs even when an image is missing; the check after it only logs the
        /// problem.
        /// </summary>
        public override void Init(int nubMaxOffset) {
            base.Init(nubMaxOffset);

            if (!IsValidPrefab()) {
                return;
            }
        }

        public void SetState(MiniJoystickState state) {
            if (!IsValidPrefab()) {
                return;
            }

            switch (state) {
            case MiniJoystickState.Normal:
                _underlayNormal.gameObject.SetActive(true);
                _nubNormal.gameObject.SetActive(true);
                _underlayCanCancel.gameObject.SetActive(false);
                _nubCanCancel.gameObject.SetActive(false);
                break;

            case MiniJoystickState.CanCancel:
                _underlayNormal.gameObject.SetActive(false);
                _nubNormal.gameObject.SetActive(false);
                _underlayCanCancel.gameObject.SetActive(true);
                _nubCanCancel.gameObject.SetActive(true);
                break;
            // Reached only for a value cast into the enum outside its two members; the images are
            // left as they were.
            default:
                Log.e("MiniJoystickUi.SetState: unhandled case: {0}", state.ToString());
                break;
            }
        }

        /// <summary>
        /// The alpha is written to all four images, hidden or not, so the pair that SetState shows
        /// later already has it.
        /// </summary>
        public override void SetJoystickTransparency(float alpha) {
            if (!IsValidPrefab()) {
                return;
            }

            _nubNormal.color = new Color(_nubNormal.color.r, _nubNormal.color.g, _nubNormal.color.b, alpha);
            _underlayNormal.color = new Color(_underlayNormal.color.r, _underlayNormal.color.g, _underlayNormal.color.b, alpha);
            _nubCanCancel.color = new Color(_nubCanCancel.color.r, _nubCanCancel.color.g, _nubCanCancel.color.b, alpha);
            _underlayCanCancel.color = new Color(_underlayCanCancel.color.r, _underlayCanCancel.color.g, _underlayCanCancel.color.b, alpha);
        }

        /// <summary>
        /// Stops at the first unassigned image, so each call logs at most one missing field.
        /// </summary>
        private bool IsValidPrefab() {
            if (_underlayNormal == null) {
                Log.e("MiniJoystickUi.SetState: _underlayNormal is null");
                return false;
            }
            if (_nubNormal == null) {
                Log.e("MiniJoystickUi.SetState: _nubNormal is null");
                return false;
            }
            if (_underlayCanCancel == null) {
                Log.e("MiniJoystickUi.SetState: _underlayCanCancel is null");
                return false;
            }
            if (_nubCanCancel == null) {
                Log.e("MiniJoystickUi.SetState: _nubCanCancel is null");
                return false;
            }

            return true;
        }
    }
}
