/*
 * Lifts a target transform along a height curve loaded from a data asset while a unit is in the
 * sky until a given battle time. Play starts the flight, or retimes it if the end time changes.
 * CalculateFlyTime converts the remaining battle time into local Time.time. Each frame, Update
 * pins the target's Y to zero and LateUpdate then adds the curve height, so the offset never
 * accumulates across frames. The curve's own time axis is stretched to fit the flight duration.
 */
using UnityEngine;
using Client;

public class InSkyTween : MonoBehaviour
{
    private AnimationCurve _trajectoryCurve;

    [SerializeField]
    private Transform _targetTransform;

    private bool _inSky;
    private float _tillTime;
    private float _startTime;
    private float _flyTime;

    private Shared.Time _inTheSkyTillTime;

    private float _prevHeight;

    public void Awake()
    {
        var data = ResourceSystem.Instance.LoadAsset<InSkyTweenData>("Assets/_DATA/Common/Animations/InSkyTweenData.asset");

        if (data != null)
        {
            _trajectoryCurve = data.FlyTrajectory;
        }
        else
        {
            Log.e("Cant find _trajectoryCurve in {0}", name);
        }

        if (_targetTransform == null)
        {
            Log.e("Cant find _targetTransform in {0}", name);
        }
    }

    public void Play(Shared.Time inTheSkyTillTime, Shared.Time worldTime)
    {
        if (!_inSky)
        {
            _inTheSkyTillTime = inTheSkyTillTime;
            _inSky = true;

            _startTime = Time.time;
            CalculateFlyTime(inTheSkyTillTime, worldTime);
        }
        else
        {
            // When already flying, only the end time and duration are recomputed and _startTime is
            // kept, so the curve position can jump when the new duration differs.
            if (inTheSkyTillTime != _inTheSkyTillTime)
            {
                CalculateFlyTime(inTheSkyTillTime, worldTime);
            }
        }
    }

    private void CalculateFlyTime(Shared.Time inTheSkyTillTime, Shared.Time worldTime)
    {
        // The remaining battle time is mapped onto the local clock. For example, an end time 3
        // seconds after worldTime gives _tillTime = Time.time + 3 and _flyTime = 3.
        _tillTime = Time.time + (inTheSkyTillTime - worldTime).Seconds;
        _flyTime = _tillTime - Time.time;
    }

    private void Update()
    {
        if (!_inSky || _targetTransform == null)
            return;

        _targetTransform.position = new Vector3(_targetTransform.position.x, 0.0f, _targetTransform.position.z);
    }

    //переносим на LateUpdate, чтобы выполнить после смены формы


    private void LateUpdate()
    {
        if (!_inSky || _targetTransform == null || _trajectoryCurve == null)
            return;

        // The last key's time is the curve's length, so elapsed time is scaled to it. For example,
        // with a curve ending at 1.0, _flyTime 2 and 1 second elapsed, t is 0.5.
        float flyDuration = _trajectoryCurve[_trajectoryCurve.keys.Length - 1].time;
        float t = ((Time.time - _startTime) / _flyTime) * flyDuration;
        float heightOffset = _trajectoryCurve.Evaluate(t);
        // Adds to the Y that Update reset to zero earlier this frame, so the height equals the
        // curve value rather than a running sum.
        _targetTransform.position = new Vector3(_targetTransform.position.x, _targetTransform.position.y + heightOffset, _targetTransform.position.z);

        // The flight ends only after this frame's height is applied, so the last curve value is
        // still set on the frame the flight finishes.
        if (Time.time >= _tillTime)
        {
            _inSky = false;
        }
    }
}
