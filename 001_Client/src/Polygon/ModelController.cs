/*
 * Moves a character on the polygon and forwards its animation to one of two controllers. Init
 * stores the blended and clipped controllers. SetAnimationType enables the chosen controller,
 * disables the other and sets up its animator. Move turns the character toward its step and
 * switches between run and idle. Update copies the inspector playback speed into the active
 * controller each frame.
 */
namespace Polygon
{
    using Client;
    using UnityEngine;
    using Visual;

    public class ModelController : MonoBehaviour
    {
        public BlendedAnimationController   BlendedAnimationController;
        public ClippedAnimationController   ClippedAnimationController;
        public string                       Name                        { get; private set; }
        public IAnimationController         CurrentAnimationController  { get; private set; }

        [SerializeField]
        private float                       _characterSpeed;
        [SerializeField]
        private float                       _playBackSpeed;
        private bool _isMove;

        public void SyncSettings()
        {
            _characterSpeed = 4;
            _playBackSpeed = 1;
        }

        public void Init(BlendedAnimationController blendedAnimationController, ClippedAnimationController clippedAnimationController, AnimationType animationType)
        {
            this.BlendedAnimationController = blendedAnimationController;
            this.CurrentAnimationController = this.BlendedAnimationController;

            this.ClippedAnimationController = clippedAnimationController;
            SetAnimationType(animationType);
        }

        private void Start()
        {
            PolygonCameraControl cameraController = FindObjectOfType<PolygonCameraControl>();
            // The camera is only given this model when it has no target, so an existing target is
            // kept.
            if (cameraController != null && cameraController.Target == null)
            {
                cameraController.SetTarget(transform);
            }
        }

        void Update()
        {
            if (CurrentAnimationController.PlayBackSpeed != _playBackSpeed) CurrentAnimationController.PlayBackSpeed = _playBackSpeed;
        }

        public void Move(Vector3 direction)
        {
            if (direction == Vector3.zero)
            {
                // Idle is played once, on the first zero direction after movement, and later zero
                // calls return early.
                if (!_isMove) return;
                _isMove = false;
                CurrentAnimationController.PlayAnimationIdle();
                return;
            }
            _isMove = true;
            // Run is requested on every frame of movement, not only when movement starts.
            CurrentAnimationController.PlayAnimationRun();
            // The step is direction times speed times frame time; at speed 4 and 0.02 s a unit
            // direction moves 0.08 units.
            Vector3 newPos = transform.position + direction * _characterSpeed * Time.deltaTime;
            transform.LookAt(newPos);
            transform.position += direction * _characterSpeed * Time.deltaTime;
        }

        public void SetAnimationType(AnimationType animationType)
        {
            if (animationType == AnimationType.Blended)
            {
                CurrentAnimationController = this.BlendedAnimationController;
                ClippedAnimationController.enabled = false;
                BlendedAnimationController.enabled = true;
            }
            else
            {
                CurrentAnimationController = this.ClippedAnimationController;
                this.ClippedAnimationController.enabled = true;
                this.BlendedAnimationController.enabled = false;
            }

            // The newly active controller is set up only after the enable flags have changed.
            CurrentAnimationController.SetupAnimator();
        }

        public void SetName(string name)
        {
            Name = name;
        }
    }
}
