/*
 * Shrinks local scale linearly from its value at Play to zero, and Stop restores the scale
 * recorded in Awake.
 */
using UnityEngine;

namespace Visual.Tweens
{
  [AddComponentMenu("FXTween/Scale To Zero")]
  public class ScaleToZeroTween : FXTween
  {
    Transform cachedTransform;
    Vector3 initialLocalScale;
    Vector3 startLocalScale;

    private void Awake()
    {
      cachedTransform = transform;
      initialLocalScale = transform.localScale;
    }

    protected override void lateUpdateTween()
    {
      // Scale (2,2,2) at Play with NormalizedTime 0.25 gives (1.5,1.5,1.5).
      cachedTransform.localScale = (1 - NormalizedTime) * startLocalScale;
    }

    protected override void startTween()
    {
      startLocalScale = transform.localScale;
    }

    protected override void resetTween()
    {
      cachedTransform.localScale = initialLocalScale;
    }
  }
}
