/*
 * Base behaviour that holds a state's full path hash, its timed events and the AnimationController
 * they report to. AnimationController.InitController fills in the controller, and fills in the
 * events by matching FullPathHash against stored records. Subclasses override Enter, Exit,
 * Activate and Deactivate, which do nothing here.
 */
using UnityEngine;

namespace Client
{
    /// <summary>
    /// Base state controller class for animation controllers
    /// </summary>
    public class BaseAnimationStateController : StateMachineBehaviour
    {
        /// <summary>
        /// Serialized but hidden from the inspector; it is set through SetupPathHash.
        /// </summary>
        [HideInInspector, SerializeField] protected int fullPathHash;

        public int FullPathHash
        {
            get { return fullPathHash; }
        }

        public void SetupPathHash(int fullPathHash)
        {
            this.fullPathHash = fullPathHash;
        }

        protected EventData[] events;
        protected global::Visual.AnimationController animationController;
        
        public virtual void SetupAnimator(global::Visual.AnimationController animationController)
        {
            this.animationController = animationController;
        }

        public void SetupEvents(EventData[] events)
        {
            this.events = events;
        }
        
        protected virtual void Enter() { }
        protected virtual void Exit() { }

        public virtual void Activate() {}

        public virtual void Deactivate() {}
    }
}
