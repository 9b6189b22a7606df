/*
 * Shows the joystick types as toggles in a toggle group and reports the one the user picks. The
 * toggles are built once, on the first ShowWindow, and after that only their Toggled handlers are
 * added on show and removed on hide. Each toggle's Id is its index in _options, which lets
 * OnToggled map a toggle back to its joystick type.
 */
using Control;
using System.Collections.Generic;
using UISystem;
using UnityEngine;

public class GUISelectJoystickController : BaseWindowController
{
    public ValueChangedDelegate<JoystickManager.JoystickType> JoystickSelectedDelegate;

    List<JoystickManager.JoystickType> _options;
    private bool _isCreated;
    List<UIToolbarView> _toggles = new List<UIToolbarView>();

    public GUISelectJoystickController(UIData data, Constants.WindowType type) : base(data, type)
    {

    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);

        if (!_isCreated)
        {
            _isCreated = true;
            var view = _view as GUISelectJoystickView;
            _options = new List<JoystickManager.JoystickType> { JoystickManager.JoystickType.Default, JoystickManager.JoystickType.Blob };
            for (var i = 0; i < _options.Count; i++)
            {
                UIToolbarView toggle;
                // Option 0 gets a clone of the template, and option 1 uses the template object
                // itself, so both appear under the layout group.
                if (i > 0)
                    toggle = view.TlbrTemplate;
                else
                    toggle = UnityEngine.Object.Instantiate(view.TlbrTemplate.gameObject).GetComponent<UIToolbarView>();
                toggle.gameObject.SetActive(true);
                toggle.SetText($"{_options[i]}");
                toggle.Id = i;
                toggle.transform.SetParent(view.LayoutGroup.transform);
                toggle.SetGroup(view.TglGroup);
                _toggles.Add(toggle);
                toggle.transform.localScale = Vector3.one;
            }
        }
        for (var i = 0; i < _toggles.Count; i++)
        {
            // These handlers are removed again in HideWindow, so repeated show and hide cycles do
            // not pile up subscriptions.
            _toggles[i].Command.Toggled += OnToggled;
        }
    }

    public override void HideWindow()
    {
        base.HideWindow();
        for (var i = 0; i < _toggles.Count; i++)
        {
            _toggles[i].Command.Toggled -= OnToggled;
        }
    }

    void OnToggled(int id, bool value)
    {
        // Only a toggle being switched on reports a selection, and switch-off notifications are
        // dropped.
        if (value == false)
        {
            return;
        }
        if (JoystickSelectedDelegate != null)
        {
            JoystickSelectedDelegate(_options[id]);
        }
    }
}
