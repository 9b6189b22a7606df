/*
 * Drives a camera that can follow a target at a spherical offset, pan over a map, or fly to a
 * point and back. Each mode is a state in a finite state machine ticked in LateUpdate. The public
 * methods switch states and set shared fields that the nested states read on each frame: the
 * desired position, the current and target alfa, beta and distance, and the offset. While the
 * cinematic state runs, the mode-switch methods and SetWorldPosition only log and return. After
 * each tick, OnCameraPostLateUpdate receives the camera.
 */
using System;
using Geom2d;
using UnityEngine;

namespace Client
{
    public class PolygonCameraControl : MonoBehaviour
    {
        /// <summary>
        /// Starts as an empty delegate, so LateUpdate can invoke it without a null check.
        /// </summary>
        public ValueChangedDelegate<Camera> OnCameraPostLateUpdate = delegate(Camera a) { };
        public Transform Target;
        public float _defaultFov;
        public float _defaultDistance;
        public float _defaultAlfa;
        public float _defaultBeta;
        [SerializeField] private float _lobbyFov;
        [SerializeField] private float _lobbyDistance;
        [SerializeField] private float _lobbyAlfa;
        [SerializeField] private float _lobbyBeta;
        [SerializeField] private float _targetHeight;

        /// <summary>
        /// Current angles and distance, set only through ApplySetting; the _target fields are what
        /// the cinematic state interpolates toward.
        /// </summary>
        private float _distance;
        private float _alfa;
        private float _beta;
        private float _targetDistance;
        private float _targetAlfa;
        private float _targetBeta;

        private Camera _camera;
        /// <summary>
        /// Shared between states: in CharacterState it holds the raised look point, and in the map
        /// and cinematic states it holds the camera's destination.
        /// </summary>
        private Vector3 _desiredCameraPosition;
        /// <summary>
        /// Camera position relative to the followed point, computed in UpdateSetting.
        /// </summary>
        private Vector3 _offset;
        private FiniteStateMachine<CameraState> _fsm;

        public event Action<float> CameraDirectionChanged;

        public enum CameraState
        {
            CharacterState,
            EnterToMap,
            MapState,
            MoveToPointCinematic
        }

        public Camera Camera
        {
            get { return _camera; }
        }

        private void Awake()
        {
            _fsm = new FiniteStateMachine<CameraState>();
            _fsm.AddState(CameraState.CharacterState, new CharacterState(this));
            _fsm.AddState(CameraState.EnterToMap, new EnterToMap(this));
            _fsm.AddState(CameraState.MapState, new MapState(this));
            _fsm.AddState(CameraState.MoveToPointCinematic, new MoveToPointCinematic(this));

            _fsm.SetStartState(CameraState.CharacterState);
            _camera = GetComponent<Camera>();
            // Sets fov, current angles and offset from the default fields; the camera is already
            // cached at this point.
            ApplyDefaultSetting();
        }

        private void LateUpdate()
        {
            // Runs in LateUpdate, so the follow state reads the target after it has moved this
            // frame.
            _fsm.Execute(Time.deltaTime);
            OnCameraPostLateUpdate(_camera);
        }

        public void SwitchToCharacterMode(float duration = 0)
        {
            if (IsCinematicMode())
            {
                Log.i("Try move camera before cinematic action active " + _fsm.CurrentState);
                return;
            }

            // A zero duration snaps back at once. Otherwise the return plays as a cinematic with
            // zero move and stay phases and a return phase of the given length.
            if (duration == 0)
            {
                _fsm.SwitchState(CameraState.CharacterState);
            }
            else
            {
                // Copying the current values into the targets means the cinematic's one-time
                // retarget reapplies the settings unchanged before it points them at the defaults.
                _targetDistance = _distance;
                _targetAlfa = _alfa;
                _targetBeta = _beta;
                _fsm.SwitchState(CameraState.MoveToPointCinematic);
                // The durations are set after switching, and the state reads them only in Execute
                // on later frames.
                MoveToPointCinematic state = _fsm.CurrentState as MoveToPointCinematic;
                state.MoveToPointDuration = 0;
                state.ReturnToPlayer = true;
                state.StayAtPointDuration = 0;
                state.ReturnToCharacterDuration = duration;
            }
        }

        public void SwitchToMapMode(Vector2 position, float duration = 0.1f)
        {
            if (IsCinematicMode())
            {
                Log.i("Try move camera before cinematic action active " + _fsm.CurrentState);
                return;
            }

            _fsm.SwitchState(CameraState.EnterToMap);
            EnterToMap state = _fsm.CurrentState as EnterToMap;
            // Duration is set before SetWorldPosition, which passes the cinematic check because
            // the state is now EnterToMap.
            state.Duration = duration;

            SetWorldPosition(position);
        }

