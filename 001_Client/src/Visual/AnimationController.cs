/*
 * Drives a unit's Animator by key: each key names a bool parameter. Playing a key clears the
 * previous key's bool, sets the new one, sets the speed and plays unit sounds. When the request
 * has a past start time, or the key's recorded state is already current, it also jumps straight
 * into that state at the elapsed offset using AnimationDataStorage records. Setup needs an
 * initialized Animator: the constructor runs it when possible, Update retries, and OnDisable
 * forces a redo. State behaviours receive this object and call Show and Hide to reach the
 * storage's listeners.
 */
using System.IO;
using Client;
using UnityEngine;

namespace Visual
{
    public class AnimationController
    {
        public delegate void AnimationAction();

        private const float FREEZE_SPEED = 0;
        private const float NORMAL_SPEED = 1;
        private Animator _animator;
        private readonly string unitName;
        private TweenUndeground tweenUndeground;
        private InSkyTween inSkyTween;

        private string _currentAnimation;
        private string[] _animationParameters;
        private BaseAnimationStateController[] mStateControllers;
        private bool _isFrozen;
        private AnimationDataStorage animationDataStorage = null;
        private bool _isInited;

        /// <summary>
        /// These start as empty delegates so they can be invoked with no subscribers; they are
        /// raised when the underground tween reports death or revival.
        /// </summary>
        public AnimationAction DieByAnimation = delegate {  };
        public AnimationAction ReviveByAnimation = delegate {  };

        public AnimationController(string prefabPath, Animator animator, AnimationDataStorage animationDataStorage, string startAnimation, TweenUndeground tweenUndeground, InSkyTween inSkyTween)
        {
            unitName = Path.GetFileNameWithoutExtension(prefabPath);
            this.tweenUndeground = tweenUndeground;
            this.inSkyTween = inSkyTween;
            this.animationDataStorage = animationDataStorage;

            // The tween is reset and hooked up even when the animator turns out to be missing
            // below.
            if (tweenUndeground != null)
            {
                tweenUndeground.ResetTween();
                tweenUndeground.DieByTween += OnDieByTween;
                tweenUndeground.RevieveByTween += OnReviveByTween;
            }

            if (animator == null)
            {
                Log.e("AnimationController.AnimationController: animator is null in " + prefabPath);
                return;
            }

            _animator = animator;
            unitSounds = animator.GetComponent<UnitSounds>();

            if (animator.runtimeAnimatorController == null)
            {
                Log.e("AnimationController.AnimationController: animator.runtimeAnimatorController is null with gameObject: " + animator.gameObject.name);
                return;
            }

            // Recorded even if setup is put off, so the next PlayAnimationByKey clears this key's
            // bool.
            _currentAnimation = startAnimation;
            // If the Animator is not ready yet, setup is left to Update and the start animation is
            // not played here.
            if(!_animator.isInitialized)
                return;
            InitController();

            PlayAnimationByKey(startAnimation, NORMAL_SPEED, Shared.Time.Zero, Shared.Time.Zero);
        }

        public Animator Animator
        {
            get { return _animator; }
        }

        private void OnReviveByTween()
        {
            ReviveByAnimation();
        }

        private void OnDieByTween()
        {
            DieByAnimation();
        }

        private void CollectAnimatorParameters()
        {
            AnimatorControllerParameter[] animatorParameters = _animator.parameters;
            // Indexes match animator.parameters; a null parameter leaves a null name, which never
            // matches a key.
            _animationParameters = new string[animatorParameters.Length];
            for (int i = 0; i < animatorParameters.Length; i++)
            {
                AnimatorControllerParameter animatorControllerParameter = animatorParameters[i];
                if (animatorControllerParameter != null)
                {
                    _animationParameters[i] = animatorControllerParameter.name;
                }
            }
        }

