/*
 * Holds effect settings on an animator state. On each entry into that state it adds an
 * AnimationFXMonoBehavior2 to the animator's object and hands it those settings. It first checks
 * that the object has an AnchorsManager with the configured anchor; otherwise it logs an error and
 * spawns nothing.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimationFXRunner2 : StateMachineBehaviour
{
    /// <summary>
    /// StayInWorld, the default, gets no special handling, so the effect stays where it was placed.
    /// </summary>
    public enum Behavior { FollowToAnchor, StayInWorld, Projectile, Channel };

    [SerializeField] private GameObject prefab;
    [SerializeField] private float startDelay;
	[SerializeField] private Vector3 startPosition;
	[SerializeField] private Vector3 startRotation;
	[SerializeField] private float offsetToCamera;


    [SerializeField] private float lifetime = 1;
    [SerializeField] private Shared.Constants.AnchorType anchorName = Shared.Constants.AnchorType.CHARACTER_CENTER;
    [SerializeField] private Vector3 scale = new Vector3(1, 1, 1);
    [SerializeField] private Behavior behavior = Behavior.StayInWorld;
    [SerializeField] private Vector3 projectileEndGlobalPosition = new Vector3(0, 0, 10);
    [SerializeField] private float projectileHighestPoint = 0.3f;
    [SerializeField] private float accelerationFactor = 1f;
    [SerializeField] private List<State> states = new List<State>();
    [SerializeField] private string targetName = string.Empty;

    /// <summary>
    /// One timed animator switch: after startDelay the named bool is set true and the others false.
    /// </summary>
    [System.Serializable]
    public class State
    {
        [SerializeField] public float startDelay;
        [SerializeField] public string stateName = string.Empty;
    }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        Visual.AnchorsManager anchorManager = animator.gameObject.GetComponent<Visual.AnchorsManager>();
        if (anchorManager == null)
        {
            Debug.LogError("AnchorsManager is null");
            return;
        }
        // This check uses the animator's own object even when targetName later picks anchors on
        // another object.
        var anchor = anchorManager.GetAnchor(anchorName);
        if(anchor == null)
        {
            Debug.LogError("anchor with name" + anchorName + " is null");
            return;
        }

        animator.gameObject.AddComponent<AnimationFXMonoBehavior2>()
           .Init(prefab, anchorName, startDelay, lifetime, startPosition, startRotation, scale, behavior, projectileEndGlobalPosition, projectileHighestPoint, offsetToCamera, accelerationFactor, states, targetName);
    }
}
