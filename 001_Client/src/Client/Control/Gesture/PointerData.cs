/*
 * Holds the state of one pointer: its id, its start, previous and current positions, its timing,
 * and the camera it was seen through. It also carries a small countdown, refreshed by MoveTick and
 * wound down by Tick, that tells whether the pointer moved within the last two Ticks.
 */
using UnityEngine;

namespace Client.Control.Gesture
{
    public struct PointerData
    {
        public int id;
        public Vector2 startPosition;
        
        public Vector2 prevPosition;
        public Vector2 currentPosition;
        public float startTime;
        public float touchTime;
        public Camera camera;
        
        /// <summary>
        /// MoveTick sets this to 2 and each Tick takes one off, never going below 0. After a
        /// MoveTick, Moved() is true after the first Tick (value 1) and false after the second
        /// (value 0).
        /// </summary>
        private int _moveSemaphore;

        public bool Moved()
        {
            return _moveSemaphore > 0;
        }

        public void Tick()
        {
            _moveSemaphore--;
            if (_moveSemaphore <= 0)
            {
                _moveSemaphore = 0;
            }
        }

        public void MoveTick()
        {
            _moveSemaphore = 2;
        }
        
        /// <summary>
        /// Copies every public field but not _moveSemaphore, so the receiver keeps its own move
        /// countdown.
        /// </summary>
        public void Copy(PointerData data)
        {
            id = data.id;
            startPosition = data.startPosition;
            prevPosition = data.prevPosition;
            currentPosition = data.currentPosition;
            startTime = data.startTime;
            touchTime= data.touchTime;
            camera = data.camera;
        }
    }
}
