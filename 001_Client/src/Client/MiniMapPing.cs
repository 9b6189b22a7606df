/*
 * Animates a minimap ping marker. Ping stores the end time, resets the circle's scale and clock,
 * and picks the circle colour by notification kind. Each frame, Update advances a looping
 * one-second clock and samples the curve for the circle's scale. When AutoDestroy is set and the
 * end time has passed, Update returns the object to the pool.
 */
using UnityEngine;
using UnityEngine.UI;

using static Shared.Battle.Common;

namespace Client
{
    public class MiniMapPing : MonoBehaviour
    {
        [SerializeField]
        private AnimationCurve _curve;
        [SerializeField]
        private Image _pingCircle;
        [SerializeField]
        private Color _attackColor;
        [SerializeField]
        private Color _warningColor;
        [SerializeField]
        private Color _defencecColor;
        [SerializeField]
        private Color _roshanColor;

        public bool AutoDestroy;

        public RectTransform CachedRectTransform
        {
            get
            {
                if (_cachedRectTransform == null) { _cachedRectTransform = transform as RectTransform; }
                return _cachedRectTransform;
            }
        }

        public float TillTime
        {
            get { return tillTime; }
        }

        private float tillTime;

        private RectTransform _cachedRectTransform;
        private float _animationTime;

        /// <summary>
        /// tillTime is compared with Time.time in Update, so it is an absolute time such as
        /// Time.time + 3, not a duration.
        /// </summary>
        public void Ping(float tillTime, PingNotification ping)
        {
            this.tillTime = tillTime;
            _pingCircle.rectTransform.localScale = Vector2.zero;
            _animationTime = 0;
            // Any notification kind not matched below leaves the circle white.
            Color color = Color.white;
            switch (ping)
            {
                case PingNotification.Warning:
                    color = _warningColor;
                    break;
                case PingNotification.Attack:
                    color = _attackColor;
                    break;
                case PingNotification.Defence:
                    color = _defencecColor;
                    break;
                case PingNotification.Roshan:
                    color = _roshanColor;
                    break;
            }
            _pingCircle.color = color;
        }

        private void Update()
        {
            _animationTime += Time.deltaTime;
            // The clock wraps once it reaches one second, so the curve is sampled on 0 to 1 and
            // the pulse repeats. For example, 0.98 plus a 0.03 frame gives 1.01, which resets to
            // 0.
            if (_animationTime >= 1) { _animationTime = 0; }
            if (AutoDestroy && Time.time > tillTime)
            {
                GameObjectsPool.SafeDespawn(gameObject);
            }
            // The scale is still written in the same frame that the despawn is requested.
            float scale = _curve.Evaluate(_animationTime);
            _pingCircle.rectTransform.localScale = new Vector2(scale, scale);
        }
    }
}
