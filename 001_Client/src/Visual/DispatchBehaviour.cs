/*
 * Visual object for a flying dispatch. OnAwake caches child particle systems, trail renderers,
 * trails and fade tweens. Init supplies the move controller, resource data, anchors and camera.
 * Play restarts the effects from an empty state. Each OnUpdate asks the move controller for a
 * position and direction, then sets rotation either by looking at the target anchor or along the
 * travel direction, with per-axis ignores and an optional shift toward the camera. Stop fades
 * through the tweens, and DelayedSelfDestroy returns the object to the pool once that fade has had
 * time to run.
 */
using Client;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using UnityEngine;
using Utils;
using Visual.Tweens;
using Conversions;
using PigeonCoopToolkit.Effects.Trails;

namespace Visual
{
    [AddComponentMenu("MOBAFX/DispatchBehaviour")]
    public class DispatchBehaviour : VisualBehaviour
    {
        /// <summary>
        /// Init overwrites this with the resource value, and the value is used both as the tween
        /// fade length and as the despawn delay.
        /// </summary>
        public float FadeOutDuration;

        private ParticleSystem[] _particleSystems;
        private TrailRenderer[] _trailRenderers;
        private TrailRenderer_Base[] _trails;
        private BaseDispatchMoveController _moveController;
        private Shared.Battle.Common.IDispatchResData DispResourceData;
        protected TransformLike _targetAnchorTransform;
        protected TransformLike _sourceAnchorTransform;
        private Transform cameraTransform;
        private FXTween[] tweens;

        protected override void OnAwake()
        {
            base.OnAwake();
            this.ReorderTransparentRenderer();
            this._particleSystems = this.GetComponentsInChildren<ParticleSystem>(true);
            this._trailRenderers = this.GetComponentsInChildren<TrailRenderer>(true);
            // Trail components are stored as their base type so ClearSystem can be called on each
            // of them.
            this._trails = this.GetComponentsInChildren<Trail>(true);
            this.tweens = this.GetComponentsInChildren<FXTween>(true);
        }

        private void Start()
        {
            this.ReorderChildrenTransparentRenderers();
        }

        /// <summary>
        /// Init must run before updates use the resource data. Without a move controller, OnUpdate
        /// only logs each frame. camera is dereferenced here, so it must not be null.
        /// </summary>
        public void Init(BaseDispatchMoveController moveController, IDispatchResData dispResourceData, TransformLike sourceAnchorTransform, TransformLike targetAnchorTransform, Camera camera)
        {
            this._moveController = moveController;
            this._targetAnchorTransform = targetAnchorTransform;
            this._sourceAnchorTransform = sourceAnchorTransform;
            this.DispResourceData = dispResourceData;
            this.cameraTransform = camera.transform;

            this.FadeOutDuration = dispResourceData.FadeOutDuration;

            this.Scale = DispResourceData.LocalScale.ToUnity();
            // The starting rotation is the source anchor's rotation followed by the resource's
            // local Euler offset.
            this.Rotation = this._sourceAnchorTransform.Rotation * Quaternion.Euler(DispResourceData.FromLocalRotation.ToUnity());
        }

        /// <summary>
        /// Particles and trails are cleared before playing so a reused object shows no particles or
        /// trail segments left from its previous flight.
        /// </summary>
        public virtual void Play()
        {
            for (int i = 0; i < this._particleSystems.Length; i++)
            {
                var item = this._particleSystems[i];
                if (item != null)
                {
                    item.Clear();
                    item.Play();
                }
            }

            for (int i = 0; i < this._trailRenderers.Length; i++)
            {
                var item = this._trailRenderers[i];
                if (item != null)
                {
                    item.Clear();
                }
            }

            for (int i = 0; i < this._trails.Length; i++)
            {
                var item = this._trails[i];
                if (item != null)
                {
                    item.ClearSystem(true);
                }
            }
        }

