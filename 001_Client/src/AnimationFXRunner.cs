/*
 * Animator state behaviour that runs on each entry into its state and adds an
 * AnimationFXMonoBehavior to the animated object with the effect settings from the inspector. It
 * first checks that the object has an AnchorsManager and the chosen anchor; if either is missing,
 * it logs an error and spawns nothing.
 */
using Visual;
using UnityEngine;

public class AnimationFXRunner : StateMachineBehaviour
{
   [SerializeField] private GameObject prefab;

   [SerializeField] private Shared.Constants.AnchorType anchorType;
   [SerializeField] private Vector3 fxPosition;
   [SerializeField] private Vector3 fxRotation;
   [SerializeField] private Vector3 fxScale;
   [SerializeField] private float offsetToCamera;
   [SerializeField] private bool applyParent;
   [SerializeField] private float startTime = 1.0f;
   [SerializeField] private float autoDestroyTime = 1f;
    
   public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
   {
      AnchorsManager anchorManager = animator.gameObject.GetComponent<AnchorsManager>();
      if (anchorManager == null)
      {
         Log.e("AnchorsManager is null");
         return;
      }
      
      Transform anchor = anchorManager.GetAnchor(anchorType);
      if (anchor == null)
      {
         Log.e("anchor with name" + anchorType+ " is null");
         return;
      }
      
      // Each entry adds a new component, so re-entering the state before startTime passes starts
      // several effects.
      animator.gameObject.AddComponent<AnimationFXMonoBehavior>().Init(prefab, anchorType, startTime, autoDestroyTime, fxPosition, fxRotation, fxScale, offsetToCamera, applyParent);
   }    
}
