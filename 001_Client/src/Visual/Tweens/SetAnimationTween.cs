/*
 * Plays Clip by name on the sibling Animation when the tween starts, and on Stop plays the clip
 * that was its default at Awake; it does no per-frame work.
 */
using UnityEngine;

namespace Visual.Tweens
{
  [AddComponentMenu("FXTween/Set Animation")]
  [RequireComponent(typeof (Animation))]
  public class SetAnimationTween : FXTween
  {
    public AnimationClip Clip;

    private Animation cachedAnimation;
    AnimationClip initialClip;

    private void Awake()
    {
      cachedAnimation = GetComponent<Animation>();
      initialClip = cachedAnimation.clip;
    }

    protected override void startTween()
    {
      cachedAnimation.Play(Clip.name);
    }

    protected override void resetTween()
    {
      cachedAnimation.Play(initialClip.name);
    }
  }
}
