/*
 * Base for effect tweens: Play, only while enabled, records the start time and calls startTween;
 * each LateUpdate then calls lateUpdateTween until Stop, which also runs on disable and calls
 * resetTween. The run does not end by itself at Duration.
 */
using UnityEngine;

namespace Visual.Tweens
{
  public class FXTween : MonoBehaviour
  {
    public float Duration = 0.2f;

    public bool UseRetimingCurve;

    [Tooltip("Should retime value from [0, 1] to [0, 1]")]
    public AnimationCurve RetimingCurve;

    private float startTime;
    private bool isRunning;

    private void LateUpdate()
    {
      if (isRunning)
      {
        lateUpdateTween();
      }
    }

    public float NormalizedTime
    {
      get
      {
        // With Duration 0.2, 0.05 s after Play gives 0.25, and anything past 0.2 s gives 1.
        var time = Mathf.Clamp01((Time.time - startTime) / Duration);
        if (UseRetimingCurve)
        {
          // The curve remaps the clamped value and its output is returned as is.
          time = RetimingCurve.Evaluate(time);
        }

        return time;
      }
    }

    public void Play()
    {
      if (enabled)
      {
        isRunning = true;
        startTime = Time.time;
        startTween();
      }
    }

    public void Stop()
    {
      isRunning = false;
      resetTween();
    }

    private void OnDisable()
    {
      Stop();
    }

    protected virtual void startTween()
    {
    }

    protected virtual void lateUpdateTween()
    {
    }

    protected virtual void resetTween()
    {
    }
  }
}
