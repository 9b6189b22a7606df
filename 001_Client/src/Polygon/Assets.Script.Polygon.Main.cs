/*
 * Wires the animation test scene together. Start looks up the camera, input, ground, screen,
 * spawner and prefab storage components, fills the screen's lists, shows the models already
 * placed, and hands the spawner to the input controller as the receiver of movement and hot keys.
 * After that, every UI action arrives through PolygonScreenOnEvent, which turns it into spawner,
 * ground, input or screen calls. The spawner's current point is the shared cursor: most cases act
 * on it and then push the current model back to the screen. The mode and animation type are kept
 * here and passed into every new model.
 */
using System;
using Client;
using Control;
using UnityEngine;

namespace Polygon {
    public class Polygon : MonoBehaviour
    {
        /// <summary>
        /// Start replaces this serialized reference with a scene lookup.
        /// </summary>
        [SerializeField]
        private PolygonInputController _inputController;

        private PolygonScreen _polygonScreen;
        private GroundManager _groundManager;
        private Spawner _spawner;
        private CameraControl2 _cameraControl;
        private AnimationPolygonObjectsStorage _animationPolygonObjectsStorage;
        /// <summary>
        /// Starts at the enum's default value; AnimationTypeChanged flips it, and every model
        /// created later receives it too.
        /// </summary>
        private AnimationType _animationType;
        private PolygonMode _mode = PolygonMode.Default;

        /// <summary>
        /// The empty default delegate lets it be invoked when nothing has subscribed.
        /// </summary>
        public event Action OnReturnClicked = () => { };

        public enum PolygonMode
        {
            Default,
            Lobby
        }

        /// <summary>
        /// All lookups finish before the init steps, because those steps use every field.
        /// </summary>
        void Start()
        {
            _cameraControl = Utils.FindMonoBehavior<CameraControl2>("Polygon.Start: cant find CameraControl");
            _inputController = Utils.FindMonoBehavior<PolygonInputController>("Polygon.Start: cant find PolygonInputController in Polygon");
            _groundManager = Utils.FindMonoBehavior<GroundManager>("Polygon.Start: cant find GroundManager");
            _polygonScreen = Utils.FindMonoBehavior<PolygonScreen>("Polygon.Start: cant find PolygonScreen");
            _spawner = Utils.FindMonoBehavior<Spawner>("Polygon.Start: cant find Spawner");
            _animationPolygonObjectsStorage = Utils.FindMonoBehavior<AnimationPolygonObjectsStorage>("Polygon.Start: cant find DataStorage");

            InitSpawner();
            InitScreen();
            InitInputConrtroller();
        }

        private void InitScreen()
        {
            _polygonScreen.InitPrefabsList(_animationPolygonObjectsStorage.GetModelsPrefabsNames());
            _polygonScreen.InitLobbyPrefabsList(_animationPolygonObjectsStorage.GetLobbyPrefabsList(), string.Empty);
            _polygonScreen.InitGroundsList(_groundManager.GetGroundsList(), _groundManager.name);
            _polygonScreen.InitJoysticksList(_inputController.GetJoysticsList(), _inputController.CurrentJoystick.ToString());
            _polygonScreen.Event += PolygonScreenOnEvent;

            // Starts at the first occupied point and takes SpawnPointsCount steps.
            // MoveNextSpawnPoint wraps, so each point is visited once: with 3 points and a start
            // at 1, the order is 1, 2, 0.
            _spawner.MoveToFistBusySpawnPoint();
            for (int i = 0; i < _spawner.SpawnPointsCount; i++)
            {
                if (_spawner.CurrentModelController != null)
                {
                    _polygonScreen.AddNewModel(_spawner.CurrentPoint, _spawner.CurrentModelController.name);
                }

                _spawner.MoveNextSpawnPoint();
            }

            // The walk ends where it started, so if no point is occupied the cursor stays there.
            _spawner.MoveToFistBusySpawnPoint();

            if (_spawner.CurrentModelController == null)
            {
                _polygonScreen.ShowSelectNewModelWidget(true);
            }
            else
            {
                _polygonScreen.ShowSelectNewModelWidget(false);
                _polygonScreen.SetModel(_spawner.CurrentModelController, _spawner.CurrentPoint);
            }
        }

