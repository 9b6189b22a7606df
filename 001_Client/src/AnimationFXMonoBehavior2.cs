/*
 * Spawns one effect after a delay at an anchor of a target object and drives it by the chosen
 * behavior until its lifetime runs out. Init stores the settings and starts SpawnEffect, which
 * instantiates the prefab, starts one StateChange per listed state and, for projectiles, starts
 * ProjectileMove on the mover it creates. After the lifetime the component destroys itself, which
 * also halts its remaining coroutines.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AnimationFXMonoBehavior2 : MonoBehaviour
{

    GameObject _prefab;
    Shared.Constants.AnchorType _anchorName;
    Vector3 _startPosition;
    Vector3 _endPosition;
    Vector3 _startRotation;
    Vector3 _scale;
    AnimationFXRunner2.Behavior _behavior;
    GameObject _projectileMover;
    GameObject _fx;
    float _projectileHighestPoint;
    float _offsetToCamera;
    float _accelerationFactor;
    List<AnimationFXRunner2.State> _states;
    string _targetName;
    private float _lifetime = 1;

    private Camera _mainCamera;

    public void Init(GameObject prefab, Shared.Constants.AnchorType anchorName, float startDelay, float lifetime, Vector3 startPosition, Vector3 startRotation, Vector3 scale, 
        AnimationFXRunner2.Behavior behavior, Vector3 projectileEndGlobalPosition, float projectileHighestPoint, float offsetToCamera, float accelerationFactor, List<AnimationFXRunner2.State> states, string targetName)
    {
        _prefab = prefab;
        _anchorName = anchorName;
        _lifetime = lifetime;

        _startPosition = startPosition;
        _endPosition = projectileEndGlobalPosition;
        _startRotation = startRotation;
        _scale = scale;
        _behavior = behavior;
        _projectileHighestPoint = projectileHighestPoint;
        _offsetToCamera = offsetToCamera;
        _accelerationFactor = accelerationFactor;
        _states = states;
        _targetName = targetName;

        // Coroutines are started by name, so renaming SpawnEffect, StateChange or ProjectileMove
        // breaks these calls without a compile error.
        StartCoroutine("SpawnEffect", startDelay);

        // SpawnEffect reads the camera only after its first yield, so setting the camera here
        // still comes before it is used.
        _mainCamera = Camera.main;
    }

    

    public IEnumerator SpawnEffect(float delay)
    {
        yield return new WaitForSeconds(delay);

        if (_prefab != null)
        {   
            Visual.AnchorsManager anchorManager = null;
            // An empty name, "self", no object with that name, or an object without an
            // AnchorsManager all fall back to this object's anchors.
            if (!_targetName.Equals(string.Empty) && !_targetName.Equals("self") && GameObject.Find(_targetName) != null && GameObject.Find(_targetName).GetComponent<Visual.AnchorsManager>() != null)
            {
                anchorManager = GameObject.Find(_targetName).GetComponent<Visual.AnchorsManager>();
            } else
            {
                anchorManager = gameObject.GetComponent<Visual.AnchorsManager>();
            }

            var anchor = anchorManager.GetAnchor(_anchorName);
            
            _fx = Object.Instantiate(_prefab);
            // The instance has no parent yet, so its local position is its world position; the
            // start offset is added in world axes and is not rotated by the anchor.
            _fx.transform.localPosition = _startPosition + anchor.transform.position;

            // Angles add per axis: a start rotation of (0, 90, 0) on an anchor yawed 30 degrees
            // gives a yaw of 120.
            _fx.transform.localRotation =
							Quaternion.Euler(_startRotation.x + anchor.transform.rotation.eulerAngles.x,
                                             _startRotation.y + anchor.transform.rotation.eulerAngles.y,
                                             _startRotation.z + anchor.transform.rotation.eulerAngles.z);

			_fx.transform.localScale = _scale;

            // Moves the effect offsetToCamera units toward the camera; a negative value pushes it
            // away.
            Vector3 direction = (_mainCamera.transform.position - _fx.transform.position).normalized;
			Vector3 offset = direction * _offsetToCamera;
			_fx.transform.position += offset;

			

            // A state whose delay exceeds the lifetime never fires, because Destroy(this) stops
            // this component's coroutines first.
            foreach(var state in _states)
            {
                StartCoroutine("StateChange", state);
            }

            // StayInWorld has no case and leaves the effect unparented where it was placed.
            switch(_behavior)
            {
                case AnimationFXRunner2.Behavior.FollowToAnchor:
					{
						_fx.transform.parent = anchor.transform;
						break;
					}
				case AnimationFXRunner2.Behavior.Projectile:
					{
						_projectileMover = new GameObject("ProjectileMover");
						_projectileMover.AddComponent<Visual.AutoDestroy>().Init(_lifetime);

						_projectileMover.transform.position = _fx.transform.position;
						// The mover takes the anchor's local scale and the effect's rotation is
						// cleared, so the mover's LookAt alone orients the effect along its path.
						_projectileMover.transform.localScale = anchor.transform.localScale;
						_fx.transform.parent = _projectileMover.transform;
						_fx.transform.rotation = Quaternion.identity;

						StartCoroutine("ProjectileMove");

						break;
					}
				case AnimationFXRunner2.Behavior.Channel:
					{
                        Visual.CaptainHookChainDispatch channelScriptForGame = _fx.GetComponent<Visual.CaptainHookChainDispatch>();
                        channelScriptForGame.enabled = false;

						LineRenderer lineRenderComponent = _fx.GetComponentInChildren<LineRenderer>();
						lineRenderComponent.SetPosition(0, _fx.transform.position);
						lineRenderComponent.SetPosition(1, _endPosition);
						break;
					}
			}
			_fx.AddComponent<Visual.AutoDestroy>().Init(_lifetime);
			yield return new WaitForSeconds(_lifetime);
            Destroy(this);
        }
    }

    /// <summary>
    /// Sets the bool parameter named by the state to true and every other parameter to false; a
    /// name with no match leaves them all false.
    /// </summary>
    public IEnumerator StateChange(AnimationFXRunner2.State state)
    {
        yield return new WaitForSeconds(state.startDelay);

        if (_fx != null)
        {
            Animator animator = _fx.GetComponent<Animator>();

            if (animator != null)
            {
                AnimatorControllerParameter[] ACparams = animator.parameters;

                for (int i = 0; i < ACparams.Length; i++)
                {
                    if(ACparams[i].name == state.stateName)
                    {
                        animator.SetBool(state.stateName, true);
                    } else
                    {
                        animator.SetBool(ACparams[i].name, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each frame adds the change in t^(1/accelerationFactor), so forward travel totals PathLength
    /// times t^(1/accelerationFactor) for normalized time t. With factor 2, a quarter of the time
    /// covers half the path; with 0.5, half the time covers a quarter; with 1 the motion is linear.
    /// </summary>
    public IEnumerator ProjectileMove()
    {
        float remainingTime = _lifetime;

		Vector3 currentForwardMovePosition = _projectileMover.transform.position;
        Vector3 upperForceOffset = Vector3.zero;

        Vector3 PathLength = _endPosition - currentForwardMovePosition;
		while (remainingTime >= 0)
        {
            float previousNormalizedTime = 1 - remainingTime / _lifetime;
            remainingTime -= Time.deltaTime;
			float normalizedRemainingTime = remainingTime / _lifetime;
            float normalizedTime = 1 - normalizedRemainingTime;

            Vector3 forwardMoveDelta = PathLength * ((float)System.Math.Pow(normalizedTime, 1 / _accelerationFactor)
                                            - (float)System.Math.Pow(previousNormalizedTime, 1 / _accelerationFactor));

            currentForwardMovePosition += forwardMoveDelta;

            // The height is highest * (1 - (2r - 1)^2) for remaining fraction r. It is zero at
            // both ends and reaches the full highest point at r = 0.5, and it is recomputed each
            // frame rather than accumulated.
            upperForceOffset = new Vector3(0, _projectileHighestPoint * (float)(1 - (float)System.Math.Pow(normalizedRemainingTime * 2 - 1, 2)), 0);

            var currentPosition = currentForwardMovePosition + upperForceOffset;

			if (_projectileMover != null) {
				_projectileMover.transform.LookAt(currentPosition);
				_projectileMover.transform.position = currentPosition;
			}
			yield return null;
        }
    }
}
