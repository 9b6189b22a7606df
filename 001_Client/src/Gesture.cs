using System.Collections.Generic;
using Client.Control;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using FiveCont = Client.Control;

[RequireComponent(typeof(Graphics))]
[RequireComponent(typeof(RectTransform))]
public class Gesture : MonoBehaviour,
    ISingleFingerGestureRecognizerHandler,
    IPointerDownHandler, IPointerUpHandler, IDragHandler
{
    //Unity Editor set fields for Gesture Class

    //The total number of gestures that we can recognize at the same time (not including MouseOver events)
    //You will want this set to 1 for most games, but if you are making a game with pinch-to-zoom functionality
    //you will want to set it to 2
    [Range(1, 10)] public int MaxFingers = 1;

    /// <summary>
    /// One recognizer per finger index, from 0 to MaxFingers-1.
    /// </summary>
    private List<SingleFingerGestureRecognizer> gestureRecognizers;


    public class GestureEvent : UnityEvent<Vector2, FiveCont.SingleFingerGestureRecognizer>
    {
    }

    //Unity Events that fire based on the state of the touches
    public GestureEvent OnTap = new GestureEvent();
    public GestureEvent OnHoldBegan = new GestureEvent();
    public GestureEvent OnHoldEnded = new GestureEvent();
    public GestureEvent OnPanBegan = new GestureEvent();
    public GestureEvent OnPanUpdated = new GestureEvent();
    public GestureEvent OnPanEnded = new GestureEvent();

    //Amount of time in seconds that a finger should be held in place for a Tap to be recognized.
    public const float TAP_TIME = 0.2f;

    //Gesture will not start if within 10 pixels of starting position
    public const float DEADZONE_RANGE = 10f;

    //IDragHandlers
    void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
    {
        // Each event is passed to every recognizer; each one decides whether the pointer belongs
        // to it.
        for (int i = 0, imax = gestureRecognizers.Count; i < imax; i++)
        {
            gestureRecognizers[i].OnPointerDown(eventData);
        }
    }


    void IPointerUpHandler.OnPointerUp(PointerEventData eventData)
    {
        for (int i = 0, imax = gestureRecognizers.Count; i < imax; i++)
        {
            gestureRecognizers[i].OnPointerUp(eventData);
        }
    }

    void IDragHandler.OnDrag(PointerEventData eventData)
    {
        for (int i = 0, imax = gestureRecognizers.Count; i < imax; i++)
        {
            gestureRecognizers[i].OnDrag(eventData);
        }
    }

    #region FromSingleFingerGestureRecognizer

    //These methods implement the SingleFingerGestureRecognizerHandler interface, allowing this class
    //to intercept and parse the callbacks from the gesture recognizers.

    void ISingleFingerGestureRecognizerHandler.OnTap(FiveCont.SingleFingerGestureRecognizer recognizer, Vector2 pos)
    {
        OnTap.Invoke(pos, recognizer);
    }

    void ISingleFingerGestureRecognizerHandler.OnHoldBegan(FiveCont.SingleFingerGestureRecognizer recognizer, Vector2 pos)
    {
        OnHoldBegan.Invoke(pos, recognizer);
    }

    /// <summary>
    /// Hold updates are not forwarded as an event.
    /// </summary>
    void ISingleFingerGestureRecognizerHandler.OnHoldUpdate(FiveCont.SingleFingerGestureRecognizer recognizer, Vector2 pos)
    {
    }

    void ISingleFingerGestureRecognizerHandler.OnHoldEnded(FiveCont.SingleFingerGestureRecognizer recognizer, Vector2 pos)
    {
        OnHoldEnded.Invoke(pos, recognizer);
    }

    void ISingleFingerGestureRecognizerHandler.OnPanBegan(FiveCont.SingleFingerGestureRecognizer recognizer, Vector2 pos)
    {
        OnPanBegan.Invoke(pos, recognizer);
    }

    void ISingleFingerGestureRecognizerHandler.OnPanUpdate(FiveCont.SingleFingerGestureRecognizer recognizer, Vector2 pos)
    {
        OnPanUpdated.Invoke(pos, recognizer);
    }

    void ISingleFingerGestureRecognizerHandler.OnPanEnded(FiveCont.SingleFingerGestureRecognizer recognizer, Vector2 pos)
    {
        OnPanEnded.Invoke(pos, recognizer);
    }

    #endregion

    /*Utility method that iterates over all gesture recognizers and returns true if
    at least one of the gesture recognizers is in a state other than Idle.
    **/
    public bool IsInteracting
    {
        get
        {
            for (int i = 0, imax = gestureRecognizers.Count; i < imax; i++)
            {
                if (gestureRecognizers[i].State != SingleFingerGestureRecognizer.StateT.Idle)
                {
                    return true;
                }
            }

            return false;
        }
    }

    //
    //Unity Methods
    //

    //Generate our gesture recognizers
    private void Awake()
    {
        // MaxFingers is read only here, so changing it after Awake has no effect.
        gestureRecognizers = new List<SingleFingerGestureRecognizer>(MaxFingers);

        for (int i = 0; i < MaxFingers; i++)
        {
            SingleFingerGestureRecognizer s = new SingleFingerGestureRecognizer();
            // The pointer id matches the loop index, so finger 0 goes to the first recognizer.
            s.PointerID = i;
            s.IgnorePanOnHold = false;
            s.MaxTapTime = TAP_TIME;
            s.DeadZoneRange = DEADZONE_RANGE;
            s.Handler = this;

            gestureRecognizers.Add(s);
        }
    }

    //Update our gesture recognizers
    private void Update()
    {
        for (int i = 0, imax = gestureRecognizers.Count; i < imax; i++)
        {
            gestureRecognizers[i].Update();
        }
    }

    //Utility method to clear all gesture listeners.
    public void ClearListeners()
    {
        OnTap.RemoveAllListeners();
        OnPanBegan.RemoveAllListeners();
        OnPanUpdated.RemoveAllListeners();
        OnPanEnded.RemoveAllListeners();
        OnHoldBegan.RemoveAllListeners();
        OnHoldEnded.RemoveAllListeners();
    }

    /*Handy method to take a point that is given in screen coordinates i.e. where the user
    actually touched on the screen and that returns where should that be in local coordinates
    **/
    public Vector2 ScreenToLocal(Vector2 p, Camera c)
    {
        Vector2 ret = Vector2.zero;
        // When the point misses the rectangle's plane, ret is left as set by that call.
        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform) transform, p, c, out ret);

        return ret;
    }
}
