/*
 * Drives the battle camera as a state machine on top of CameraControl2. The camera tracks the
 * player's transform, holds a fixed point, chases a moving point, or plays an eased move between
 * these, including cinematic moves that also blend camera settings. The public Move, Follow and
 * Return methods pick a transition from the current state and ignore or log calls that do not fit
 * it. Update, registered on the Director's scheduler, advances the active animation, and each
 * animation ends in its resting state. Destroy undoes all three hooks made in the constructor.
 */
using System;
using Geom2d;
using static Shared.Battle.MapData;
using UnityEngine;

namespace Client.Visual.Modules
{
    public class CameraModule2
    {
        /// <summary>
        /// Init is the first member, so _state holds it until the first Move or Follow call. Init,
        /// Player, Position and WaitReturnFromCinematicPosition need no work in Update; the other
        /// states are advanced there.
        /// </summary>
        private enum State
        {
            Init,
            Player,
            Position,
            FollowPosition,
            PositionToPlayerAnimation,
            PositionToPositionAnimation,
            PositionToFollowPositionAnimation,
            CinematicPositionToCinematicPositionAnimation,
            StayInCinematicPosition,
            WaitReturnFromCinematicPosition,
            CinematicPositionToPlayerAnimation,
        }

        private global::Visual.IVisualObjectTransformProvider playerTransform;

        private Camera camera;

        private CameraControl2 cameraControl;

        /// <summary>
        /// Settings given at construction; the return-to-player animation blends back to these
        /// after a cinematic move.
        /// </summary>
        private CameraSettings battleCameraSettings;

        private State _state;

        /// <summary>
        /// Shared by the timed states; only one is active at a time, so entering a timed state
        /// overwrites the previous timer.
        /// </summary>
        private float animationStartTime;
        private float animationDuration;

        /// <summary>
        /// Target point both for FollowPosition and for the short lead-in animation into it.
        /// </summary>
        private Vector3 followPosition;
        private bool followPositionLimitSpeed;

        private Vector3 positionToFollowPositionStartPosition;

        private Vector3 positionToPlayerAnimationStartPosition;

        private Vector3 positionToPositionAnimationStartPosition;
        private Vector3 positionToPositionAnimationEndPosition;

        /// <summary>
        /// Start and end of the current cinematic move; the fromCinematic fields are recaptured
        /// from the live camera when the return to the player begins.
        /// </summary>
        private Vector3 fromCinematicPosition;
        private CameraSettings fromCinematicSettings;
        private Vector3 toCinematicPosition;
        private CameraSettings toCinematicSettings;
        private float cinematicMoveDuration;
        private float cinematicStayDuration;
        private bool cinematicReturnToPlayer;
        private float cinematicReturnToPlayerDuration;

        /// <summary>
        /// Starts as an empty handler so CameraPostLateUpdate can invoke it without a null check;
        /// it is fed from CameraControl2's own post-LateUpdate event.
        /// </summary>
        public ValueChangedDelegate<Camera> OnCameraPostLateUpdate = (Camera _) => { };

        public CameraModule2(GameObjectsPool battleScenePool, Shared.Battle.MapData.CameraSettings cameraSettings)
        {
            // Reuses a camera control already in the scene and spawns the camera prefab from the
            // pool only if none exists.
            cameraControl = GameObject.FindObjectOfType<CameraControl2>();
            if (cameraControl == null)
            {
                cameraControl = battleScenePool.SpawnAndReturnComponent<CameraControl2>("Assets/_DATA/Prefabs/Camera/GameCamera.prefab");
            }

            cameraControl.OnCameraPostLateUpdate += CameraPostLateUpdate;

            battleCameraSettings = (CameraSettings)cameraSettings;
            cameraControl.Settings = battleCameraSettings;
            
            camera = cameraControl.GetComponent<Camera>();

            // Update is scheduled here, and focus changes are watched so that a follow can snap
            // back to the player.
            MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(Update, 1f / 30f);
            MonoSingleton<Director>.Instance.OnApplicationFocusChanged += onApplicationFocusChanged;
        }

        public Camera Camera
        {
            get
            {
                return camera;
            }
        }

        public Vector3 TargetPosition
        {
            get
            {
                return cameraControl.Position;
            }
        }

        public global::Visual.IVisualObjectTransformProvider PlayerTransform
        {
            set
            {
                // If the camera is already tracking the player, the new transform is applied at
                // once; otherwise it is only stored and used when a later transition reaches
                // Player.
                playerTransform = value;

                if (state == State.Player)
                {
                    statePlayer();
                }
            }
        }