        public void MoveCameraToPointCinematic(Vector position, float alfa, float beta, float distance, float moveToTargetTime, bool returnToPlayer, float stayAtTargetTime, float returnTime)
        {
            if (IsCinematicMode())
            {
                Log.i("Try move camera before cinematic action active " + _fsm.CurrentState);
                return;
            }

            // Stored before switching, so Move blends alfa, beta and distance from the current
            // values toward these.
            _targetDistance = distance;
            _targetAlfa = alfa;
            _targetBeta = beta;

            CalcDesiredPosition(position, alfa, beta, distance);

            _fsm.SwitchState(CameraState.MoveToPointCinematic);

            MoveToPointCinematic state = _fsm.CurrentState as MoveToPointCinematic;
            state.MoveToPointDuration = moveToTargetTime;
            state.ReturnToPlayer = returnToPlayer;
            state.StayAtPointDuration = stayAtTargetTime;
            state.ReturnToCharacterDuration = returnTime;
        }

        /// <summary>
        /// Spherical placement: alfa is the angle from vertical, beta the heading in the ground
        /// plane, and the 2D position's y maps to world z. For example, alfa 60, beta 0 and
        /// distance 10 give x ≈ 8.66, height 5 and z offset 0.
        /// </summary>
        private void CalcDesiredPosition(Vector2 position, float alfa, float beta, float distance)
        {
            float d = beta * Mathf.Deg2Rad;
            float a = alfa * Mathf.Deg2Rad;

            float x = distance * Mathf.Cos(d) * Mathf.Sin(a);
            float y = distance * Mathf.Sin(d) * Mathf.Sin(a);
            float z = distance * Mathf.Cos(a);

            _desiredCameraPosition.x = position.x + x;
            _desiredCameraPosition.y = 0 + z;
            _desiredCameraPosition.z = position.y + y;
        }

        public void SetWorldPosition(Vector2 lookPosition)
        {
            if (IsCinematicMode())
            {
                Log.i("Try move camera before cinematic action active " + _fsm.CurrentState);
                return;
            }

            // Ground distance between the camera's foot and its look point from height and pitch,
            // e.g. height 10 at pitch 45 gives 10 / tan 45 = 10.
            float dstFromGroundToLook = transform.position.y / Mathf.Tan(transform.rotation.eulerAngles.x * Mathf.Deg2Rad);

            // Keeps the current height and rotation, and puts the camera that ground distance
            // toward -z from the look point.
            Vector3 newPosition = new Vector3(lookPosition.x, transform.position.y, lookPosition.y - dstFromGroundToLook);
            _desiredCameraPosition = newPosition;
        }

        public Vector2 GetCameraLookPosition()
        {
            // Inverse of SetWorldPosition: moves from the camera's foot forward along +z by the
            // same height-over-tangent distance.
            float dstFromGroundToLook = transform.position.y / Mathf.Tan(transform.rotation.eulerAngles.x * Mathf.Deg2Rad);
            return new Vector2(transform.position.x, transform.position.z + dstFromGroundToLook);
        }

        public void ApplyDefaultSetting()
        {
            ApplySetting(_defaultFov, _defaultAlfa, _defaultBeta, _defaultDistance);
        }

        public void ApplyLobbySetting()
        {
            ApplySetting(_lobbyFov, _lobbyAlfa, _lobbyBeta, _lobbyDistance);
        }

        public void ApplySetting(float fov, float alfa, float beta, float distance)
        {
            // The current values are recorded before the offset is rebuilt, so later cinematics
            // interpolate from them.
            _alfa = alfa;
            _beta = beta;
            _distance = distance;
            UpdateSetting(fov, alfa, beta, distance);
        }

        public void EDITOR_TargetCamera(Vector pos)
        {
            Vector3 newPos = pos + _offset;
            float dist = (newPos - transform.position).magnitude;
            // Moves only when the new spot is more than 0.01 units away.
            if ( dist > 0.01f )
            {
                transform.position = pos + _offset;
                transform.LookAt(pos);
            }
        }

