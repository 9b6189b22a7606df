/*
 * Behaviour for an animator sub-state machine that fires its own Show and Hide events and switches
 * its child state controllers on and off as a group. Entry runs once until a real exit:
 * _activeStateMachine blocks repeated OnStateEnter calls, and OnStateExit ignores exits whose
 * current state hash matches a child's FullPathHash. On entry the children are activated and
 * ForceEnter events fire. On exit the children are deactivated and ForceExit events fire.
 * SetupData replaces both the children and the events.
 */
using UnityEngine;

namespace Client
{
    /// <summary>
    /// This class can handle animation state machines and events
    /// </summary>
    public class AnimationStateMachineController : BaseAnimationStateController
    {
        [SerializeField]
        private Animator _animatorController;

        /// <summary>
        /// Selects when an event fires: ForceEnter on entry, ForceExit on exit, and DontForce never
        /// from this class.
        /// </summary>
        private enum MessageForceMode
        {
            DontForce,
            ForceExit,
            ForceEnter
        }

        [SerializeField]
        private StateMachineEventData[] stateMachineEvents;

        [SerializeField]
        private BaseAnimationStateController[] childStates;

        /// <summary>
        /// True between a counted entry and a real exit.
        /// </summary>
        private bool _activeStateMachine;

        [System.Serializable]
        private struct StateMachineEventData
        {
            public MessageForceMode ForceMode;
            public EventData EventData;
        }

        public Animator AnimatorController
        {
            get
            {
                return this._animatorController;
            }
        }

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (!_activeStateMachine)
            {
                _activeStateMachine = true;
                Enter();
            }
        }

        /// <summary>
        /// If the layer is still in one of the child states, this is an inner move and not a real
        /// exit. childStates may be null here.
        /// </summary>
        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            for (int i=0;childStates != null && i<childStates.Length;i++)
            {
                if (animator.GetCurrentAnimatorStateInfo(layerIndex).fullPathHash == childStates[i].FullPathHash)
                {
                    return;
                }
            }
            if (_activeStateMachine)
            {
                _activeStateMachine = false;
                Exit();
            }
        }

        protected override void Enter()
        {
            if (childStates != null)
            {
                for (int i = 0; i < childStates.Length; i++)
                {
                    // Each child runs its own entry events at its last stored time.
                    childStates[i].Activate();
                }
            }
            // stateMachineEvents may be null here, since SetupData can set it to null.
            for (int i = 0; stateMachineEvents != null && i < stateMachineEvents.Length; i++)
            {
                if (stateMachineEvents[i].ForceMode == MessageForceMode.ForceEnter)
                {
                    EventData data = stateMachineEvents[i].EventData;
                    if (data.FunctionName == "Show" && animationController != null)
                    {
                        animationController.Show(data.StringParameter);
                    }

                    if (data.FunctionName == "Hide" && animationController != null)
                    {
                        animationController.Hide(data.StringParameter);
                    }
                }
            }
        }

        protected override void Exit()
        {
            if (childStates != null)
            {
                for (int i = 0; i < childStates.Length; i++)
                {
                    // Deactivate also runs each child's exit events, then blocks that child's
                    // callbacks until the next Activate.
                    childStates[i].Deactivate();
                }
            }
            for (int i = 0; stateMachineEvents != null && i < stateMachineEvents.Length; i++)
            {
                if (stateMachineEvents[i].ForceMode == MessageForceMode.ForceExit)
                {
                    EventData data = stateMachineEvents[i].EventData;
                    if (data.FunctionName == "Show" && animationController != null)
                    {
                        animationController.Show(data.StringParameter);
                    }

                    if (data.FunctionName == "Hide" && animationController != null)
                    {
                        animationController.Hide(data.StringParameter);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the given childStates array as it is; a null newEvents clears the events.
        /// </summary>
        public void SetupData(EventData[] newEvents, BaseAnimationStateController[] childStates)
        {
            this.childStates = childStates;
            if (newEvents == null)
            {
                stateMachineEvents = null;
            }
            else
            {
                // ForceMode keeps its default, DontForce, so entries made here fire on neither
                // entry nor exit until the mode is changed.
                stateMachineEvents = new StateMachineEventData[newEvents.Length];
                for (int i = 0; i < stateMachineEvents.Length; i++)
                {
                    ref StateMachineEventData data = ref stateMachineEvents[i];
                    data = new StateMachineEventData()
                    {
                        EventData = newEvents[i]
                    };
                }
            }
        }
    }
}
