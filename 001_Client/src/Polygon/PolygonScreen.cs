/*
 * Turns the polygon scene's UI input into one Event and pushes state from outside back into the
 * widgets. Awake subscribes to every widget, dropdown, button and toggle, and each handler calls
 * RaiseEvent with a Constants.UIEventsTypes value. Some events also carry a payload:
 * StringEventArgs, IntEventArgs or PolygonModeChangedEventArgs. The public Init*, SetModel,
 * AddNewModel, RemoveModel, SetScreenMode and SetAnimationType methods go the other way, filling
 * and switching widgets. The camera preset window is opened or closed through WindowsPool whenever
 * the camera widget reports a free-mode change.
 */
using System;
using System.Collections.Generic;
using UISystem;
using static UISystem.Constants;
using UnityEngine;
using UnityEngine.UI;
using PolygonMode = Polygon.Polygon.PolygonMode;

namespace Polygon
{
    public class PolygonScreen : MonoBehaviour
    {
        /// <summary>
        /// Carries a spawn point index; it is sent with ModelSelectAccepted.
        /// </summary>
        public class IntEventArgs : EventArgs
        {
            public IntEventArgs(int value)
            {
                Value = value;
            }

            public int Value { get; private set; }
        }

        /// <summary>
        /// Carries a chosen name: ground, animation, joystick, lobby prefab or accepted prefab.
        /// </summary>
        public class StringEventArgs : EventArgs
        {
            public StringEventArgs(string value)
            {
                Value = value;
            }

            public string Value { get; private set; }
        }

        /// <summary>
        /// Carries the mode picked with the scene mode toggle.
        /// </summary>
        public class PolygonModeChangedEventArgs : EventArgs
        {
            public PolygonModeChangedEventArgs(PolygonMode polygonMode)
            {
                Value = polygonMode;
            }

            public PolygonMode Value { get; private set; }
        }

        [SerializeField] private SelectPrefabWidget _selectPrefabWidget;
        [SerializeField] private ClippedAnimationsWidget _clippedAnimationsWidget;
        [SerializeField] private MobaUI.DropdownAdapter _animationsDropdown;
        [SerializeField] private MobaUI.DropdownAdapter _groundsDropdown;
        [SerializeField] private MobaUI.DropdownAdapter _joysticksDropdown;
        [SerializeField] private MobaUI.DropdownAdapter _lobbyPrefabDropdown;
        [SerializeField] private SelectModelWidget _modelsListWidget;
        [SerializeField] private CameraModeWidget _cameraModeWidget;
        [SerializeField] private Button _returnButton;

        [SerializeField] private Button _addModelButton;
        [SerializeField] private Button _removeModelButton;
        [SerializeField] private Button _clearAllButton;
        [SerializeField] private Toggle _sceneModeToggle;
        [SerializeField] private Text _sceneModeText;
        [SerializeField] private Toggle _animationModeToggle;
        [SerializeField] private Text _animationModeText;

        /// <summary>
        /// Raised for every UI action. Args is null for button clicks and the animation mode
        /// toggle, so listeners must not assume a payload.
        /// </summary>
        public event Action<Constants.UIEventsTypes, EventArgs> Event;
        /// <summary>
        /// One controller is reused for every show and hide, so HideWindow targets the same
        /// controller that ShowWindow opened.
        /// </summary>
        GUICameraPresetController _cameraPresetController = null;

