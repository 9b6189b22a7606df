/*
 * Shows progress through the fill amount of one image and lets both the progress and background
 * images be recoloured. Each setter skips any image that was left unassigned.
 */
using UISystem;
using UnityEngine;
using UnityEngine.UI;

public class GUIFilledImageProgressBar : View
{
    [SerializeField]
    private Image backGroundImage;

    [SerializeField]
    private Image progressImage;

    /// <summary>
    /// Unity's Image clamps fillAmount to 0..1, and the value only shows when the image type is
    /// Filled.
    /// </summary>
    public void SetProgress(float progress)
    {
        if(progressImage != null)
        {
            progressImage.fillAmount = progress;
        }
    }

    public void SetupColor(Color progressColor, Color backgroundColor)
    {
        if(progressImage != null)
        {
            progressImage.color = progressColor;
        }

        if(backGroundImage != null)
        {
            backGroundImage.color = backgroundColor;
        }
    }
}
