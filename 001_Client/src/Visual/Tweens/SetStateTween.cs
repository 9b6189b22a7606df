/*
 * On start plays the Animator state named in State; on Stop replays from its start, on layer 0,
 * the state layer 0 held at Awake.
 */
using UnityEngine;

namespace Visual.Tweens
{
  [RequireComponent(typeof (Animator))]
  [AddComponentMenu("FXTween/Set State")]
  public class SetStateTween : FXTween
  {
    public string State = "Hide";

    private Animator cachedAnimator;
    private AnimatorStateInfo initAnimatorStateInfo;

    private void Awake()
    {
      cachedAnimator = GetComponent<Animator>();
      initAnimatorStateInfo = cachedAnimator.GetCurrentAnimatorStateInfo(0);
    }

    protected override void startTween()
    {
      cachedAnimator.Play(State);
    }

    protected override void resetTween()
    {
      cachedAnimator.Play(initAnimatorStateInfo.nameHash, 0, 0);
    }
  }
}