        private void UpdateSetting(float fov, float alfa, float beta, float distance)
        {
            // Fetched here if still null, so settings can be applied before Awake has cached the
            // camera.
            if (_camera == null)
            {
                _camera = GetComponent<Camera>();
            }

            _camera.fieldOfView = fov;

            // Same formula as CalcDesiredPosition, with height on y. For example, alfa 0 gives an
            // offset of (0, distance, 0), straight above the target.
            float alfaR = beta * Mathf.Deg2Rad;
            float betaR = alfa * Mathf.Deg2Rad;

            _offset.x = distance * Mathf.Cos(alfaR) * Mathf.Sin(betaR);
            _offset.z = distance * Mathf.Sin(alfaR) * Mathf.Sin(betaR);
            _offset.y = distance * Mathf.Cos(betaR);
        }

        public void SetTarget(Transform t)
        {
            // Re-enables the component so LateUpdate runs again. In CharacterState the camera then
            // snaps to the new target now instead of on the next frame.
            enabled = true;

            Target = t;
            if (_fsm.CurrentStateType == CameraState.CharacterState)
            {
                CharacterState state = _fsm.CurrentState as CharacterState;
                state.UpdatePosition();
            }
        }

        /// <summary>
        /// Replaces the horizontal offset with the target's forward direction scaled to the same
        /// horizontal length, keeping the height. For example, offset (3, 5, 4) with forward (0, 0,
        /// 1) becomes (0, 5, 5).
        /// </summary>
        public void SetFrontOf(Transform targetTransform)
        {
            Vector2 frw = new Vector2(targetTransform.forward.x, targetTransform.forward.z);
            Vector2 offset = new Vector2(_offset.x, _offset.z);
            float dist = offset.magnitude;
            Vector2 newOffset = frw * dist;
            _offset = new Vector3(newOffset.x, _offset.y, newOffset.y);
        }

        private bool IsCinematicMode()
        {
            return _fsm.CurrentStateType == CameraState.MoveToPointCinematic;
        }

        /// <summary>
        /// Snaps to target plus offset on every frame with no smoothing, looking at a point
        /// _targetHeight above the target.
        /// </summary>
        private class CharacterState : BaseState<PolygonCameraControl, CameraState>
        {
            public CharacterState(PolygonCameraControl context)
                : base(context)
            {
            }

            public override void Execute(float deltaTime)
            {
                UpdatePosition();
            }

            public void UpdatePosition()
            {
                if (_context.Target != null)
                {
                    _context._desiredCameraPosition = _context.Target.position;
                    // Position is taken before the height is added, so _targetHeight raises only
                    // the look point, not the camera.
                    _context.transform.position = _context._desiredCameraPosition + _context._offset;
                    _context._desiredCameraPosition.y += _context._targetHeight;
                    _context.transform.LookAt(_context._desiredCameraPosition);
                }
            }
        }

        /// <summary>
        /// Moves toward the desired position at a constant 50 units per second. The last step is
        /// clamped so it lands exactly: at 60 fps a frame allows about 0.83 units, so a remaining
        /// gap of 0.5 is covered in one step.
        /// </summary>
        private class MapState : BaseState<PolygonCameraControl, CameraState>
        {
            public MapState(PolygonCameraControl context)
                : base(context)
            {
            }

            public override void Execute(float deltaTime)
            {
                Vector3 newPosition = _context._desiredCameraPosition;

                if (_context.transform.position != newPosition)
                {
                    Vector3 dif = newPosition - _context.transform.position;
                    Vector3 step;

                    float speed = 50.0f * deltaTime;
                    if (dif.magnitude <= speed)
                        step = dif;
                    else
                        step = dif.normalized * speed; 

                    _context.transform.position += step;
                }
            }
        }

        /// <summary>
        /// Blends from the position held on entry to the desired position over Duration, then hands
        /// over to MapState.
        /// </summary>
        private class EnterToMap : BaseState<PolygonCameraControl, CameraState>
        {
            private float _time;

            private Vector3 _startPosition;

            public EnterToMap(PolygonCameraControl context)
                : base(context)
            {
            }

            public float Duration { get; set; }

            public override void Enter()
            {
                _time = 0f;
                _startPosition = _context.transform.position;
            }

            public override void Execute(float deltaTime)
            {
                // Unity's Vector3 equality is approximate, so the end point of the blend counts as
                // reached. If the destination changes mid-blend, the blend continues from the
                // original start point.
                if (_context._desiredCameraPosition == _context.transform.position)
                {
                    StateMachine.SwitchState(CameraState.MapState);
                }
                else
                {
                    if (_time < Duration)
                    {
                        // _time grows past Duration only by one frame; Lerp clamps t to 1, so the
                        // end point is reached. A Duration of 0 goes straight to the end point.
                        _time += Time.deltaTime;
                    }

                    _context.transform.position = Vector3.Lerp(_startPosition, _context._desiredCameraPosition, Duration > 0 ? _time / Duration : 1f);
                }
            }
        }

