/*
 * Lets the user tune the camera through four sliders, a preset dropdown and an enable toggle.
 * ShowWindow loads the presets, finds the scene's CameraControl2, remembers its settings and
 * starts from the default preset. Every slider or dropdown change writes the current preset's
 * values into the camera as new settings. Turning the toggle off restores the remembered settings,
 * and turning it on reapplies the preset. Handlers are subscribed in ShowWindow and removed in
 * OnWindowWillHide.
 */
using Client;
using System.Linq;
using System.Collections.Generic;
using UISystem;
using UnityEngine.UI;

public class GUICameraPresetController : BaseWindowController
{
    private CameraControl2 _cameraControl;
    private CameraPresetStorage _cameraPresetStorage;
    /// <summary>
    /// The preset being edited. The slider handlers write into it, then rebuild the camera settings
    /// from all four of its values.
    /// </summary>
    private CameraPreset _currentPreset;
    /// <summary>
    /// Captured on each ShowWindow and restored when presets are switched off.
    /// </summary>
    private CameraSettings initialCameraSettings;

    public GUICameraPresetController (UIData data, UISystem.Constants.WindowType type) : base (data, type)
    {
        
    }
    
    public override void ShowWindow (int priority)
    {
        base.ShowWindow (priority);
        
        var view = _view as GUICameraPresetView;
        
        // A new storage is created and loaded on every show, so the presets are read again each
        // time.
        _cameraPresetStorage = new CameraPresetStorage ();
        _cameraPresetStorage.LoadPresets ();
        
        _cameraControl = UnityEngine.Object.FindObjectOfType<CameraControl2> ();
        
        initialCameraSettings = _cameraControl.Settings;
        
        _currentPreset = _cameraPresetStorage.GetDefaultPreset ();
        
        // If any slider is missing, setup stops here, and no handlers, dropdown options or toggle
        // get wired.
        if (view.SldrDistance == null || view.SldrFov == null || view.SldrAlpha == null || view.SldrBeta == null) {
            Log.e ("GUICameraPresetController.ShowWindow: some of slider is null");
            return;
        }
        
        // The ranges are fixed: distance 10 to 30, FOV 10 to 50, alpha 20 to 50, beta 20 to 360.
        // Each preset value is set after its range.
        view.SldrDistance.SetMin (10f);
        view.SldrDistance.SetMax (30f);
        view.SldrDistance.SetValue (_currentPreset.Distance);
        view.SldrDistance.Command.ValueChanged += OnDistChanged;
        
        view.SldrFov.SetMin (10f);
        view.SldrFov.SetMax (50f);
        view.SldrFov.SetValue (_currentPreset.Fov);
        view.SldrFov.Command.ValueChanged += OnFovChanged;
        
        view.SldrAlpha.SetMin (20f);
        view.SldrAlpha.SetMax (50f);
        view.SldrAlpha.SetValue (_currentPreset.Alfa);
        view.SldrAlpha.Command.ValueChanged += OnAlfaChanged;
        
        view.SldrBeta.SetMin (20f);
        view.SldrBeta.SetMax (360f);
        view.SldrBeta.SetValue (_currentPreset.Beta);
        view.SldrBeta.Command.ValueChanged += OnBetaChanged;
        
        if (view.DrpDnPresets == null) {
            Log.e ("GUICameraPresetController.ShowWindow: _dropdownPresetss is null");
            return;
        }
        
        view.DrpDnPresets.ClearOptions ();
        
        // Dropdown indices map to this key order. OnPresetSelect rebuilds the same list, so both
        // depend on the dictionary keys keeping the same order between calls.
        List<string> keys = _cameraPresetStorage.Presets.Keys.ToList ();
        
        for (int i = 0; i < keys.Count; i++) {
            view.DrpDnPresets.AddOption (new Dropdown.OptionData (keys [i]));            
        }
        
        // IndexOf gives -1 if the default preset's name is not among the keys.
        view.DrpDnPresets.SetValue (keys.IndexOf (_cameraPresetStorage.GetDefaultPreset ().Name), false);
        view.DrpDnPresets.Command ().Selected += OnPresetSelect;
        
        if (view.TglPresets == null) {
            Log.e ("GUICameraPresetController.ShowWindow: _enablePresetsToggle is null");
            return;
        }
        
        view.TglPresets.Command ().Toggled += OnEnablePresetsClicked;
        
    }
    
