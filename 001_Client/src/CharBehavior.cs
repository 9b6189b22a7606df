/*
 * Plays a looping sequence of scripted actions on one hero object. On the first frame of the
 * current entry in charActions, Update switches the hero's Animator to that action's bool
 * parameter. It then adds one CharBehavior_PlayFX component per FX entry and, for a moving action,
 * a CharBehavior_ForwardMover, and each of these then runs on its own. Once the action's lifetime
 * has passed, the index moves on and wraps back to the first action, so the list repeats with no
 * end. If Start finds no Animator on the hero, no animation, FX or movement is ever started.
 */
using UnityEngine;
using System.Collections.Generic;
using Shared;
using Constants = Shared.Constants;
using Time = UnityEngine.Time;
using Visual;


public class CharBehavior : MonoBehaviour {

    /// <summary>
    /// One step of the sequence: how long it lasts, which Animator bool it turns on, where the hero
    /// moves and which effects it spawns.
    /// </summary>
    [System.Serializable]
    public class CharAction
    {
        [SerializeField]
        public bool     move         = false;
        [SerializeField]
        public float    moveTime     = 0.0f;
        [SerializeField]
        public float    lifetime     = 1.0f;
        [SerializeField]
        public string   animationName    = string.Empty;
        [SerializeField]
        public Vector3  newPosition  = Vector3.zero;
        [SerializeField]
        public bool     lookAtMoveDirection = true;
        [SerializeField]
        public List<CharFx> charFxs  = new List<CharFx>(); 
    }

    /// <summary>
    /// Settings for one effect, passed field by field into CharBehavior_PlayFX.Init when the action
    /// that owns it starts.
    /// </summary>
    [System.Serializable]
    public class CharFx
    {
        [SerializeField]
        public GameObject       fx                      = null;    
        [SerializeField]
        public float            fxStartDelay            = 0.0f;
        [SerializeField]
        public float            fxLifetime              = 1.0f;    
        [SerializeField]
        public GameObject       fxCasterHero            = null; 
        [SerializeField]
        public Constants.AnchorType  fxCasterHeroAnchorName  = Constants.AnchorType.Body; 
        [SerializeField]
        public Vector3          startPosition           = Vector3.zero;    
        [SerializeField]
        public Vector3          startRotation           = Vector3.zero;   
        [SerializeField]
        public bool             lookAtCaster            = false;    
        [SerializeField]
        public Vector3          scale                   = Vector3.one;
        [SerializeField]
        public Behavior         fxBehavior              = Behavior.StayInWorld; 
        [SerializeField]
        public GameObject       fxTargetHero            = null; 
        [SerializeField]
        public Constants.AnchorType  fxTagetAnchorName       = Constants.AnchorType.Projectile;   
        [SerializeField]        
        public Vector3          fxTagetPosition         = Vector3.zero; 
        [SerializeField]
        public float            projectileHighestPoint  = 0.0f;
        [SerializeField]        
        public float            projectileAccelerationFactor = 1.0f; 

        [SerializeField]
        public List<State>      fxStates = new List<State>(); 

    }
    /// <summary>
    /// An Animator bool that CharBehavior_PlayFX turns on inside the spawned effect, with a delay
    /// counted from the moment the effect appears.
    /// </summary>
    [System.Serializable]
    public class State
    {
        [SerializeField]
        public float            startDelay              = 0.0f;
        [SerializeField]
        public string           stateName               = string.Empty; 
    }

	public GameObject hero;

    [SerializeField]
    public List<CharAction> charActions = new List<CharAction>();
    private int currentAction = 0;
    private float currentActionElapsedTime = 0;

    private Animator animator = null;
    private AnimationController animationController = null;
    /// <summary>
    /// Cleared in Start when the hero has no Animator. While it is false, Update still counts down
    /// action lifetimes but starts no animations, FX or movement.
    /// </summary>
    private bool hasAnimatior = true;

    /// <summary>
    /// How CharBehavior_PlayFX handles the spawned instance. FollowToAnchor parents it to the
    /// caster's anchor, Projectile flies it to the target anchor along an arc, and Channel
    /// stretches its line renderer to the target anchor. StayInWorld leaves it where it was placed.
    /// </summary>
    public enum Behavior {FollowToAnchor, StayInWorld, Projectile, Channel}

    /// <summary>
    /// True only on the first Update of each action, so the setup for that action runs once even
    /// though Update runs every frame.
    /// </summary>
    private bool firstTickOfAction = true;

    private void Start()
    {

        if(hero == null) 
        {
            Debug.LogError("scene doesn't contain hero with Char Name");
            return;        
        }
        animator = hero.GetComponent<Animator>();
        
        if(animator == null) 
        {
            hasAnimatior = false;
            Debug.LogError("hero: " + hero.name + " doesn't have Animator Component: ");
            return;
        }

        AnimationDataStorage a = hero.GetComponent<AnimationDataStorage>();
        // The controller wraps the hero's Animator and AnimationDataStorage together with the idle
        // animation name, and is then handed to the hero's UnitBehaviour. If UnitBehaviour is
        // missing, the controller is created but not attached to it.
        animationController = new AnimationController(string.Empty, animator, a, Client.Constants.IdleAnimationName, null, null);
        UnitBehaviour ub = hero.GetComponent<UnitBehaviour>();
        if (ub == null)
        {
            Debug.LogError("hero: " + hero.name + " doesn't have UnitBehaviour Component: ");
            return;
        }
        ub.animationController = animationController;
    }

