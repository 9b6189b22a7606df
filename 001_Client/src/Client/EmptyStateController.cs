/*
 * Behaviour that, on entering its state, restarts the state named Idle on layer 0 from its
 * beginning; the hash is computed once in Awake.
 */
using UnityEngine;

namespace Client
{
    public class EmptyStateController : StateMachineBehaviour
    {
        int idleHash;
        
        void Awake()
        {
            idleHash = Animator.StringToHash("Idle");
        }

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            animator.Play(idleHash, 0,0);
        }
    }
}
