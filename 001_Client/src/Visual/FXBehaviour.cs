/*
 * Pooled visual effect object. OnAwake caches child Animation, Animator, Renderer and FXTween
 * components and resets playback speed to 1. Init applies the resource's speed multiplier and fade
 * duration. Play restarts the effect by toggling the object off and on. Each OnUpdate advances a
 * FollowTransform exposed as Guide, which is reset when the pool resets the object. Stop fades
 * through the tweens, and DelayedSelfDestroy despawns the object after that fade time, while
 * OnDestroy cancels any pending despawn.
 */
using Client;
using Conversions;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using UnityEngine;
using Visual.Tweens;

namespace Visual
{
    [AddComponentMenu("MOBAFX/FXBehaviour")]
    public class FXBehaviour : VisualBehaviour, IGameObjectPoolResetable, ISetVisibility
    {
        private Animation[] animations;
        private Animator[] animators;
        private Renderer[] cachedRenderers;
        private FXTween[] tweens;
        public float FadeOutDuration = 0.2f;

        public IFxObject FxData { get; private set; }

        /// <summary>
        /// Write-only: applies the value to every state of every legacy Animation and to every
        /// Animator. For example, 2 plays all of them at double speed. It needs the arrays cached
        /// by cacheObjects.
        /// </summary>
        private float SpeedMultiplier
        {
            set
            {
                for (int i = 0; i < animations.Length; i++)
                {
                    foreach (AnimationState state in animations[i])
                    {
                        state.speed = value;
                    }
                }

                for (int i = 0; i < animators.Length; i++)
                {
                    animators[i].speed = value;
                }
            }
        }

        public FXBehaviour()
        {
            // The follower is created once per instance and kept for the object's life, so pooled
            // reuse relies on Reset rather than a new instance.
            mLateUpdate = true;
            mFollowTransform = new FollowTransform(this);
        }

        void IGameObjectPoolResetable.Reset()
        {
            mFollowTransform.Reset();
        }

        public FollowTransform Guide { get { return mFollowTransform; } }

        private readonly FollowTransform mFollowTransform;

        protected override void OnAwake()
        {
            base.OnAwake();
            this.ReorderTransparentRenderer();
            this.cacheObjects();
            // Speed is forced to 1 on awake so an instance runs at normal speed until Init applies
            // the resource multiplier.
            this.SpeedMultiplier = 1;
        }

        private void Start()
        {
            this.mFollowTransform.OnStart();
            this.ReorderChildrenTransparentRenderers();
        }

        public void Init(IFxObject fxData, IFxObjectResData fxResData)
        {
            FxData = fxData;
            SpeedMultiplier = fxResData.SpeedMultiplier;
            FadeOutDuration = fxResData.FadeOutDuration;
        }

        public void Play()
        {
            // HACK: особенности работы partical system, нужно деактивировать и активировать снова
            gameObject.SetActive(false);
            gameObject.SetActive(true);
        }

        public void Stop()
        {
            if (tweens != null && tweens.Length > 0)
            {
                for (int i = 0; i < tweens.Length; ++i)
                {
                    tweens[i].Duration = FadeOutDuration;
                    tweens[i].Play();
                }
            }
        }

        public bool Visible
        {
            set
            {
                // Relies on cachedRenderers filled in OnAwake; the flag is not stored, so only
                // renderers cached at awake are affected.
                foreach (var renderer in cachedRenderers)
                {
                    renderer.enabled = value;
                }
            }
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            this.mFollowTransform.Update();
        }

        private void cacheObjects()
        {
            // The null checks make caching run once. Passing true includes components on inactive
            // children.
            if (this.animations == null)
                this.animations = this.GetComponentsInChildren<Animation>(true);
            if (this.animators == null)
                this.animators = this.GetComponentsInChildren<Animator>(true);
            if (this.cachedRenderers == null)
                this.cachedRenderers = this.GetComponentsInChildren<Renderer>(true);
            if (this.tweens == null)
                this.tweens = this.GetComponentsInChildren<FXTween>(true);
        }

        public void DelayedSelfDestroy()
        {
            // The despawn waits FadeOutDuration seconds so the tweens started by Stop can finish
            // first.
            Director.Instance.Scheduler.Schedule(this.SelfDestroy, this.FadeOutDuration);
        }

        public void SelfDestroy()
        {
            GameObjectsPool.SafeDespawn(gameObject);
        }

        private void OnDestroy()
        {
            if (Director.Exists)
            {
                Director.Instance.Scheduler.Unschedule(this.SelfDestroy);
            }
        }
    }
}
