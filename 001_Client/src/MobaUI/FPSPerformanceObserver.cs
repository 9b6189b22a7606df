using UnityEngine;

namespace MobaUI
{
    /// <summary>
    /// Frame-rate measurement for the performance widget.
    /// </summary>
    public class FPSPerformanceObserver
    {
        public FPSCounter fpsCounter = new FPSCounter();
    }

    /// <summary>
    /// Counts frames and gives the rate every half second of unscaled time; canUpdateMinMax is true
    /// only on the frame a new rate was taken, so a minimum or maximum records each rate once.
    /// </summary>
    public class FPSCounter
    {
        private const float MEASURE_INTERVAL = 0.5f;

        public float fps;
        public bool canUpdateMinMax;

        private int _frames;
        private float _elapsed;

        public void Update()
        {
            _frames++;
            _elapsed += Time.unscaledDeltaTime;
            canUpdateMinMax = false;

            if (_elapsed >= MEASURE_INTERVAL)
            {
                fps = _frames / _elapsed;
                canUpdateMinMax = true;
                _frames = 0;
                _elapsed = 0f;
            }
        }
    }
}
