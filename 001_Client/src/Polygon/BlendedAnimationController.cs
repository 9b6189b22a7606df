/*
 * Drives a character animator whose states are selected by boolean parameters, one per animation
 * name. Init stores the controller, builds the name list from the animator's current parameters
 * and selects Idle. SetupAnimator then assigns the stored controller and sets the Idle bool.
 * Playing an animation clears the previous bool before setting the new one and raises
 * OnAnimationChanged.
 */
namespace Polygon
{
    using System;
    using System.Collections.Generic;
    using Visual;
    using UnityEngine;

    public class BlendedAnimationController : CachedMonoBehavior, IAnimationController
    {
        [SerializeField] private RuntimeAnimatorController _transitionAnimator;
        
        public List<string> AnimationKeys = new List<string>();

        public event Action<string> OnAnimationChanged;

        public float PlayBackSpeed { get; set; }
        public string CurrentAnimation { get; private set; }

        public void Init(RuntimeAnimatorController transitionAnimator)
        {
            _transitionAnimator = transitionAnimator;
            AnimationKeys = GetAnimationList();
            CurrentAnimation = "Idle";
        }

        public void SetupAnimator()
        {
            CachedAnimator.runtimeAnimatorController = _transitionAnimator;
            CachedAnimator.speed = 1f;
            PlayAnimation(CurrentAnimation);
        }

        public void PlayAnimation(string animation)
        {
            // Clearing the old bool first keeps at most one of these bools set when only this
            // method changes them; replaying the current name clears and then sets the same bool.
            CachedAnimator.SetBool(CurrentAnimation, false);
            CachedAnimator.SetBool(animation, true);
            CurrentAnimation = animation;
            if(OnAnimationChanged != null) OnAnimationChanged(CurrentAnimation);
        }

        public void PlayAnimationByIndex(int index)
        {
            // Out-of-range indexes are ignored.
            if (index >= 0 && index < AnimationKeys.Count)
            {
                PlayAnimation(AnimationKeys[index]);
            }
        }

        public void PlayAnimationRun()
        {
            PlayAnimation("Run");
        }

        public void PlayAnimationIdle()
        {
            PlayAnimation("Idle");
        }

        public List<string> GetAnimationList()
        {
            List<string> list = new List<string>();
            List<string> param = new List<string>();

            if (CachedAnimator == null)
            {
                Log.e("ModelController don't have Blended ");
                return list;
            }

            // Parameters are read from whatever controller the animator holds at call time, which
            // in Init is before SetupAnimator assigns the stored one.
            foreach (AnimatorControllerParameter anim in CachedAnimator.parameters)
            {
                param.Add(anim.name);
            }

            if (!param.Contains("Idle"))
            {
                Log.e("ModelController don't have idle animation with name Idle");
                return list;
            }

            if (!param.Contains("Run"))
            {
                Log.e("ModelController don't have Run animation with name Run");
                return list;
            }

            // Idle and Run always come first, so indexes 0 and 1 are stable, and other parameters
            // follow in animator order; if either is missing, the list is empty.
            list.Add("Idle");
            list.Add("Run");
            foreach (string st in param)
            {
                if (!list.Contains(st))
                {
                    list.Add(st);
                }
            }

            return list;
        }
    }
}
