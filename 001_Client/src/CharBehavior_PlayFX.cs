/*
 * Spawns one effect prefab at a caster's anchor after a delay and keeps it for fxLifetime before
 * letting it fade. Init stores the settings and starts SpawnEffect. SpawnEffect places the
 * instance, schedules the StateChange coroutines, and then, depending on the behaviour mode,
 * parents it to the anchor, starts ProjectileMove toward the target or aims its line renderer at
 * the target. After fxLifetime the fade tween plays and the component destroys itself, which also
 * stops any of its coroutines that are still running. The instance and the projectile mover are
 * left to their AutoDestroy timers, while Stop removes everything at once.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Visual;
using Visual.Tweens;
using Shared;
using Constants = Shared.Constants;
using Time = UnityEngine.Time;

public class CharBehavior_PlayFX : MonoBehaviour {

    GameObject              caster;
    Constants.AnchorType    fxCasterHeroAnchorName;
    GameObject              fx;    
    float                   fxLifetime;    
    Vector3                 startPosition;
    Vector3                 startRotation;
    Vector3                 scale;
    GameObject              target;
    Constants.AnchorType    fxTagetAnchorName;
    Vector3                 fxTagetPosition;
    CharBehavior.Behavior   fxBehavior;
    float                   projectileHighestPoint;  
    float                   accelerationFactor;
    List<CharBehavior.State> fxStates;

    bool                    lookAtCaster                = false; 
     
    /// <summary>
    /// The spawned copy of fx, shared by SpawnEffect, StateChange and Stop. It is null until the
    /// start delay has passed.
    /// </summary>
    GameObject              instFX;    
    GameObject _projectileMover;
    FXTween _fadeoutComponent;

    public void Init(           GameObject _caster, 
                                Constants.AnchorType _fxCasterHeroAnchorName,
                                GameObject _fx,                                
                                float       _fxLifetime, 
                                float       _fxStartDelay,                                
                                Vector3    _startPosition,
                                Vector3    _startRotation,
                                bool        _lookAtCaster,
                                Vector3    _scale,
                                GameObject _target,
                                Constants.AnchorType _fxTagetAnchorName,
                                Vector3     _fxTagetPosition,
                                CharBehavior.Behavior _fxBehavior,
                                float       _projectileHighestPoint,
                                float       _accelerationFactor,
                                List<CharBehavior.State> _fxStates)
    {
        caster                  = _caster;
        fxCasterHeroAnchorName  = _fxCasterHeroAnchorName;
        fx                      = _fx;
        fxLifetime              = _fxLifetime;
        startPosition           = _startPosition;
        startRotation           = _startRotation;
        lookAtCaster            = _lookAtCaster;
        scale                   = _scale;
        target                  = _target;
        fxTagetAnchorName       = _fxTagetAnchorName;
        fxTagetPosition         = _fxTagetPosition;
        fxBehavior              = _fxBehavior;
        projectileHighestPoint  = _projectileHighestPoint;
        accelerationFactor      = _accelerationFactor;
        fxStates                = _fxStates;
        // The delay is waited out inside the coroutine, so every field above is already set by the
        // time SpawnEffect reads it.
        StartCoroutine("SpawnEffect", _fxStartDelay );
    }

    public IEnumerator SpawnEffect(float delay)
    {   
        yield return new WaitForSeconds(delay);
        if(fx != null)
        {
            // The caster must carry an AnchorsManager, and the anchor is read only once, here.
            AnchorsManager anchorManager = caster.GetComponent<AnchorsManager>();
            Transform anchor = anchorManager.GetAnchor(fxCasterHeroAnchorName);
            instFX = Instantiate(fx);
            _fadeoutComponent = instFX.GetComponent<FXTween>();
            // The fade duration is added to the instance's total life. With no FXTween it is zero,
            // and the instance ends right after fxLifetime.
            float fadeOutTime = 0f;
            if (_fadeoutComponent != null)
                fadeOutTime = _fadeoutComponent.Duration;
            
            // The instance has no parent yet, so these local values are world values, and
            // startPosition acts as an offset in world axes from the anchor.
            instFX.transform.localPosition = startPosition + anchor.transform.position;
            if (!lookAtCaster)
            {                
                // The Euler angles are added axis by axis, so startRotation acts as an angle
                // offset on top of the anchor's orientation.
                instFX.transform.localRotation  = Quaternion.Euler(startRotation.x + anchor.transform.rotation.eulerAngles.x, startRotation.y + anchor.transform.rotation.eulerAngles.y, startRotation.z + anchor.transform.rotation.eulerAngles.z); 
            }
            else
            {
                // Mirroring this object's position through the instance on the horizontal plane
                // makes the effect face straight away from the object this component is on, while
                // staying level.
                Vector3 lookAtPos = instFX.transform.position + (instFX.transform.position - new Vector3(transform.position.x, instFX.transform.position.y, transform.position.z));
                instFX.transform.LookAt(lookAtPos);
            }
            instFX.transform.localScale     = scale;   

            // Each state runs as its own coroutine timed from this point. A state whose delay is
            // longer than fxLifetime never fires, because destroying the component stops the
            // coroutine first.
            foreach (CharBehavior.State state in fxStates)
            {
                StartCoroutine("StateChange", state);                 
            }

            switch (fxBehavior)
            {
                case CharBehavior.Behavior.FollowToAnchor:
                    // Parenting happens after placement, so the instance keeps its world position
                    // and from then on follows the anchor.
                    instFX.transform.parent = anchor.transform;
                    break; 
                case CharBehavior.Behavior.Projectile:
                    // The mover carries the instance and is what ProjectileMove steers. Zeroing
                    // the instance's rotation makes it point wherever the mover's LookAt turns it.
                    _projectileMover = new GameObject("ProjectileMover");
                    _projectileMover.AddComponent<AutoDestroy>().Init(fxLifetime + fadeOutTime);
                    _projectileMover.transform.position = instFX.transform.position;                    
                    _projectileMover.transform.localScale = anchor.transform.localScale;
                    instFX.transform.parent = _projectileMover.transform;
                    instFX.transform.rotation = Quaternion.identity;
                    StartCoroutine("ProjectileMove");
                    break;
                case CharBehavior.Behavior.Channel:
                    // This mode needs a CaptainHookChainDispatch on the instance and a
                    // LineRenderer in its children. Both line ends are set only once and do not
                    // follow either anchor afterwards.
                    CaptainHookChainDispatch channelScriptForGame = instFX.GetComponent<Visual.CaptainHookChainDispatch>();
                    channelScriptForGame.enabled = false;
                    
                    LineRenderer lineRenderComponent = instFX.GetComponentInChildren<LineRenderer>();
                    
                    lineRenderComponent.SetPosition(0, instFX.transform.position);

                    AnchorsManager targetAnchorManager = target.GetComponent<AnchorsManager>();
                    Transform targetAnchor = targetAnchorManager.GetAnchor(fxTagetAnchorName);
                    lineRenderComponent.SetPosition(1, targetAnchor.position);                    
                    break;
            }
            // StayInWorld matches no case in the switch, so this timer is the only handling it
            // gets.
            instFX.AddComponent<AutoDestroy>().Init(fxLifetime + fadeOutTime);
            yield return new WaitForSeconds(fxLifetime);
            if (_fadeoutComponent != null)
                _fadeoutComponent.Play();            
            
            Destroy(this);
        }
    }

    public IEnumerator StateChange(CharBehavior.State state)
    {
        yield return new WaitForSeconds(state.startDelay);

        if(instFX != null)
        {
            var animator = instFX.GetComponent<Animator>();
            if(animator != null)
            {
                var ACparams = animator.parameters;                
                for (int i=0;i<ACparams.Length;i++)
                {                        
                    if (ACparams[i].name == state.stateName)
                    {
                        animator.SetBool(state.stateName, true);                          
                    }
                    else
                        animator.SetBool(ACparams[i].name, false);
                }
            } 
        }
    }

    /// <summary>
    /// Flies _projectileMover toward the target anchor plus fxTagetPosition over fxLifetime. At
    /// time fraction t the forward distance covered is PathLength times t^(1/accelerationFactor): a
    /// factor of 1 is linear, 2 moves fast early and then slows, and 0.5 starts slow. The end point
    /// is sampled once, so a target that moves is not followed.
    /// </summary>
    public IEnumerator ProjectileMove()
    {
        float normalizedTime = 0.0f;
        float remainingTime = fxLifetime;
       
        Vector3 сurrentForwardMovePosition = _projectileMover.transform.position;
        Vector3 upperForceOffset = Vector3.zero;
       
        AnchorsManager targetAnchorManager = target.GetComponent<AnchorsManager>();
        Transform targetAnchor = targetAnchorManager.GetAnchor(fxTagetAnchorName);
        Vector3 _endPosition = targetAnchor.transform.position + fxTagetPosition;
       
        Vector3 PathLength = _endPosition - сurrentForwardMovePosition;

        while(remainingTime >= 0)
        {
            remainingTime -= Time.deltaTime;
            float normalizedRemainingTime = remainingTime / fxLifetime;
            float previousNormalizedTime = normalizedTime;
            normalizedTime = 1.0f - normalizedRemainingTime;
            // Each frame adds only the change in the eased fraction since the previous frame, so
            // the steps sum to PathLength times t^(1/accelerationFactor).
            Vector3 forwardMoveDelta = PathLength * (((float)System.Math.Pow(normalizedTime, 1.0f / accelerationFactor)) - (float)System.Math.Pow(previousNormalizedTime, 1.0f / accelerationFactor));
            сurrentForwardMovePosition += forwardMoveDelta;

            float upperForceAccelerationFactor = 2.0f;
            // A parabola over the remaining fraction r gives a height of projectileHighestPoint *
            // (1 - (2r - 1)^2), which is zero at launch and arrival and peaks halfway. For
            // example, with a peak of 2 and r = 0.75 the height is 2 * 0.75 = 1.5.
            upperForceOffset = new Vector3(0.0f, projectileHighestPoint * (1.0f - (float)System.Math.Pow(normalizedRemainingTime * upperForceAccelerationFactor - 1.0, 2.0)), 0.0f);			

            Vector3 currentPosition = сurrentForwardMovePosition + upperForceOffset;

            if(_projectileMover != null)
            {
                // Looking at the new point before moving to it keeps the mover turned along its
                // path.
                _projectileMover.transform.LookAt(currentPosition);
                _projectileMover.transform.position = currentPosition;
            }
            yield return null;
        }    
    }

    /// <summary>
    /// Ends the effect at once, without waiting for the lifetime or the fade.
    /// </summary>
    public void Stop()
    {
        if(instFX != null)
        {
            Destroy(instFX);            
        }
        if(_projectileMover != null)
        {
            Destroy(_projectileMover);
        }

        Destroy(this);
    }
    
}
