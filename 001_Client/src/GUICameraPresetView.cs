/*
 * A view holding the inspector references for the camera preset window's sliders, toggle, dropdown
 * and label.
 */
using UnityEngine;
using UnityEngine.UI;
using UISystem;

public class GUICameraPresetView : View
{
    public UISliderView SldrDistance;
    public UISliderView SldrFov;
    public UISliderView SldrAlpha;
    public UISliderView SldrBeta;
    public UIToggleView TglPresets;
    public UIDropDownView DrpDnPresets;
    public UILabelView LBLEnablePresets;
}