        private void InitController()
        {
            // Runs once per _isInited cycle and only on an initialized Animator.
            if (_animator != null && !_isInited && _animator.isInitialized)
            {
                CollectAnimatorParameters();
                _isInited = true;
                // Every behaviour gets this controller, plus the events from the first record
                // whose FullPathHash matches. Behaviours with no match keep their previous events,
                // and nothing is wired when there is no storage.
                mStateControllers = _animator.GetBehaviours<BaseAnimationStateController>();
                if (animationDataStorage != null)
                {
                    for (int i = 0; i < mStateControllers.Length; i++)
                    {
                        mStateControllers[i].SetupAnimator(this);
                        for (int j = 0; j < animationDataStorage.StrongAnimationDatas.Length; j++)
                        {
                            if (mStateControllers[i].FullPathHash == animationDataStorage.StrongAnimationDatas[j].FullPathHash)
                            {
                                mStateControllers[i].SetupEvents(animationDataStorage.StrongAnimationDatas[j].Events);
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                Log.e("Animator is null");
            }
        }
        private bool HasParameter(string parameterName)
        {
            // Before parameters are collected, every key counts as unknown, so play and stop
            // requests are dropped.
            if (_animationParameters == null || (_animator != null && !_animator.isInitialized))
            {
                return false;
            }
            for (int i = 0; i < _animationParameters.Length; i++)
            {
                if (_animationParameters[i] == parameterName)
                {
                    return true;
                }
            }
            return false;
        }

        public void PlayAnimationByKey(string animationKey, float speed, Shared.Time animStartTime, Shared.Time worldTime)
        {
            // The death tween steps run before the animator checks, so they still happen on a unit
            // without a usable Animator.
            if (_currentAnimation == Constants.DeathAnimationName &&tweenUndeground != null)
            {
                tweenUndeground.ResetTween();
            }

            if (animationKey == Constants.DeathAnimationName && tweenUndeground != null)
            {
                tweenUndeground.PlayTween(GetStartAnimationTime(animStartTime, worldTime));
            }

            if ((_animator == null) || (!_animator.isInitialized))
                return;

            // Keys that are not animator parameters are ignored, and _currentAnimation stays
            // unchanged.
            if (!HasParameter(animationKey))
                return;

            // Replaying the current key clears and then sets the same bool in one call, leaving it
            // true.
            if (!string.IsNullOrEmpty(_currentAnimation))
            {
                _animator.SetBool(_currentAnimation, false);
                if (unitSounds != null)
                {
                    unitSounds.PlaySound(_currentAnimation, UnitSounds.EventType.Stop);
                }

                // Logs the sound event name as unitName_key_Stop when the debug config flag is on.
                if (MonoSingleton<Director>.Instance.GameConfig.DebugSoundEvents.Get())
                {
                    string n = string.Format("{0}_{1}_Stop", unitName, _currentAnimation);
                    Log.d("SOUND EVENT: {0}", n);
                }
            }

            _animator.SetBool(animationKey, true);
            _animator.speed = speed;
            
            if (unitSounds != null)
            {
                unitSounds.PlaySound(animationKey, UnitSounds.EventType.Play);
            }

            if (MonoSingleton<Director>.Instance.GameConfig.DebugSoundEvents.Get())
            {
                string n = string.Format("{0}_{1}_Play", unitName, animationKey);
                Log.d("SOUND EVENT: {0}", n);
            }

            // Strong playback goes beyond the bool transition by playing the recorded state
            // directly at the elapsed offset.
            if (animationDataStorage != null && IsStrong(animStartTime, worldTime, animationKey))
            {
                PlayStrong(animationKey, GetStartAnimationTime(animStartTime, worldTime));
            }
            _currentAnimation = animationKey;
        }

        private float GetStartAnimationTime(Shared.Time animStartTime, Shared.Time worldTime)
        {
            // Seconds elapsed since the animation started, never negative: a start of 3.0 s and
            // world time of 4.5 s give 1.5, and a start after the world time gives 0.
            float restOfAnimation = (float)(worldTime.Seconds - animStartTime.Seconds); ;
            if (restOfAnimation < 0)
            {
                restOfAnimation = 0;
            }

            return restOfAnimation;
        }

        private bool IsStrong(Shared.Time startTime, Shared.Time worldTime, string key)
        {
            // A start time of zero milliseconds means no start time was given, so there is no
            // jump.
            if(startTime.MilliSeconds == 0)
                return false;

            // An animation that started in the past has to be caught up to its offset.
            if(startTime<worldTime)
                return true;

            // Otherwise the key is strong only if some layer is already in the state recorded for
            // it.
            for (int i = 0; i < _animator.layerCount; i++)
            {
                AnimatorStateInfo stateInfo = _animator.GetCurrentAnimatorStateInfo(i);
                if (animationDataStorage != null)
                {
                    for (int j = 0; j < animationDataStorage.StrongAnimationDatas.Length; j++)
                    {
                        if (animationDataStorage.StrongAnimationDatas[j].Key == key && animationDataStorage.StrongAnimationDatas[j].FullPathHash == stateInfo.fullPathHash)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private void PlayStrong(string animationKey, float startTime)
        {
            // Falls back to the empty record, whose zero hash IsEmpty detects, when no record has
            // this key.
            AnimationDataStorage.StrongAnimationData strongData = AnimationDataStorage.StrongAnimationData.Empty;
            if (animationDataStorage != null)
            {
                for (int i = 0; i < animationDataStorage.StrongAnimationDatas.Length; i++)
                {
                    if (animationDataStorage.StrongAnimationDatas[i].Key == animationKey)
                    {
                        strongData = animationDataStorage.StrongAnimationDatas[i];
                        break;
                    }
                }
            }
            if (strongData.IsEmpty())
            {
                Log.e("Cant play strong animation" + animationKey + " in " + _animator.gameObject.name);
                return;
            }

            // Offset as a fraction of the clip: 1.5 s into a 3 s clip gives 0.5, and 4 s is
            // clamped to 1.
            float norm = Mathf.Clamp(startTime / strongData.Length, 0, 1);
            int layerIndex = _animator.GetLayerIndex(strongData.LayerName);
            _animator.Play(strongData.FullPathHash, layerIndex, norm);

            // Layers from index 1 up, other than the target layer, are sent to their Empty state;
            // layer 0 is left alone.
            for (int i = 1; i < _animator.layerCount; i++)
            {
                if (i != layerIndex)
                {
                    _animator.Play("Empty",i);
                }
            }
        }

        public void StopAnimationByKey(string animationKey)
        {
            if ((_animator == null) || (!_animator.isInitialized))
                return;

            if (!HasParameter(animationKey))
                return;

            // Only the current key is cleared, and _currentAnimation keeps the key.
            if (_currentAnimation == animationKey)
            {
                _animator.SetBool(_currentAnimation, false);
            }
        }

        public void Freeze(bool freeze)
        {
            if (_animator == null)
                return;

            // Acts only on a change of state. Unfreezing sets speed 1, not the speed last passed
            // to PlayAnimationByKey, so a key played at 2 runs at 1 after a freeze.
            if (freeze && !_isFrozen)
            {
                _animator.speed = FREEZE_SPEED;
                _isFrozen = true;
            }
            else if (!freeze && _isFrozen)
            {
                _animator.speed = NORMAL_SPEED;
                _isFrozen = false;
            }
        }

        public void PlayInSky(Shared.Time inTheSkyTillTime, Shared.Time worldTime)
        {
            if (inSkyTween != null)
            {
                inSkyTween.Play(inTheSkyTillTime, worldTime);
            }
            else
            {
                Log.e("FlyInSky " + _animator.gameObject.name + " Cant fly in sky");
            }
        }

        public void Update()
        {
            // Retries the deferred setup each frame until the Animator is initialized.
            if (_animator != null && !_isInited && _animator.isInitialized)
            {
                InitController();
            }
        }

        private UnitSounds unitSounds = null;
        public void OnDisable()
        {
            // The next Update with an initialized Animator then runs setup again, re-collecting
            // parameters and re-wiring behaviours.
            _isInited = false;
        }

        /// <summary>
        /// Linear search over the behaviours collected at setup; returns null when no hash matches.
        /// </summary>
        public BaseAnimationStateController GetStateByHash(int fullPathHash)
        {
            for (int i = 0; i < mStateControllers.Length; i++)
            {
                if (mStateControllers[i].FullPathHash == fullPathHash)
                {
                    return mStateControllers[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Called by state behaviours for Show events. It passes the argument to every listener and
        /// logs null entries instead of calling them.
        /// </summary>
        public void Show(string arg)
        {
            if (this.animationDataStorage != null)
            {
                for (int i=0;i<animationDataStorage.EventListeners.Length;i++)
                {
                    if (animationDataStorage.EventListeners[i] != null)
                    {
                        animationDataStorage.EventListeners[i].ShowEvent(arg);
                    }
                    else
                    {
                        Log.e("{0} have null eventListener", Animator.gameObject.name);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of Show that calls HideEvent.
        /// </summary>
        public void Hide(string arg)
        {
            if (this.animationDataStorage != null)
            {
                for (int i=0;i<animationDataStorage.EventListeners.Length;i++)
                {
                    if (animationDataStorage.EventListeners[i] != null)
                    {
                        animationDataStorage.EventListeners[i].HideEvent(arg);
                    }
                    else
                    {
                        Log.e("{0} have null eventListener", Animator.gameObject.name);
                    }
                }
            }
        }
    }
}
