/*
 * Sinks an object along a height curve after a delay, driven by a state machine in Update that
 * moves Inactive to Wait to Move to Done. DieByTween fires when movement finishes and
 * RevieveByTween fires on ResetTween. Start reads the curve's last key time as the tween length,
 * so PlayTween is expected after Start. ExecuteInEditMode makes the same Update run in the editor.
 */
using UnityEngine;
using DG.Tweening;

[ExecuteInEditMode()]
public class TweenUndeground : MonoBehaviour {

    [SerializeField()]
    AnimationCurve underGroundCurve;
    [SerializeField()]
    float undergroundDelay;

    public enum State {
        Inactive,
        Wait,
        Move,
        Done
    }

    public delegate void TweenAction();

    /// <summary>
    /// Default no-op delegates let the callbacks be invoked without null checks.
    /// </summary>
    public TweenAction DieByTween = () => { };
    public TweenAction RevieveByTween = () => { };

    private Vector3 startPosition;
    private Vector3 shadowStartPosition;
    private float tweenDuration = 0.0f;
    private float startUndergroundTime;
    private float undergroundTime;
    private float endUndergroundTime;
    private State state;

    void Start() {
        undergroundTime = underGroundCurve[underGroundCurve.length - 1].time;
    }

    public void PlayTween(float srtartOffset) {
        startPosition = transform.localPosition;
        // srtartOffset lets a tween that already began be resumed partway. For example, delay 1,
        // offset 3 and curve length 1 give a start of now minus 2 and an end of now minus 1.
        startUndergroundTime = Time.time + undergroundDelay - srtartOffset;
        endUndergroundTime = startUndergroundTime + undergroundTime;

        // An already finished tween jumps straight to the final curve height and becomes Done
        // without invoking DieByTween.
        if (endUndergroundTime <= Time.time) {
            ChangeModelPosition(undergroundTime);
            this.state = State.Done;
        } else {
            this.state = State.Wait;
        }
    }

    public void ResetTween() {
        this.state = State.Inactive;
        RevieveByTween();
        // Restores the local position captured by the last PlayTween, including the X and Z it had
        // then.
        transform.localPosition = startPosition;
    }

    void Update() {
        switch (state) {
            case State.Inactive: {
                break;
            }
            case State.Wait: {
                this.Wait();
                break;
            }
            case State.Move: {
                this.MoveUndeground();
                break;
            }
            case State.Done: {
                break;
            }
        }
    }

    private void Wait() {
        if (Time.time >= startUndergroundTime) {
            this.state = State.Move;
        }
    }

    private void MoveUndeground() {
        if (Time.time <= endUndergroundTime) {
            // The curve is sampled by seconds since movement started, so its time axis is in
            // seconds.
            ChangeModelPosition(Time.time - startUndergroundTime);
        } else {
            this.state = State.Done;
            // State is set to Done before the callback, so DieByTween runs once even if it keeps
            // this component alive.
            DieByTween();
        }
    }

    private void ChangeModelPosition(float time) {
        float offsetValue = underGroundCurve.Evaluate(time);
        // Only Y changes, offset from the starting height rather than the current one, so the
        // curve value is an absolute offset.
        transform.localPosition = new Vector3(transform.localPosition.x, startPosition.y + offsetValue, transform.localPosition.z);
    }
}