        /// <summary>
        /// Plays three phases on one clock: move, stay, return. For example, with move 1, stay 2
        /// and return 1.5: Move(t, 1) runs while t &lt; 1, the camera holds until t = 3, then
        /// Move(t - 3, 1.5) runs until t = 4.5, and CharacterState follows. Without ReturnToPlayer
        /// it switches to MapState as soon as t reaches 1.
        /// </summary>
        private class MoveToPointCinematic : BaseState<PolygonCameraControl, CameraState>
        {
            protected float _time;

            private Vector3 _startPosition;
            private bool _istargetReached;
            private float _progress;
            private float _tmpDistance;
            private float _tmpAlfa;
            private float _tmpBeta;
            private Vector3 _lookPosition;

            public MoveToPointCinematic(PolygonCameraControl context)
                : base(context)
            {
            }

            public float MoveToPointDuration { get; set; }
            public float StayAtPointDuration { get; set; }
            public float ReturnToCharacterDuration { get; set; }
            public bool ReturnToPlayer { get; set; }

            public override void Enter()
            {
                _time = 0f;
                _startPosition = _context.transform.position;
                _istargetReached = false;
            }

            public override void Execute(float deltaTime)
            {
                _time += deltaTime;

                if (_time < MoveToPointDuration)
                {
                    Move(_time, MoveToPointDuration);
                    return;
                }

                // Runs once, on the first frame past the move phase. It commits the reached angles
                // as current, aims the desired position at the target using the default settings,
                // and sets the defaults as targets for the return blend. Target must be set here.
                if (!_istargetReached)
                {
                    _istargetReached = true;
                    if (ReturnToPlayer)
                    {
                        _startPosition = _context.transform.position;
                        _context.ApplySetting(_context.Camera.fieldOfView, _context._targetAlfa, _context._targetBeta, _context._targetDistance);
                        _context.CalcDesiredPosition(new Vector2(_context.Target.position.x, _context.Target.position.z), _context._defaultAlfa, _context._defaultBeta, _context._defaultDistance);
                        _context._targetDistance = _context._defaultDistance;
                        _context._targetAlfa = _context._defaultAlfa;
                        _context._targetBeta = _context._defaultBeta;
                    }
                    else
                    {
                        StateMachine.SwitchState(CameraState.MapState);
                        return;
                    }
                }

                // The stay and return checks run on later frames, after the one-time retarget
                // above.
                if (_time < MoveToPointDuration + StayAtPointDuration)
                {
                    //nothing just stay
                }
                else if (_time < MoveToPointDuration + StayAtPointDuration + ReturnToCharacterDuration)
                {
                    Move(_time - MoveToPointDuration - StayAtPointDuration, ReturnToCharacterDuration);
                }
                else
                {
                    StateMachine.SwitchState(CameraState.CharacterState);
                }
            }

            private void Move(float moveTime, float duration)
            {
                // Progress is eased with SmoothStep, so 0.25 becomes 0.15625 and 0.5 stays 0.5.
                _progress = moveTime / duration;
                float progress = Mathf.SmoothStep(0, 1, _progress);
                Vector3 lerp = Vector3.Lerp(_startPosition, _context._desiredCameraPosition, progress);
                _context.transform.position = lerp;

                // The current angles and distance are not changed while moving, so each phase
                // blends from the values committed at its start.
                if (_context._alfa != _context._targetAlfa || _context._beta != _context._targetBeta || _context._distance != _context._targetDistance)
                {
                    _tmpDistance = Mathf.Lerp(_context._distance, _context._targetDistance, progress);
                    _tmpAlfa = Mathf.Lerp(_context._alfa, _context._targetAlfa, progress);
                    _tmpBeta = Mathf.Lerp(_context._beta, _context._targetBeta, progress);

                    _context.UpdateSetting(_context.Camera.fieldOfView, _tmpAlfa, _tmpBeta, _tmpDistance);

                    // Looks at the point the offset orbits, raised by _targetHeight, matching the
                    // view used in CharacterState.
                    _lookPosition = _context.transform.position - _context._offset;
                    _lookPosition.y += _context._targetHeight;
                    _context.transform.LookAt(_lookPosition);
                }
            }

            public override void Exit()
            {
                // On leaving, the targets become the current settings, so the offset and the
                // stored values agree with the last blend for whichever state comes next.
                _context.ApplySetting(_context.Camera.fieldOfView, _context._targetAlfa, _context._targetBeta, _context._targetDistance);
                base.Exit();
            }
        }
    }
}
