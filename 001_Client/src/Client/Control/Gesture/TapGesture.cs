/*
 * Reports a tap when an Active touch is lifted within TapTime of going down and within a fail-zone
 * radius of where it started. Both tests are made only at pointer up, so a touch that drifts out
 * and comes back still counts.
 */
namespace Client.Control.Gesture
{
    public class TapGesture : Gesture
    {
        protected ITapGestureHandler _handler;
        
        /// <summary>
        /// Kept as a squared distance so the release test needs no square root. The default of 256
        /// is a radius of 16.
        /// </summary>
        private float _failZoneSqrRadius = 256f;

        public TapGesture(IGestureHandler handler, float tapTime)
        {
            Handler = handler;
            TapTime = tapTime;
            Type = GestureType.Tap;
        }
        
        public TapGesture(IGestureHandler handler, float tapTime, float failZoneRadius): this(handler, tapTime)
        {
            // Squared once here: a fail-zone radius of 20 is stored as 400.
            _failZoneSqrRadius = failZoneRadius * failZoneRadius;
        }

        public float TapTime { get; set; }
        
        public override IGestureHandler Handler 
        {
            get => _handler;
            protected set => _handler = (ITapGestureHandler) value;
        }
        
        protected override void OnPointerUp(PointerData data)
        {
            if (data.id == INVALID_TOUCH_ID) return;

            // Moving by (10, 10) gives a squared distance of 200, which is under the default 256,
            // so it counts as inside. Moving by (12, 12) gives 288, which counts as outside.
            bool currentZone = (data.currentPosition - data.startPosition).sqrMagnitude < _failZoneSqrRadius;

            if (Active)
            {
                // The time limit is inclusive, so a touch held for exactly TapTime still taps.
                if (currentZone && data.touchTime <= TapTime)
                {
                    _handler.OnTap(data.currentPosition, data.camera);
                }
            }
        }
    }
}
