/*
 * Plays a flipbook from a grid texture. Play shows the renderer and records the start time; Update
 * maps the elapsed time through FramesCurve to a frame index and shifts the material's texture
 * window to that cell.
 */
using UnityEngine;

namespace WELDAZO.ElbeTor.FX
{
    public class AnimatedSequence : MonoBehaviour
    {
        public int Collumns = 4;
        public int Rows = 4;
        public float TimeToLive = 1f;
        public AnimationCurve FramesCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        private float _startTime;
        private bool _isPlaying;
        private Renderer _renderer;
        private Material _material;

        public void Start()
        {
            _renderer = GetComponent<Renderer>();
            _material = _renderer.material;
            _renderer.enabled = false;
        }

        public void Update()
        {
            if (!_isPlaying)
            {
                return;
            }
            var timePast = Time.time - _startTime;
            if (timePast > TimeToLive)
            {
                _renderer.enabled = false;
            } else
            {
                var phase = timePast / TimeToLive;
                // The curve's value is the frame number, so the default 0-to-1 curve stays on
                // frame 0. For a 4x4 grid, a linear curve from 0 to 16 reaches frame 8 halfway,
                // and the minimum caps the index at 15.
                var currentFrame = Mathf.FloorToInt(FramesCurve.Evaluate(phase));
                var framesCount = Rows * Collumns;
                SetFrame(Mathf.Min(framesCount - 1, currentFrame));
            }
        }

        private void SetFrame(int frame)
        {
            var size = new Vector2(1f / Collumns, 1f / Rows); // image size of one frame
            // For example, frame 6 in a 4x4 grid is column 2, row 1, which gives an offset of
            // (0.5, 0.5); frame 0 gives (0, 0.75).
            var collumnId = frame % Collumns; 
            var rowId = frame / Collumns;
            var offsetX = collumnId * size.x;
            var offsetY = 1f - size.y - rowId * size.y; // image starts from upper left corner, so we need it
            var offset = new Vector2(offsetX, offsetY);
            _material.SetTextureScale("_MainTex", size);
            _material.SetTextureOffset("_MainTex", offset);

        }

        public void Play()
        {
            _isPlaying = true;
            _startTime = Time.time;
            _renderer.enabled = true;
        }

        public void Stop()
        {
            _isPlaying = false;
            _renderer.enabled = false;
        }
    }
}
