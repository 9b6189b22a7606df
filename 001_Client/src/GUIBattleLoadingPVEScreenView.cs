/*
 * A loading screen view with a progress bar and a percent label, reset to zero on Awake.
 */
using Client.UI;

using TMPro;
using UnityEngine;

/// <summary>
/// GUI pre battle screen view.
/// </summary>
public class GUIBattleLoadingPVEScreenView : UISystem.View
{
	#region Inspector
	[SerializeField]
	public UISystem.UIProgressBarView PrBarLoading;

	[SerializeField]
	public TextMeshProUGUI LblProgress;
	#endregion

	private void Awake()
	{
		SetProgress(0);
	}


	public void SetProgress(float progress)
	{
		PrBarLoading.SetProgress(progress);
		// Progress is a fraction, and its hundredfold is truncated, so 0.456 shows as 45%.
		LblProgress.SetText(string.Format("{0}%", (int)(progress * 100)));
	}


}
