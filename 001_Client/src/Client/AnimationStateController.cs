/*
 * State behaviour for one animator state that replays its timed Show and Hide events when the
 * state is entered or left. The normalized time is stored on every enter and update, and only its
 * fractional part is compared with each event's NormalizedTime. On entry the events at or before
 * the current point fire; on exit those at or after it fire. A parent state machine controller can
 * switch it off with Deactivate and back on with Activate, which also run the exit and entry
 * events.
 */
using System;
using UnityEngine;

namespace Client
{
    /// <summary>
    /// This class can handle simple animations and events
    /// </summary>
    public class AnimationStateController : BaseAnimationStateController
    {
        [AnimationKeyAttribute] 
        public string Key;

        [SerializeField]
        private bool _disableKeyInExit;

        /// <summary>
        /// Last normalized time from the animator; the integer part counts completed loops.
        /// </summary>
        private float currentNormTime = 0;
        /// <summary>
        /// Starts true, so a state that is not under any state machine controller still fires its
        /// events.
        /// </summary>
        private bool isActive = true;

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // Stored before the isActive check, so a later Activate uses the current time.
            currentNormTime = stateInfo.normalizedTime;
            if (!isActive)
            {
                return;
            }
            Enter();
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            currentNormTime = stateInfo.normalizedTime;
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (!isActive)
            {
                return;
            }
            if (_disableKeyInExit)
            {
                animator.SetBool(Key, false);
            }
            
            Exit();
        }

        protected override void Enter()
        {
            if (events != null && animationController != null)
            {
                // Only the fractional part is used: 2.3 after two loops gives 0.3, so events at
                // 0.0 and 0.25 fire and one at 0.5 does not.
                double animTime = (this.currentNormTime - Math.Truncate(this.currentNormTime));
                for (int i = 0; i < events.Length; i++)
                {
                    EventData data = events[i];
                    if (data.NormalizedTime <= animTime)
                    {
                        if (data.FunctionName == "Show")
                        {
                            animationController.Show(data.StringParameter);
                        }

                        if (data.FunctionName == "Hide")
                        {
                            animationController.Hide(data.StringParameter);
                        }
                    }
                }
            }
        }

        protected override void Exit()
        {
            if (events != null && animationController != null)
            {
                double animTime = (this.currentNormTime - Math.Truncate(this.currentNormTime));
                for (int i = 0; i < events.Length; i++)
                {
                    EventData data = events[i];
                    // Opposite test to Enter: with the time at 0.3, events at 0.3 and 0.5 fire. A
                    // FunctionName other than Show or Hide is ignored.
                    if (data.NormalizedTime >= animTime)
                    {
                        if (data.FunctionName == "Show")
                        {
                            animationController.Show(data.StringParameter);
                        }

                        if (data.FunctionName == "Hide")
                        {
                            animationController.Hide(data.StringParameter);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called by a parent AnimationStateMachineController when it enters; it re-enables the
        /// callbacks and fires entry events at the last stored time.
        /// </summary>
        public override void Activate()
        {
            isActive = true;
            Enter();
        }

        public override void Deactivate()
        {
            isActive = false;
            Exit();
        }
    }
}
