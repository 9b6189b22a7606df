/*
 * Holds the loading screen's progress bar and the two labels that GUILoadingScreenController
 * writes to.
 */
using UnityEngine;
using UnityEngine.UI;
using UISystem;
using TMPro;

public class GUILoadingScreenViewer : View
{
    public UIButtonView BtnFullScreen;
    public UIProgressBarView PrBarLoading;
    public TextMeshProUGUI LblProgress;
    public TextMeshProUGUI LblLoadingState;
}