        /// <summary>
        /// A duration of about zero snaps straight to the player; any other duration eases there
        /// from the current position. Calls made during animations or cinematic states fall through
        /// the switch and do nothing, and with no player transform only an error is logged.
        /// </summary>
        public void MoveToPlayer(float duration = 0)
        {
            if (playerTransform != null)
            {
                switch (state)
                {
                    case State.Init:
                        statePlayer();
                        break;
                    case State.Position:
                    case State.FollowPosition:
                    case State.PositionToFollowPositionAnimation:
                        if (Mathf.Approximately(duration, 0))
                        {
                            statePlayer();
                        }
                        else 
                        {
                            statePositionToPlayerAnimation(duration);
                        }
                        break;
                    case State.Player:
                        break;
                }
            }
            else
            {
                Log.e("No player transform in CameraModule");
            }
        }

        /// <summary>
        /// From Init the camera always jumps, whatever the duration. From Player, Position or the
        /// follow states, a non-zero duration animates from the live camera position. Other states
        /// are left untouched, and an error is logged only in the editor.
        /// </summary>
        public void MoveToPosition(Vector3 position, float duration = 0)
        {
            switch (state)
            {
                case State.Init:
                    statePosition(position);
                    break;
                case State.Player:
                case State.Position:
                case State.FollowPosition:
                case State.PositionToFollowPositionAnimation:
                    if (Mathf.Approximately(duration, 0))
                    {
                        statePosition(position);
                    }
                    else 
                    {
                        statePositionToPositionAnimation(cameraControl.Position, position, duration);
                    }
                    break;
                default:
                    if (Application.isEditor)
                    {
                        Log.e("CameraModule.MoveToPosition called in wrong state {0}", state);
                    }
                    break;
            }
        }

        /// <summary>
        /// From Init the camera is placed on the point and then follows it. From Player, Position
        /// or the lead-in it eases there over a fixed 0.2 s. While already following, it keeps
        /// chasing at a capped speed unless forceQuick asks for the eased lead-in again.
        /// </summary>
        public void FollowPosition(Vector3 position, bool forceQuick = false)
        {
            switch (state)
            {
                case State.Init:
                    statePosition(position);
                    stateFollowPosition(position);
                    break;
                case State.Player:
                case State.Position:
                case State.PositionToFollowPositionAnimation:
                    statePositionToFollowPositionAnimation(position);
                    break;
                case State.FollowPosition:
                    if (forceQuick)
                    {
                        statePositionToFollowPositionAnimation(position);
                    }
                    else
                    {
                        stateFollowPosition(position);
                    }
                    break;
                default:
                    if (Application.isEditor)
                    {
                        Log.e("CameraModule.FollowPosition called in wrong state {0}", state);
                    }
                    break;
            }
        }