        private void InitSpawner()
        {
            _spawner.OnNewModelInstantiated += NewModelInstantiated;
        }

        /// <summary>
        /// Both parameters go unused. The spawner raises the event with its current point, so
        /// CurrentPoint is the same index.
        /// </summary>
        private void NewModelInstantiated(int point, string modelName)
        {
            _polygonScreen.AddNewModel(_spawner.CurrentPoint, _spawner.CurrentModelController.Name);
            _polygonScreen.SetModel(_spawner.CurrentModelController, _spawner.CurrentPoint);
        }

        private void InitInputConrtroller()
        {
            // The spawner receives Move and PushHotKey calls from now on.
            _inputController.InjectInputReciewer(_spawner);
            _inputController.InjectCameraControl(FindObjectOfType<PolygonCameraControl>());
        }

        private void PolygonScreenOnEvent(Constants.UIEventsTypes uiEventsTypes, EventArgs eventArgs)
        {
            switch (uiEventsTypes)
            {
                case Constants.UIEventsTypes.ReturnButtonClicked:
                    OnReturnClicked();
                    break;
                case Constants.UIEventsTypes.AddModelClicked:
                    // The model picker is shown only when a free point was found and the cursor
                    // moved to it; when every point is taken, the click does nothing.
                    if (_spawner.MoveToFreePoint())
                    {
                        _polygonScreen.ShowSelectNewModelWidget(true);
                    }
                    break;
                case Constants.UIEventsTypes.RemoveModelClicked:
                    // The screen entry is removed first, while CurrentPoint still names the slot
                    // being emptied. The destroyed model then compares equal to null, so the
                    // search that follows skips that slot. If no model remains, SetModel gets null
                    // and the screen is cleared.
                    _polygonScreen.RemoveModel(_spawner.CurrentPoint);
                    _spawner.RemoveModelFromSpawnPoint();
                    _spawner.MoveToFistBusySpawnPoint();
                    _polygonScreen.SetModel(_spawner.CurrentModelController, _spawner.CurrentPoint);

                    if (_spawner.CurrentModelController == null)
                    {
                        _polygonScreen.Clear();
                    }
                    break;
                case Constants.UIEventsTypes.InstantiatePrefabAccepted:
                    var prefabArgs = eventArgs as PolygonScreen.StringEventArgs;
                    if (prefabArgs == null)
                    {
                        Log.e("Polygon.PolygonScreenOnEvent: StringEventArgs is null");
                        break;
                    }
                    // The model goes to the current point, which AddModelClicked moved to a free
                    // slot.
                    var prefab = _animationPolygonObjectsStorage.GetPrefabDataByName(prefabArgs.Value, _mode);
                    _spawner.InstantiateNewModel(prefab, _mode, _animationType);
                    break;
                case Constants.UIEventsTypes.AnimationTypeChanged:
                    if (_spawner.CurrentModelController == null)
                    {
                        break;
                    }
                    // Any value other than Clipped becomes Clipped.
                    if (_animationType == AnimationType.Clipped)
                    {
                        _animationType = AnimationType.Blended;
                    }
                    else
                    {
                        _animationType = AnimationType.Clipped;
                    }

                    // A model is selected here; with no model the event is ignored above.
                    _spawner.CurrentModelController.SetAnimationType(_animationType);
                    _polygonScreen.SetAnimationType(_animationType,
                        _spawner.CurrentModelController.CurrentAnimationController.GetAnimationList(),
                        _spawner.CurrentModelController.CurrentAnimationController.CurrentAnimation);

                    break;
                case Constants.UIEventsTypes.ModelSelectAccepted:
                    var intArgs = eventArgs as PolygonScreen.IntEventArgs;
                    if (intArgs == null)
                    {
                        Log.e("Polygon.PolygonScreenOnEvent: IntEventArgs is null");
                        break;
                    }
                    // MoveToPoint aims the camera at the model there, so the index should hold a
                    // model.
                    _spawner.MoveToPoint(intArgs.Value);
                    _polygonScreen.SetModel(_spawner.CurrentModelController, _spawner.CurrentPoint);
                    break;
                case Constants.UIEventsTypes.ClearAllClicked:
                    ClearPolygon();
                    break;
                case Constants.UIEventsTypes.AnimationSelected:
                    var stringArgs = eventArgs as PolygonScreen.StringEventArgs;
                    if (stringArgs == null)
                    {

                        Log.e("Polygon.PolygonScreenOnEvent: StringEventArgs is null");
                        break;
                    }
                    // Expects a selected model; the string names the animation to play.
                    _spawner.CurrentModelController.CurrentAnimationController.PlayAnimation(stringArgs.Value);
                    break;
                case Constants.UIEventsTypes.GroundSelected:
                    var groundArgs = eventArgs as PolygonScreen.StringEventArgs;
                    if (groundArgs == null)
                    {
                        Log.e("Polygon.PolygonScreenOnEvent: StringEventArgs is null");
                        break;
                    }
                    _groundManager.ChangeGround(groundArgs.Value);
                    break;
                case Constants.UIEventsTypes.PolygonModeChanged:
                    var modeChanged = eventArgs as PolygonScreen.PolygonModeChangedEventArgs;
                    if (modeChanged == null)
                    {
                        Log.e("Polygon.PolygonScreenOnEvent: PolygonModeChangedEventArgs is null");
                        break;
                    }

                    // The mode is stored before rebuilding, so the prefab variant follows it. Only
                    // the current model survives: ClearPolygon destroys all of them, and just that
                    // one is recreated by name at the current point.
                    _mode = modeChanged.Value;
                    if (_spawner.CurrentModelController != null)
                    {
                        string name = _spawner.CurrentModelController.Name;
                        ClearPolygon();
                        var prefabData = _animationPolygonObjectsStorage.GetPrefabDataByName(name, _mode);
                        _spawner.InstantiateNewModel(prefabData, _mode, _animationType);
                    }

                    // Lobby mode turns off the joystick and the input controller's own object,
                    // which stops its per-frame input.
                    if (modeChanged.Value == PolygonMode.Lobby)
                    {
                        _inputController.SwitchOnPlayerInput(false);
                    }
                    else
                    {
                        _inputController.SwitchOnPlayerInput(true);
                    }

                    _polygonScreen.SetScreenMode(_mode);
                    break;
                case Constants.UIEventsTypes.JoystickSelected:
                    var joyArgs = eventArgs as PolygonScreen.StringEventArgs;
                    if (joyArgs == null)
                    {
                        Log.e("Polygon.PolygonScreenOnEvent: StringEventArgs is null");
                        break;
                    }
                    // The names offered come from GetJoysticsList as enum ToString values, so they
                    // parse back; any other string makes Enum.Parse throw.
                    _inputController.SwitchJoystickType((JoystickManager.JoystickType)Enum.Parse(typeof(JoystickManager.JoystickType), joyArgs.Value));

                    break;
                case Constants.UIEventsTypes.LobbyPrefabSelected:
                    var lobbyPrefabArgs = eventArgs as PolygonScreen.StringEventArgs;

                    if (lobbyPrefabArgs == null)
                    {
                        Log.e("Polygon.PolygonScreenOnEvent: StringEventArgs is null");
                        break;
                    }
                    // A lobby prefab replaces every model on the field.
                    ClearPolygon();
                    _spawner.InstantiateNewModel(
                        _animationPolygonObjectsStorage.GetPrefabDataByName(lobbyPrefabArgs.Value, _mode),
                        _mode, _animationType);
                    break;
                default:
                    // An event type with no case here throws.
                    throw new ArgumentOutOfRangeException("uiEventsTypes", uiEventsTypes, null);
            }
        }

        /// <summary>
        /// The cursor is left where it was.
        /// </summary>
        private void ClearPolygon()
        {
            _spawner.RemoveAll();
            _polygonScreen.Clear();
        }

        /// <summary>
        /// Removes the handler added in InitSpawner.
        /// </summary>
        void OnDisable()
        {
            if (_spawner != null)
            {
                _spawner.OnNewModelInstantiated -= NewModelInstantiated;
            }
        }

    }
}
