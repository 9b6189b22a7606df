/*
 * Each entry into the animator state adds a new forward-mover component to the animator's object
 * and passes it the inspector settings.
 */
using UnityEngine;

public class AnimationFXMoverForward : StateMachineBehaviour
{
	[SerializeField] private float startDelay;
	
	[SerializeField] private float moveTime = 1;
	[SerializeField] private float moveOffsetAlongLocalZ = 6;
	[SerializeField] private float holdTimeAfterMove = 0.5f;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
		animator.gameObject.AddComponent<AnimationFXMonoBehaviorMoverForward>().Init(startDelay, moveTime, moveOffsetAlongLocalZ, holdTimeAfterMove);
    }
}