    private void Update()
    {
        if(hero == null) 
        {
            Debug.LogError("scene doesn't contain hero with Char Name");
            return;        
        }

        if(charActions.Count == 0)
        {
            return;
        }

        CharAction action = charActions[currentAction];

        if(firstTickOfAction == true && hasAnimatior == true)
        {
            SetState(animator, action.animationName, currentAction);

            foreach(CharFx charFx in action.charFxs)
            {
                // An FX entry with no caster or target of its own uses the hero for both.
                GameObject fxCaster = hero;
                if(charFx.fxCasterHero != null)
                {
                    fxCaster = charFx.fxCasterHero;
                }

                GameObject Target = hero;
                if(charFx.fxTargetHero != null)                
                {
                    Target = charFx.fxTargetHero;
                }

                // Each effect gets a new component on the hero that runs independently of this
                // loop, so effects started by earlier actions can still be playing after those
                // actions end.
                hero.AddComponent<CharBehavior_PlayFX>().Init(           fxCaster, 
                                                                         charFx.fxCasterHeroAnchorName,
                                                                         charFx.fx, 
                                                                         charFx.fxLifetime, 
                                                                         charFx.fxStartDelay, 
                                                                         charFx.startPosition, 
                                                                         charFx.startRotation, 
                                                                         charFx.lookAtCaster, 
                                                                         charFx.scale, 
                                                                         Target,
                                                                         charFx.fxTagetAnchorName,
                                                                         charFx.fxTagetPosition,
                                                                         charFx.fxBehavior,
                                                                         charFx.projectileHighestPoint,
                                                                         charFx.projectileAccelerationFactor,
                                                                         charFx.fxStates);  
            }
            if(action.move)
            {
                hero.AddComponent<CharBehavior_ForwardMover>().Init(hero, action.moveTime, action.newPosition, action.lookAtMoveDirection);
            }         

        }

        // Cleared whether or not the setup ran, so an action skipped for lack of an Animator is
        // not retried on later frames.
        firstTickOfAction = false;

        currentActionElapsedTime += Time.deltaTime;
        
        // The test is strictly greater than lifetime. For example, with 3 actions and
        // currentAction at 2, the pre-increment gives 3, and 3 % 3 brings the index back to 0. The
        // elapsed time restarts at zero, and any overshoot past the lifetime is not carried over.
        if(currentActionElapsedTime > charActions[currentAction].lifetime)
        {
            currentActionElapsedTime = 0.0f;
            currentAction = ++currentAction % charActions.Count;
            firstTickOfAction = true;
        }
    }

    /// <summary>
    /// An empty state name leaves the Animator untouched. Otherwise every Bool parameter is set
    /// false and then stateName is set true, so only the requested state is left on.
    /// </summary>
    private void SetState(Animator _animator, string stateName, int _currentstate)
    {        
        AnimatorControllerParameter[] ACparams = _animator.parameters;
        
        if(stateName == string.Empty)
        {
            return;
        }

        if(stateName != "Idle")
        {
            ResetAnimations(_animator);
        }

        for (int i=0;i<ACparams.Length;i++)
        {
            if(ACparams[i].name == stateName)
                if(ACparams[i].type == AnimatorControllerParameterType.Bool)
                {
                    if(_animator.GetBool(ACparams[i].name))
                    {                        
                        ResetAnimations(_animator);
                    }
                }
        }

        for (int i=0;i<ACparams.Length;i++)
        {
            if(ACparams[i].type == AnimatorControllerParameterType.Bool)
                _animator.SetBool(ACparams[i].name, false);
        }
        
        if(stateName != string.Empty)
            _animator.SetBool(stateName, true);
    }
    private void ResetAnimations(Animator _animator)
    {
    }

    /// <summary>
    /// Appends an action with a one second lifetime, no movement and one FX entry built by
    /// AddNewFX.
    /// </summary>
    public void AddNewAnimation()
    {
        CharAction charAction = new CharAction();
        charAction.lifetime = 1.0f;
        charAction.lookAtMoveDirection = true;
        charAction.move = false;
        AddNewFX(charAction.charFxs);

        charActions.Add(charAction);
    }

    /// <summary>
    /// Appends an FX entry with default settings. Here fxBehavior is set to FollowToAnchor, whereas
    /// a CharFx created any other way starts as StayInWorld.
    /// </summary>
    public void AddNewFX(List<CharFx> charFxs)
    {
        CharFx charFx = new CharFx();
        charFx.fxBehavior = Behavior.FollowToAnchor; 
        charFx.fxLifetime = 1.0f;
        charFx.projectileAccelerationFactor = 1.0f;
        charFx.scale = Vector3.one;
        charFx.fxCasterHeroAnchorName = Constants.AnchorType.Body;
        charFx.fxTagetAnchorName = Constants.AnchorType.Projectile;
        charFxs.Add(charFx);
    }
}
