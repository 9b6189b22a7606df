/*
 * Shows asset-bundle loading progress. SetProgress turns a byte count into a bar fill plus either
 * a megabyte download line or a percent, and it always passes the status text to
 * ShowLoadingMessage. Hiding the window also hides the bar. Each call goes through a cast of View
 * and does nothing when the cast fails.
 */
using UISystem;
using Client;
using TMPro;

public class GUILoadingScreenController : UISystem.BaseWindowController
{
    public GUILoadingScreenController(UIData data, UISystem.Constants.WindowType type)
        : base(data, type)
    {
    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);
    }

    public override void HideWindow()
    {
        base.HideWindow();
        GUILoadingScreenViewer v = View as GUILoadingScreenViewer;
        if (v != null)
        {
            v.PrBarLoading.gameObject.SetActive(false);
        }
    }

    public void SetProgress(BundlesLoadingProgress progress)
    {
        GUILoadingScreenViewer v = View as GUILoadingScreenViewer;
        if(v != null)
        {
            float fLoadingProgress = 0f;
            // With no total yet the bar stays hidden, which also avoids dividing by zero.
            if (progress.TotalLoadedBytes > 0)
            {
                v.PrBarLoading.gameObject.SetActive(true);
                fLoadingProgress = (float)progress.LoadedBytes / progress.TotalLoadedBytes;
                v.PrBarLoading.SetProgress(fLoadingProgress);
                if (progress.CurrentBundleSource == AssetBundles.Operations.AssetBundlesManagerOperation.SourceType.Remote)
                {
                    // Remote bundles show downloaded size over total download size, while local
                    // ones show a load percent; for example, 300 of 1200 bytes gives 0.25 and
                    // "25%".
                    string downloadProgressDetail = string.Format("{0} MB / {1} MB", toMegabytes(progress.DownloadedBytes), toMegabytes(progress.TotalDownloadedBytes));
                    v.LblProgress.SetText(downloadProgressDetail);
                }
                else
                {
                    v.LblProgress.SetText(string.Format("{0}%", (int)(fLoadingProgress * 100f)));
                }
            }
            else
            {
                v.PrBarLoading.gameObject.SetActive(false);
            }
            ShowLoadingMessage(progress.Status);
        }
    }

    public ulong toMegabytes(ulong bytes)
    {
        // Integer division by 1024×1024, so 5,000,000 bytes reads as 4 MB.
        return bytes / 1048576;
    }

    public void ShowLoadingMessage(string message)
    {
        GUILoadingScreenViewer v = View as GUILoadingScreenViewer;
        if (v != null)
        {
            v.LblLoadingState.SetText(message);
        }
    }
}
