/*
 * Drives a lobby hero model's show and hide, idle and taunt animation flags, and drag rotation.
 * Once shown, it schedules a taunt after a random delay and reschedules after each taunt until
 * hidden or reset. It also relays string events to the listeners in an attached
 * AnimationDataStorage.
 */
using Client;
using UnityEngine;
using UnityEngine.Events;

public class LobbyHeroBehaviour : MonoBehaviour, IGameObjectPoolResetable
{
	private const string IDLE_KEY = "Idle";
	private const string TAUNT_KEY = "Taunt";

	public UnityEvent OnWillShow;
	public UnityEvent OnWillHide;

	[HideInInspector]
	public float TimeToTauntStartMinVal;
	[HideInInspector]
	public float TimeToTauntStartMaxVal = 4;

	protected Animator _animator;
	private int _defaultStateName;
	private AnimationDataStorage _animationDataStorage;

	void Awake()
	{
		_animator = GetComponent<Animator>();
		if(_animator == null)
		{
			Log.e("Lobby model mast have animator on prefab!");
		}

		_animationDataStorage = GetComponent<AnimationDataStorage>();
	}

	public void ShowModel()
	{
		gameObject.SetActive(true);
		OnWillShow.Invoke();
		if(_animator != null)
			_defaultStateName = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
		ChangeAnimation(IDLE_KEY);
		Invoke("ShowTaunt", Random.Range(TimeToTauntStartMinVal, TimeToTauntStartMaxVal));
	}

	public void HideModel()
	{
		CancelInvoke();
		OnWillHide.Invoke();
		gameObject.SetActive(false);
	}

	public void ChangeAnimation(string animationKey)
	{
		if(_animator != null)
		{
			// Both flags are cleared before the requested one is set, so at most one of Idle and
			// Taunt is true.
			_animator.SetBool(IDLE_KEY, false);
			_animator.SetBool(TAUNT_KEY, false);
			_animator.SetBool(animationKey, true);
		}
	}

	public void Reset()
	{
		CancelInvoke();
		if(_animator.isInitialized)
			_animator.Play(_defaultStateName);
	}

	private void ShowTaunt()
	{
		// Clears any pending call before scheduling the next one, so only one taunt timer runs at
		// a time.
		CancelInvoke();
		ChangeAnimation(TAUNT_KEY);
		Invoke("ShowTaunt", Random.Range(TimeToTauntStartMinVal, TimeToTauntStartMaxVal));
	}

	public void Drag(float speed)
	{
		// Rotates about the model's up axis by -speed degrees per call.
		transform.Rotate(Vector3.up, -speed);
	}
	
	public void Show(string arg)
	{
		if(_animationDataStorage != null)
		{
			for(int i = 0; i < _animationDataStorage.EventListeners.Length; i++)
			{
				_animationDataStorage.EventListeners[i].ShowEvent(arg);
			}
		}
	}
	
	
	public void Hide(string arg)
	{
		if(_animationDataStorage != null)
		{
			for(int i = 0; i < _animationDataStorage.EventListeners.Length; i++)
			{
				_animationDataStorage.EventListeners[i].HideEvent(arg);
			}
		}
	}
}