        /// <summary>
        /// Stop does not stop particles; it only runs every cached tween with FadeOutDuration as
        /// its length.
        /// </summary>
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

        protected override void OnUpdate()
        {
            base.OnUpdate();

            if (this._moveController != null)
            {
                Vector3 realPosition;
                Vector3 realDirection;
                this._moveController.MoveDispatch(out realPosition, out realDirection);

                if (this.DispResourceData.LookAtTarget)
                {
                    Quaternion rotation;
                    // When the target sits exactly at the current position, the rotation is kept,
                    // so LookRotation is never given a zero vector.
                    if (this._targetAnchorTransform.Position == this.Position)
                    {
                        rotation = this.Rotation;
                    }
                    else if ((this._targetAnchorTransform.Position - realPosition).sqrMagnitude > 0f && this._targetAnchorTransform.Position != realPosition)
                    {
                        rotation = Quaternion.LookRotation(this._targetAnchorTransform.Position - realPosition);
                    }
                    else
                    {
                        rotation = this.Rotation;
                    }

                    // Ignored Euler angles are copied from the current rotation.
                    Vector3 euler = rotation.eulerAngles;
                    Vector3 currentEuler = this.Rotation.eulerAngles;
                    if (this.DispResourceData.IgnoreRotationX)
                    {
                        euler.x = currentEuler.x;
                    }

                    if (this.DispResourceData.IgnoreRotationY)
                    {
                        euler.y = currentEuler.y;
                    }
                    
                    if (this.DispResourceData.IgnoreRotationZ)
                    {
                        euler.z = currentEuler.z;
                    }

                    // Ignored angles come from the previous rotation. For example, with
                    // IgnoreRotationX a dispatch flying upward toward its target keeps its old
                    // pitch.
                    this.Rotation = Quaternion.Euler(euler);
                }
                else
                {
                    // In this branch, the ignore flags zero direction components instead of Euler
                    // angles. For example, with IgnoreRotationY a direction of (0.6, 0.8, 0)
                    // becomes (0.6, 0, 0), so the dispatch faces horizontally.
                    if (this.DispResourceData.IgnoreRotationX)
                    {
                        realDirection.x = 0.0f;
                    }
                    
                    if (this.DispResourceData.IgnoreRotationY)
                    {
                        realDirection.y = 0.0f;
                    }

                    if (this.DispResourceData.IgnoreRotationZ)
                    {
                        realDirection.z = 0.0f;
                    }
                    
                    // A fully zeroed direction leaves the rotation unchanged, because LookAt would
                    // otherwise face the current position itself.
                    if (realDirection != Vector3.zero)
                    {
                        this.LookAt(this.Position + realDirection, Vector3.up);
                    }
                }

                // The shift is along the camera's view axis toward the camera. For example, an
                // offset of 0.5 draws the dispatch half a unit closer to the viewer; near-zero
                // offsets skip the transform call.
                if (Mathf.Abs(this.DispResourceData.CameraZOffset) > 1e-5f)
                {
                    realPosition += this.cameraTransform.TransformDirection(new Vector3(0.0f, 0.0f, -this.DispResourceData.CameraZOffset));
                }

                this.Position = realPosition;
            }
            else
            {
                Log.i("BaseDispatchVisualBehavior.Update: _moveController is null ");
            }
        }

        public void DelayedSelfDestroy()
        {
            // Without a Director, the object is despawned at once and gets no fade time.
            if (Director.Exists)
                Director.Instance.Scheduler.Schedule(SelfDestroy, this.FadeOutDuration);
            else
                SelfDestroy();
        }

        public void SelfDestroy()
        {
            GameObjectsPool.SafeDespawn(gameObject);
        }

        private void OnDestroy()
        {
            // Unscheduling keeps the scheduler from calling SelfDestroy on a destroyed object.
            if (Director.Exists)
            {
                Director.Instance.Scheduler.Unschedule(SelfDestroy);
            }
        }
    }
}
