/*
 * Inspector references for the network quality window: a toggle group, a layout and a toggle
 * template.
 */
using UISystem;
using UnityEngine;
using UnityEngine.UI;

public class GUIChangeNetworkQualityView : View
{
    public ToggleGroup TglGroup;
    public LayoutGroup LayoutGroup;
    public UIToolbarView TlbrTemplate;
}
