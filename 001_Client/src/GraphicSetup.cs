using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A group of graphics of a main menu card and the two colours they are tinted with.
/// </summary>
[Serializable]
public class GraphicSetup
{
    public Graphic[] graphics;
    public Color clrNormal;
    public Color clrShade;
}