        private void Awake()
        {      
            // Built in Awake so that SetFreeCameraModeClickedEvent, subscribed below, always has a
            // controller to hand to WindowsPool.
            _cameraPresetController = new GUICameraPresetController(null, UISystem.Constants.WindowType.CameraPresetWidget);

            _groundsDropdown.OptionSelectedEvent += (ground) => { RaiseEvent(Constants.UIEventsTypes.GroundSelected, new StringEventArgs(ground)); };
			
            // Cancel only hides the prefab picker; listeners of Event hear nothing.
            _selectPrefabWidget.OnCancelClicked += () => { _selectPrefabWidget.gameObject.SetActive(false); };
            // The picker is hidden before the event is raised. The name is the selected toggle's
            // GameObject name, which SelectPrefabWidget sets to the prefab name.
            _selectPrefabWidget.OnHeroSelected += (name) =>
            {
                _selectPrefabWidget.gameObject.SetActive(false);
                RaiseEvent(Constants.UIEventsTypes.InstantiatePrefabAccepted, new StringEventArgs(name));
            };

            _animationsDropdown.OptionSelectedEvent += (animation) =>
            {
                RaiseEvent(Constants.UIEventsTypes.AnimationSelected, new StringEventArgs(animation));
            };
            _joysticksDropdown.OptionSelectedEvent += (joystickName) =>
            {
                RaiseEvent(Constants.UIEventsTypes.JoystickSelected, new StringEventArgs(joystickName));
            };
            _lobbyPrefabDropdown.OptionSelectedEvent += (prefabName) =>
            {
                RaiseEvent(Constants.UIEventsTypes.LobbyPrefabSelected, new StringEventArgs(prefabName));
            };
            // spawnPoint is the key SelectModelWidget stored for the model, not the dropdown row
            // index.
            _modelsListWidget.ModelSelectAccepted += (spawnPoint) => { RaiseEvent(Constants.UIEventsTypes.ModelSelectAccepted, new IntEventArgs(spawnPoint)); };
            _returnButton.onClick.AddListener(() => { RaiseEvent(Constants.UIEventsTypes.ReturnButtonClicked); });
            
            _addModelButton.onClick.AddListener(() => { RaiseEvent(Constants.UIEventsTypes.AddModelClicked); });
            _removeModelButton.onClick.AddListener(() => { RaiseEvent(Constants.UIEventsTypes.RemoveModelClicked); });
            _clearAllButton.onClick.AddListener(() => { RaiseEvent(Constants.UIEventsTypes.ClearAllClicked); });
            // The toggle's new value is dropped; listeners get AnimationTypeChanged with null args
            // and must work out the new type themselves.
            _animationModeToggle.onValueChanged.AddListener((isOn) => { RaiseEvent(Constants.UIEventsTypes.AnimationTypeChanged); });
            _sceneModeToggle.onValueChanged.AddListener(ChangeModeClicked);
            _cameraModeWidget.SetFreeModeClickedEvent += SetFreeCameraModeClickedEvent;
        }

        /// <summary>
        /// True opens the camera preset window with Blocker priority through the shared
        /// WindowsPool; false hides that same controller.
        /// </summary>
        void SetFreeCameraModeClickedEvent(bool arg)
        {
            if(arg)
            {
                WindowsPool.Instance.ShowWindow(_cameraPresetController, UISystem.Constants.WindowsPriority.Blocker);
            }
            else
            {
                WindowsPool.Instance.HideWindow(_cameraPresetController);
            }
        }

        /// <summary>
        /// Toggle on means Lobby and off means Default. The label is updated before the event, so
        /// it already matches when listeners react.
        /// </summary>
        private void ChangeModeClicked(bool isLobbyMode)
        {
            PolygonMode mode;
        
            if (isLobbyMode)
            {
                _sceneModeText.text = "Lobby";
                mode = PolygonMode.Lobby;
            }
            else
            {
                _sceneModeText.text = "Default";
                mode = PolygonMode.Default;
            }

            RaiseEvent(Constants.UIEventsTypes.PolygonModeChanged, new PolygonModeChangedEventArgs(mode));
        }
        
        public void InitPrefabsList(List<string> prefabList)
        {
            _selectPrefabWidget.Init(prefabList);
        }

        public void InitGroundsList(List<string> groundsList, string groundName)
        {
            _groundsDropdown.SetOptionsList(groundsList, groundName);
        }

        public void InitJoysticksList(List<string> joysticksList, string defaultJoystick)
        {
            _joysticksDropdown.SetOptionsList(joysticksList, defaultJoystick);
        }

        public void InitLobbyPrefabsList(List<string> lobbyPrefabsList, string defaultPrefab)
        {
            _lobbyPrefabDropdown.SetOptionsList(lobbyPrefabsList, defaultPrefab);
        }

