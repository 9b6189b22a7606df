/*
 * On entering its animator state, sets the Show and Hide bool parameters to false, so any
 * transition into this state clears both flags.
 */
using UnityEngine;

public class UITestIdleBehaviour : StateMachineBehaviour {
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		animator.SetBool ("Hide", false);
		animator.SetBool ("Show", false);
	}
}
