/*
 * A UI view that exposes its serialized in-game control panel and initialises that panel when Init
 * is called.
 */
using Client.Control;
using UISystem;
using UnityEngine;

public class JoystickView : View
{
    [SerializeField]
    private IngameControlPanel _controlPanel;

    public IngameControlPanel ControlPanel
    {
        get { return _controlPanel; }
    }

    public void Init()
    {
        _controlPanel.Init();
    }
}
