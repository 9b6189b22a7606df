/*
 * Holds the toggle group, layout and template used by the joystick selection window.
 */
using UISystem;
using UnityEngine.UI;

public class GUISelectJoystickView : View
{
    public ToggleGroup TglGroup;
    public LayoutGroup LayoutGroup;
    public UIToolbarView TlbrTemplate;
}
