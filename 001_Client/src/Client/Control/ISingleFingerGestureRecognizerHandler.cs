/*
 * Callbacks from a SingleFingerGestureRecognizer for tap, hold and pan gestures. Hold and pan each
 * report began, update and ended. Every call passes the recognizer itself, so one handler can
 * serve several recognizers and tell them apart.
 */
using UnityEngine;

namespace Client.Control
{
    public interface ISingleFingerGestureRecognizerHandler
    {
        void OnTap(SingleFingerGestureRecognizer recognizer, Vector2 pos);
        void OnHoldBegan(SingleFingerGestureRecognizer recognizer, Vector2 pos);
        void OnHoldUpdate(SingleFingerGestureRecognizer recognizer, Vector2 pos);
        void OnHoldEnded(SingleFingerGestureRecognizer recognizer, Vector2 pos);
        void OnPanBegan(SingleFingerGestureRecognizer recognizer, Vector2 pos);
        void OnPanUpdate(SingleFingerGestureRecognizer recognizer, Vector2 pos);
        void OnPanEnded(SingleFingerGestureRecognizer recognizer, Vector2 pos);
    }
}