    /// <summary>
    /// Removes all six handlers and reads every view element. Removing a handler that was never
    /// added, after an early return in ShowWindow, has no effect on a C# event.
    /// </summary>
    public override void OnWindowWillHide ()
    {
        var view = _view as GUICameraPresetView;
        
        view.SldrDistance.Command.ValueChanged -= OnDistChanged;
        view.SldrFov.Command.ValueChanged -= OnFovChanged;
        view.SldrAlpha.Command.ValueChanged -= OnAlfaChanged;
        view.SldrBeta.Command.ValueChanged -= OnBetaChanged;
        view.DrpDnPresets.Command ().Selected -= OnPresetSelect;
        view.TglPresets.Command ().Toggled -= OnEnablePresetsClicked;
        
        base.OnWindowWillHide ();
    }
    
    private void OnPresetSelect (int newvalue)
    {
        var view = _view as GUICameraPresetView;
        List<string> keys = _cameraPresetStorage.Presets.Keys.ToList ();
        
        // newvalue is a dropdown index into the key list, so index 1 picks the preset under the
        // second key.
        _currentPreset = _cameraPresetStorage.Presets [keys [newvalue]];
        // The sliders are moved to the new preset's values before the camera is updated.
        view.SldrDistance.SetValue (_currentPreset.Distance);
        view.SldrFov.SetValue (_currentPreset.Fov);
        view.SldrAlpha.SetValue (_currentPreset.Alfa);
        view.SldrBeta.SetValue (_currentPreset.Beta);
        _cameraControl.Settings = new CameraSettings () {
            Alpha = _currentPreset.Alfa,
            Beta = _currentPreset.Beta,
            Distance = _currentPreset.Distance,
            FOV = _currentPreset.Fov
        };
    }
    
    /// <summary>
    /// Each slider handler changes one preset field, then builds a fresh CameraSettings from all
    /// four, so the camera always shows the whole preset.
    /// </summary>
    private void OnBetaChanged (float newValue)
    {
        _currentPreset.Beta = newValue;
        _cameraControl.Settings = new CameraSettings () {
            Alpha = _currentPreset.Alfa,
            Beta = _currentPreset.Beta,
            Distance = _currentPreset.Distance,
            FOV = _currentPreset.Fov
        };
    }
    
    private void OnAlfaChanged (float newValue)
    {
        _currentPreset.Alfa = newValue;
        _cameraControl.Settings = new CameraSettings () {
            Alpha = _currentPreset.Alfa,
            Beta = _currentPreset.Beta,
            Distance = _currentPreset.Distance,
            FOV = _currentPreset.Fov
        };
    }
    
    private void OnFovChanged (float newValue)
    {
        _currentPreset.Fov = newValue;
        _cameraControl.Settings = new CameraSettings () {
            Alpha = _currentPreset.Alfa,
            Beta = _currentPreset.Beta,
            Distance = _currentPreset.Distance,
            FOV = _currentPreset.Fov
        };
    }
    
    private void OnDistChanged (float newValue)
    {
        _currentPreset.Distance = newValue;
        _cameraControl.Settings = new CameraSettings () {
            Alpha = _currentPreset.Alfa,
            Beta = _currentPreset.Beta,
            Distance = _currentPreset.Distance,
            FOV = _currentPreset.Fov
        };
    }
    
    /// <summary>
    /// All five controls are enabled or disabled together with the toggle.
    /// </summary>
    private void OnEnablePresetsClicked (bool isEnable)
    {
        var view = _view as GUICameraPresetView;
        view.DrpDnPresets.SetInteractible(isEnable);
        view.SldrDistance.SetInteractible(isEnable);
        view.SldrFov.SetInteractible(isEnable);
        view.SldrAlpha.SetInteractible(isEnable);
        view.SldrBeta.SetInteractible(isEnable);
        
        if (isEnable) {
            _cameraControl.Settings = new CameraSettings () {
                Alpha = _currentPreset.Alfa,
                Beta = _currentPreset.Beta,
                Distance = _currentPreset.Distance,
                FOV = _currentPreset.Fov
            };
            view.LBLEnablePresets.SetText("Presets");
        } else {
            // Restores the settings captured when the window was shown.
            _cameraControl.Settings = initialCameraSettings;    
            view.LBLEnablePresets.SetText("Default Settings");
        }
    }

}