        /// <summary>
        /// Keeps the animations dropdown in step when the clipped or blended controller of a model
        /// passed to SetModel switches animation.
        /// </summary>
        private void OnAnimationChanged(string obj)
        {
            _animationsDropdown.SetOption(obj);
        }

        /// <summary>
        /// The null check lets the screen run with no subscribers; args defaults to null for events
        /// without a value.
        /// </summary>
        private void RaiseEvent(Constants.UIEventsTypes type, EventArgs args = null)
        {
            if (Event != null)
                Event(type, args);
        }

        /// <summary>
        /// A null model leaves the screen untouched. Otherwise the animations dropdown is filled
        /// from the current animation controller, and OnAnimationChanged is attached to both the
        /// clipped and blended controllers.
        /// </summary>
        public void SetModel(ModelController modelController, int currentPoint)
        {
            if (modelController == null)
            {
                return;
            }

            _animationsDropdown.SetOptionsList(modelController.CurrentAnimationController.GetAnimationList(),
                modelController.CurrentAnimationController.CurrentAnimation);
            _clippedAnimationsWidget.SetController(modelController.ClippedAnimationController);
            modelController.ClippedAnimationController.OnAnimationChanged += OnAnimationChanged;
            modelController.BlendedAnimationController.OnAnimationChanged += OnAnimationChanged;
            // Does nothing if this spawn point was never added through AddNewModel.
            _modelsListWidget.SelectModel(currentPoint);
        }

        public void RemoveModel(int currentPoint)
        {
            _modelsListWidget.RemoveExistingHeroName(currentPoint);
        }
      
        /// <summary>
        /// Adds or renames the entry and then shows it as selected. For example, AddNewModel(2,
        /// "X") when point 2 already lists "Y" renames that row to "X" rather than adding a second
        /// one.
        /// </summary>
        public void AddNewModel(int spawnPointIndex ,string modelName)
        {
            _modelsListWidget.AddModelName(spawnPointIndex, modelName);
            _modelsListWidget.SelectModel(spawnPointIndex);
        }

        public void ShowSelectNewModelWidget(bool isShow = true)
        {
            _selectPrefabWidget.gameObject.SetActive(isShow);
        }

        /// <summary>
        /// The camera widget is reset on every mode change. Lobby hides the add, remove and clear
        /// buttons and the joystick dropdown, and shows only the lobby prefab dropdown; any other
        /// mode does the reverse.
        /// </summary>
        public void SetScreenMode(PolygonMode mode)
        {
            _cameraModeWidget.Reset();
            _addModelButton.gameObject.SetActive(mode != PolygonMode.Lobby);
            _removeModelButton.gameObject.SetActive(mode != PolygonMode.Lobby);
            _clearAllButton.gameObject.SetActive(mode != PolygonMode.Lobby);
            _joysticksDropdown.gameObject.SetActive(mode != PolygonMode.Lobby);
            _lobbyPrefabDropdown.gameObject.SetActive(mode == PolygonMode.Lobby);
        }

        /// <summary>
        /// Only the model list and the animations dropdown are emptied; the ground, joystick and
        /// lobby prefab dropdowns keep their options.
        /// </summary>
        public void Clear()
        {
            _modelsListWidget.Clear();
            _animationsDropdown.Clear();
        }

        /// <summary>
        /// Blended hides the clipped animations widget and labels the mode "Blending". Any other
        /// type shows that widget and labels it "Clips". Either way the dropdown is refilled with
        /// the given list and current animation.
        /// </summary>
        public void SetAnimationType(AnimationType animationType, List<string> animations, string currentAnimation)
        {
            if (animationType == AnimationType.Blended)
            {
                _animationModeText.text = "Blending";
                _clippedAnimationsWidget.gameObject.SetActive(false);
            }
            else
            {
                _animationModeText.text = "Clips";
                _clippedAnimationsWidget.gameObject.SetActive(true);
            }
            
            _animationsDropdown.SetOptionsList(animations, currentAnimation);
        }
    }
}
