using UnityEngine;
using AssetBundles.Operations;

namespace AssetBundles
{
    /// <summary>
    /// What the loading operations need from the manager: the metadata they fill in, the URLs and
    /// paths of bundles, and where they report progress and loaded bundles.
    /// </summary>
    public interface IAssetBundlesOwner
    {
        AssetBundleManifest Manifest { get; set; }
        Runtime.RuntimeAssetBundlesInfo AssetBundlesInfo { get; set; }
        Startup.StartupAssetBundlesInfo StartupAssetBundlesInfo { get; set; }
        bool IsLocal { get; }

        string RemoteURL(string assetBundleName);
        string LocalURL(string name);
        string RelativeURL(string name);
        string LocalPath(string name);

        bool IsBundleBallAvailable(string bundleBallName);

        void SetProgress(string bundleName, AssetBundlesManagerOperation.SourceType source, float progress, ulong loadedBytes, string status);
        void AddBundleSizeToLoad(string name);
        void AddBundleSizeToDownload(string name);
        void BundleLoadStarted(string assetBundleName, bool isDownload);
        void BundleLoadFailed(string assetBundleName, bool isDownload, float endProgress, ulong bytesDownloaded);
        void BundleLoadFinished(string bundleBall, string assetBundleName, AssetBundle bundle, bool isDownload);
    }
}
