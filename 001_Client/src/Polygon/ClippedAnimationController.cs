/*
 * Plays animation clips of an animator controller directly by state name instead of through
 * transitions, and supports pausing and scrubbing. Init stores the controller and scans its clips
 * for unique names and for default run and idle clips. SetupAnimator assigns that controller and
 * replays the current animation, and Start plays the idle clip. Each frame, a clip that has
 * finished and does not loop is restarted, so every clip repeats. Pause and SetPlayPosition stop
 * playback by setting the animator speed to zero, and ResumePlay sets it back to one.
 */
namespace Polygon
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using Visual;

    public class ClippedAnimationController : CachedMonoBehavior, IAnimationController
    {                
        [SerializeField]
        private RuntimeAnimatorController   _untransitionAnimator;      
        
        private List<string>                _animationList;
        /// <summary>
        /// Stays empty until a clip name containing "run" is found; PlayAnimationRun does nothing
        /// while it is empty, and the idle name works the same way.
        /// </summary>
        private string                      _runClipName                = string.Empty;
        private string                      _idleClipName               = string.Empty;
        
        public event Action<string>         OnAnimationChanged;
        public string                       CurrentAnimation            { get; private set; }
        public float                        CurrentClipLength           { get; private set; }

        /// <summary>
        /// Init controller and setting animationLists
        /// </summary>
        /// <param name="untransitionAnimator">Target animator controller</param>
        public void Init(RuntimeAnimatorController untransitionAnimator)
        {
            _untransitionAnimator = untransitionAnimator;
            CreateAnimationsList();
        }
        public void Start()
        {
            PlayAnimation(_idleClipName);
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            AnimatorStateInfo currStateInfo = CachedAnimator.GetCurrentAnimatorStateInfo(0);
            // normalizedTime counts completed cycles, so 1 or more means a non-looping clip
            // reached its end; it is restarted at time 0 on layer 0.
            if (currStateInfo.normalizedTime >= 1 && !currStateInfo.loop)
            {
                CachedAnimator.Play(currStateInfo.fullPathHash, 0, 0);
            }
        }

        /// <summary>
        /// Get current clip time
        /// </summary>
        public float GetClipTime()
        {
            float length = GetClipLength(CurrentAnimation);
            AnimatorStateInfo currStateInfo = CachedAnimator.GetCurrentAnimatorStateInfo(0);
            // Without a matching clip the length is 1, so the result equals the normalized time.
            return currStateInfo.normalizedTime  * length;
        }

        /// <summary>
        /// Get clip max time
        /// </summary>
        /// <param name="clipName">Target clip name</param>
        private float GetClipLength(string clipName)
        {
            // Clips are searched by name in the animator's current controller, and the first match
            // gives its length in seconds.
            foreach (AnimationClip clip in CachedAnimator.runtimeAnimatorController.animationClips)
            {
                if (clip.name == clipName)
                {
                    return clip.length;
                }
            }

            return 1;
        }

        /// <summary>
        /// Is clip playing now?
        /// </summary>
        public bool IsPlaying()
        {
            // Playing is judged only by speed; Pause and SetPlayPosition are the calls here that
            // set it to 0.
            return CachedAnimator.speed != 0;
        }

        /// <summary>
        /// Resume clip play
        /// </summary>
        public void ResumePlay()
        {
            CachedAnimator.speed = 1;
        }

        /// <summary>
        /// Set clip position by time
        /// </summary>
        public void SetPlayPosition(float position)
        {
            AnimatorStateInfo currStateInfo = CachedAnimator.GetCurrentAnimatorStateInfo(0);

            // Seconds are converted to normalized time, so 1.5 in a 3 second clip gives 0.5. The
            // state is replayed at that point and then paused, so that frame stays on screen.
            CachedAnimator.Play(currStateInfo.fullPathHash, 0, position / GetClipLength(CurrentAnimation));
            Pause();
        }

        /// <summary>
        /// Pause clip
        /// </summary>
        public void Pause()
        {
            CachedAnimator.speed = 0;
        }

        public void SetupAnimator()
        {
            CachedAnimator.runtimeAnimatorController = _untransitionAnimator;
            CachedAnimator.speed = 1f;
            // Replaying the current animation after the controller is swapped keeps the same clip
            // selected.
            PlayAnimation(CurrentAnimation);
        }

        public float PlayBackSpeed { get; set; }

        private void CreateAnimationsList()
        {
            _animationList = new List<string>();
            var run = new List<string>();
            var idle = new List<string>();

            foreach (AnimationClip animationClip in _untransitionAnimator.animationClips)
            {
                // A controller can list the same clip more than once; duplicates are skipped so
                // list indexes map to distinct names.
                if (_animationList.Contains(animationClip.name))
                {
                    continue;
                }

                _animationList.Add(animationClip.name);
                // Matching is case-sensitive and by substring, so a name like "idle_run" lands in
                // both lists.
                if (animationClip.name.Contains("run"))
                {
                    run.Add(animationClip.name);
                }

                if (animationClip.name.Contains("idle"))
                {
                    idle.Add(animationClip.name);
                }
            }

            if (run.Count == 0)
            {
                Log.d("Cant find run clip");
            }
            else
            {
                // Sorting makes the choice independent of clip order: with "run_fast" and "run_a",
                // "run_a" is used.
                run.Sort();
                _runClipName = run.First();
            }

            if (idle.Count == 0)
            {
                Log.d("Cant find idle clip");
            }
            else
            {
                idle.Sort();
                _idleClipName = idle.First();
            }
        }
        
        #region CachingMethods

        public void PlayAnimation(string animation)
        {
            CurrentAnimation = animation;
            CurrentClipLength = GetClipLength(CurrentAnimation);
            // The name is passed as a state name, so a clip plays here only when a state of the
            // same name exists in the controller.
            CachedAnimator.Play(animation);
            ResumePlay();
            if (OnAnimationChanged != null) OnAnimationChanged(animation);
        }

        public void PlayAnimationByIndex(int index)
        {
            // Like the blended controller, invalid indexes are ignored.
            if (index < 0 || index >= _animationList.Count) return;
            PlayAnimation(_animationList[index]);
            ResumePlay();
        }

        public void PlayAnimationRun()
        {
            if(!string.IsNullOrEmpty(_runClipName)) PlayAnimation(_runClipName);
        }
        public void PlayAnimationIdle()
        {
            if(!string.IsNullOrEmpty(_idleClipName)) PlayAnimation(_idleClipName);
        }
        public List<string> GetAnimationList()
        {
            // The list is built on demand when Init has not run; this reads the stored controller,
            // which must already be set.
            if (_animationList == null)
            {
                CreateAnimationsList();
            }
            return _animationList;
        }
        #endregion
    }
}
