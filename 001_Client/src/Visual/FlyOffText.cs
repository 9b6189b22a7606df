/*
 * Animates a floating text label and its shadow, which drift from their start point in
 * camera-aligned space and keep facing the camera. Init sets the text, colour and timing, assigns
 * per-scene render-queue materials, and records the start time and position. Each OnUpdate offsets
 * from that start by XSpeed times elapsed time sideways and by the curve value upward, both
 * rotated by the camera. OnAwake must run before Init, since Init uses the renderers it caches.
 */
using UnityEngine;
using Client;

namespace Visual
{
    public class FlyOffText : CachedMonoBehavior, ISetVisibility
    {
        [SerializeField] private float _speed;

        public AnimationCurve YPositionCurve;
        [SerializeField] private TextMesh _text;
        [SerializeField] private TextMesh _shadow;
        public float XSpeed = 1f;
        public float Duration = 1f;
        private MeshRenderer _textRenderer;
        private MeshRenderer _shadowRenderer;
        public float CameraZOffset;

        private Camera _camera;
        private Transform _cameraTransform;
        private float _startTime;
        private Vector3 _startPosition;
        private static RenderQueueManager mMaterialsTable = new RenderQueueManager();

        protected override void OnAwake()
        {
            base.OnAwake();
            _camera = Camera.main;
            _cameraTransform = _camera.transform;
            _textRenderer = _text.GetComponent<MeshRenderer>();
            _shadowRenderer = _shadow.GetComponent<MeshRenderer>();
        }

        public void Init(string text, float flyTime, Color color, float xSpeed)
        {
            var mMaterialsTable = NotSingleton<RenderQueueManager>.InstanceForScene(gameObject.scene);
            _textRenderer.material =
                mMaterialsTable.Acquire(_textRenderer.sharedMaterial, RenderQueueManager.RenderOrder.HealthText);
            _shadowRenderer.material =
                mMaterialsTable.Acquire(_shadowRenderer.sharedMaterial, RenderQueueManager.RenderOrder.HealthText);

            _text.text = text;
            _shadow.text = text;

            // Only the main text takes the colour; the shadow keeps its own.
            _text.color = color;

            _startTime = Time.time;
            _startPosition = Position;

            Duration = flyTime;
            XSpeed = xSpeed;
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            var lifeTime = Time.time - _startTime;
            Position = _startPosition
                       + _cameraTransform.rotation * new Vector3(XSpeed * lifeTime, YPositionCurve.Evaluate(lifeTime / Duration), CameraZOffset);
            LookAt(Position + _cameraTransform.rotation * Vector3.forward, _cameraTransform.rotation * Vector3.up);
        }


        public bool Visible
        {
            // Setter only. It toggles both renderers together and does not affect the position
            // updates.
            set
            {
                _textRenderer.enabled = value;
                _shadowRenderer.enabled = value;
            }
        }
    }
}