        public void MoveToCinematicPositionWaitAndReturnToPlayer(Vector3 position, float distance, float moveDuration, bool returnToPlayer = false, float stayDuration = 0, float returnDuration = 0)
        {
            switch (state)
            {
                case State.Player:
                case State.Position:
                case State.FollowPosition:
                case State.PositionToFollowPositionAnimation:
                case State.StayInCinematicPosition:
                    // The target settings are taken from cameraControl.Settings with Distance set
                    // to the requested value, so the move blends distance together with position.
                    // If called during StayInCinematicPosition, it chains a new move from wherever
                    // the camera is.
                    var toSettings = cameraControl.Settings;
                    toSettings.Distance = distance;
                    stateCinematicPositionToCinematicPositionAnimation(cameraControl.Position, cameraControl.Settings, position, toSettings, moveDuration, returnToPlayer, stayDuration, returnDuration);
                    break;
                default:
                    if (Application.isEditor)
                    {
                        Log.e("CameraModule.MoveToPositionWaitAndReturnToPlayer called in wrong state {0}", state);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only cuts short a cinematic move, stay or wait; in any other state the call does
        /// nothing.
        /// </summary>
        public void ReturnToPlayer(float duration)
        {
            if (playerTransform != null)
            {
                switch (state)
                {
                    case State.CinematicPositionToCinematicPositionAnimation:
                    case State.StayInCinematicPosition:
                    case State.WaitReturnFromCinematicPosition:
                        stateCinematicPositionToPlayerAnimation(duration);
                        break;
                }
            }
            else
            {
                Log.e("No player transform in CameraModule");
            }
        }

        /// <summary>
        /// Pins the camera where it currently is; Update has no work for Position, so any follow or
        /// animation stops.
        /// </summary>
        public void Freeze()
        {
            statePosition(cameraControl.Position);
        }

        public Geom2d.Rect CameraProjection
        {
            get
            {
                return GetProjection(camera);
            }
        }

        public void Destroy()
        {
            MonoSingleton<Director>.Instance.Scheduler.Unschedule(Update, false);
            MonoSingleton<Director>.Instance.OnApplicationFocusChanged -= onApplicationFocusChanged;
            cameraControl.OnCameraPostLateUpdate -= CameraPostLateUpdate;
        }

        public void Update()
        {


            switch (state)
            {
                case State.FollowPosition:
                    followPositionUpdate();
                    break;
                case State.PositionToPlayerAnimation:
                    positionToPlayerAnimationUpdate();
                    break;
                case State.PositionToPositionAnimation:
                    positionToPositionAnimationUpdate();
                    break;
                case State.CinematicPositionToCinematicPositionAnimation:
                    cinematicPositionToCinematicPositionUpdate();
                    break;
                case State.StayInCinematicPosition:
                    stayInCinematicPositionUpdate();
                    break;
                case State.CinematicPositionToPlayerAnimation:
                    cinematicPositionToPlayerAnimationUpdate();
                    break;
                case State.PositionToFollowPositionAnimation:
                    positionToFollowPositionAnimationUpdate();
                    break;
            }
        }

        protected void CameraPostLateUpdate(Camera camera)
        {
            OnCameraPostLateUpdate(camera);
        }
        
        private State state
        {
            get
            {
                return _state;
            }
            set
            {
                if (state != value)
                {
                    _state = value;
                }
            }
        }

        #region state player

        /// <summary>
        /// Hands tracking to CameraControl2 by setting TargetTransform; Update has no case for
        /// Player.
        /// </summary>
        private void statePlayer()
        {
            cameraControl.TargetTransform = playerTransform;
            state = State.Player;
        }

        #endregion

        #region state Position

        private void statePosition(Vector3 position)
        {
            // Clearing TargetTransform makes the control use the fixed TargetPosition instead of a
            // tracked transform.
            cameraControl.TargetTransform = null;
            cameraControl.TargetPosition = position;
            state = State.Position;
        }

        #endregion

        #region state FollowPosition

        private void stateFollowPosition(Vector3 position)
        {
            followPosition = position;
            state = State.FollowPosition;
        }

        /// <summary>
        /// Moves toward followPosition by at most 50 units per second, comparing squared lengths to
        /// avoid a square root. With Time.deltaTime = 0.02 the step limit is 1 unit and l = 1. A
        /// 3-unit gap (sqrMagnitude 9) then advances 1 unit this tick, while a 0.5-unit gap (0.25)
        /// is closed at once.
        /// </summary>
        private void followPositionUpdate()
        {
            Vector3 current = cameraControl.TargetPosition;
            Vector3 delta = followPosition - current;

            float sqrMagnitude = delta.sqrMagnitude;
            if (!Mathf.Approximately(sqrMagnitude, 0))
            {
                float l = 50f * Time.deltaTime * (50f * Time.deltaTime);
                if (sqrMagnitude > l)
                {
                    delta = 50f * Time.deltaTime * delta.normalized;
                }
                cameraControl.TargetPosition = current + delta;
                cameraControl.TargetTransform = null;
            }
        }

        private void statePositionToFollowPositionAnimation(Vector3 position)
        {
            // Start time and start position are captured only on entering this state, so repeated
            // FollowPosition calls during the 0.2 s lead-in move the target without restarting the
            // timer.
            if (state != State.PositionToFollowPositionAnimation)
            {
                animationStartTime = Time.time;
                positionToFollowPositionStartPosition = cameraControl.Position;
                animationDuration = 0.2f;
            }

            followPosition = position;
            state = State.PositionToFollowPositionAnimation;
        }

        private void positionToFollowPositionAnimationUpdate()
        {
            // SmoothStep eases the linear progress: 0.1 s into the 0.2 s lead-in, t = 0.5 and the
            // camera is halfway, moving slower near both ends.
            float t = Mathf.Clamp01((Time.time - animationStartTime) / animationDuration);
            cameraControl.TargetPosition = Vector3.Lerp(positionToFollowPositionStartPosition, followPosition, Mathf.SmoothStep(0, 1, t));
            cameraControl.TargetTransform = null;

            // When the lead-in finishes, the chase continues from the latest followPosition at
            // capped speed.
            if (t >= 1)
            {
                stateFollowPosition(followPosition);
            }
        }


        #endregion

        #region state PositionToPlayerAnimation

        /// <summary>
        /// Reached only from MoveToPlayer with a duration that is not about zero, so the update
        /// divides by a non-zero value.
        /// </summary>
        private void statePositionToPlayerAnimation(float duration)
        {
            animationDuration = duration;
            animationStartTime = Time.time;
            positionToPlayerAnimationStartPosition = cameraControl.Position;
            state = State.PositionToPlayerAnimation;
        }

        private void positionToPlayerAnimationUpdate()
        {
            float t = Mathf.Clamp01((Time.time - animationStartTime) / animationDuration);
            // The end point is the player's position read on each tick, so a moving player is
            // still reached when t hits 1 and tracking is handed over.
            cameraControl.TargetPosition = Vector3.Lerp(positionToPlayerAnimationStartPosition, playerTransform.Position, Mathf.SmoothStep(0, 1, t));
            cameraControl.TargetTransform = null;

            if (t >= 1)
            {
                statePlayer();
            }
        }

        #endregion

        #region state PositionToPositionAnimation

        private void statePositionToPositionAnimation(Vector3 startPosition, Vector3 endPosition, float duration)
        {
            animationDuration = duration;
            animationStartTime = Time.time;
            positionToPositionAnimationStartPosition = startPosition;
            positionToPositionAnimationEndPosition = endPosition;
            state = State.PositionToPositionAnimation;
        }

        private void positionToPositionAnimationUpdate()
        {
            float t = Mathf.Clamp01((Time.time - animationStartTime) / animationDuration);
            cameraControl.TargetPosition = Vector3.Lerp(positionToPositionAnimationStartPosition, positionToPositionAnimationEndPosition, Mathf.SmoothStep(0, 1, t));
            cameraControl.TargetTransform = null;

            // The final point becomes a resting Position, which Update leaves alone.
            if (t >= 1)
            {
                statePosition(positionToPositionAnimationEndPosition);
            }
        }

        #endregion

        #region state CinematicPositionToCinematicPositionAnimation

        /// <summary>
        /// Records the whole cinematic plan up front; the stay and return parameters are passed on
        /// to the following states.
        /// </summary>
        private void stateCinematicPositionToCinematicPositionAnimation(
            Vector3 fromPosition, CameraSettings fromSettings,
            Vector3 toPosition, CameraSettings toSettings,
            float moveDuration, bool returnToPlayer, float stayDuration, float returnDuration)
        {
            this.fromCinematicPosition = fromPosition;
            this.fromCinematicSettings = fromSettings;
            this.toCinematicPosition = toPosition;
            this.toCinematicSettings = toSettings;
            this.cinematicMoveDuration = moveDuration;
            this.cinematicReturnToPlayer = returnToPlayer;
            this.cinematicStayDuration = stayDuration;
            this.cinematicReturnToPlayerDuration = returnDuration;
            animationStartTime = Time.time;
            state = State.CinematicPositionToCinematicPositionAnimation;
        }

        private void cinematicPositionToCinematicPositionUpdate()
        {
            // A move duration of exactly 0 sets t = 1, so the first Update jumps to the target and
            // enters the stay.
            float t = cinematicMoveDuration == 0 ? 1 : Mathf.Clamp01((Time.time - animationStartTime) / cinematicMoveDuration);
            float k = Mathf.SmoothStep(0, 1, t);

            cameraControl.TargetTransform = null;
            // Settings and position are blended with the same eased factor, so distance and
            // location arrive together.
            cameraControl.Settings = CameraSettings.Lerp(fromCinematicSettings, toCinematicSettings, k);
            cameraControl.TargetPosition = Vector3.Lerp(fromCinematicPosition, toCinematicPosition, k);

            if (t >= 1)
            {
                stateStayInCinematicPosition(cinematicReturnToPlayer, cinematicStayDuration, cinematicReturnToPlayerDuration);
            }
        }

        private void stateStayInCinematicPosition(bool returnToPlayer, float stayDuration, float returnDuration)
        {
            this.cinematicReturnToPlayer = returnToPlayer;
            this.cinematicStayDuration = stayDuration;
            this.cinematicReturnToPlayerDuration = returnDuration;
            animationStartTime = Time.time;
            state = State.StayInCinematicPosition;
        }

        private void stayInCinematicPositionUpdate()
        {
            // Elapsed seconds since the stay began, not a 0 to 1 fraction.
            float t = Time.time - animationStartTime;

            if (t > cinematicStayDuration)
            {
                // With returnToPlayer set, the camera eases back on its own; otherwise it waits in
                // WaitReturnFromCinematicPosition until ReturnToPlayer is called.
                if (cinematicReturnToPlayer)
                {
                    stateCinematicPositionToPlayerAnimation(cinematicReturnToPlayerDuration);
                }
                else
                {
                    stateWaitReturnFromCinematicPosition();
                }
            }
        }

        private void stateWaitReturnFromCinematicPosition()
        {
            state = State.WaitReturnFromCinematicPosition;
        }

        /// <summary>
        /// Starts from the camera's live position and settings, so it can interrupt a cinematic
        /// move that is only partway done.
        /// </summary>
        private void stateCinematicPositionToPlayerAnimation(float returnDuration)
        {
            this.cinematicReturnToPlayerDuration = returnDuration;
            animationStartTime = Time.time;
            fromCinematicPosition = cameraControl.Position;
            fromCinematicSettings = cameraControl.Settings;
            state = State.CinematicPositionToPlayerAnimation;
        }

        private void cinematicPositionToPlayerAnimationUpdate()
        {
            // As with the move, a duration of 0 jumps back in one tick; the settings end at the
            // battle settings given at construction.
            float t = cinematicReturnToPlayerDuration == 0 ? 1 : Mathf.Clamp01((Time.time - animationStartTime) / cinematicReturnToPlayerDuration);
            float k = Mathf.SmoothStep(0, 1, t);

            cameraControl.TargetTransform = null;
            cameraControl.Settings = CameraSettings.Lerp(fromCinematicSettings, battleCameraSettings, k);
            cameraControl.TargetPosition = Vector3.Lerp(fromCinematicPosition, playerTransform.Position, k);

            if (t >= 1)
            {
                statePlayer();
            }
        }

        #endregion

        /// <summary>
        /// Casts rays through the four screen corners onto the ground plane y = 0 and returns the
        /// bounding box of the hits in world x and z. The Rect is built from minX and maxY plus
        /// width and height, with world z serving as its y axis.
        /// </summary>
        private static Geom2d.Rect GetProjection(Camera camera)
        {
            Vector3 s0 = new Vector3(0, 0, 0);
            Vector3 s1 = new Vector3(camera.pixelWidth, 0, 0);
            Vector3 s2 = new Vector3(0, camera.pixelHeight, 0);
            Vector3 s3 = new Vector3(camera.pixelWidth, camera.pixelHeight, 0);

            Ray p0 = camera.ScreenPointToRay(s0);
            Ray p1 = camera.ScreenPointToRay(s1);
            Ray p2 = camera.ScreenPointToRay(s2);
            Ray p3 = camera.ScreenPointToRay(s3);

            Vector3 p0i = RaycastWithYPlane(p0);
            Vector3 p1i = RaycastWithYPlane(p1);
            Vector3 p2i = RaycastWithYPlane(p2);
            Vector3 p3i = RaycastWithYPlane(p3);

            float maxX = MathfUtils.Max(p0i.x, p1i.x, p2i.x, p3i.x);
            float minX = MathfUtils.Min(p0i.x, p1i.x, p2i.x, p3i.x);

            float maxY = MathfUtils.Max(p0i.z, p1i.z, p2i.z, p3i.z);
            float minY = MathfUtils.Min(p0i.z, p1i.z, p2i.z, p3i.z);

            return new Geom2d.Rect(minX, maxY, maxX - minX, maxY - minY);
        }

        private static Vector3 RaycastWithYPlane(Ray ray)
        {
            // dot equals -direction.y, so t = origin.y / dot is the ray length at which y reaches
            // 0. For origin (0, 10, 0) and direction (0, -0.5, 0.866), t = 20 and the hit lies at
            // z ≈ 17.32. A ray parallel to the ground gives an infinite point.
            float dot = Vector3.Dot(new Vector3(0, -1, 0), ray.direction);
            float t;
            if (Mathf.Approximately(dot, 0))
            {
                t = Single.PositiveInfinity;

            }
            else
            {
                t = ray.origin.y / dot;
            }

            return ray.origin + ray.direction * t;
        }

        private void onApplicationFocusChanged(bool focusStatus)
        {
            // Regaining focus snaps a follow, or a follow lead-in, straight back to the player
            // when a player transform is set, since MoveToPlayer with duration 0 enters Player
            // directly from these states.
            if (focusStatus)
            {
                switch (state)
                {
                    case State.FollowPosition:
                        MoveToPlayer(0);
                        break;
                    case State.PositionToFollowPositionAnimation:
                        MoveToPlayer(0);
                        break;
                }
            }
        }
    }
}
