/*
 * Main menu card button whose graphics switch between a shaded color set and a normal one. Each
 * GraphicSetup pairs a group of graphics with its two colors.
 */
using UnityEngine;
using UnityEngine.UI;
using UISystem;
using TMPro;

public class GUIMainMenuCardButtonView : UIButtonView
{
    [SerializeField] GraphicSetup[] _graphics;
    public TextMeshProUGUI lblCardName;

    /// <summary>
    /// Lets outside code trigger the inherited OnClicked without a pointer click.
    /// </summary>
    public void TutorialClick()
    {
        OnClicked();
    }

    public void ShadeCard()
    {
        // Every graphic in each group takes that group's shade color; empty arrays leave nothing
        // to change.
        for (int i = 0; i < _graphics.Length; i++)
        {
            for (int j = 0; j < _graphics[i].graphics.Length; j++)
            {
                _graphics[i].graphics[j].color = _graphics[i].clrShade;
            }
        }
    }

    /// <summary>
    /// Called after animation play
    /// </summary>
    public virtual void ResetCard()
    {
        for (int i = 0; i < _graphics.Length; i++)
        {
            for (int j = 0; j < _graphics[i].graphics.Length; j++)
            {
                _graphics[i].graphics[j].color = _graphics[i].clrNormal;
            }
        }
    }
}
