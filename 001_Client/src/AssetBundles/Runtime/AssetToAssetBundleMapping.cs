using System;

namespace AssetBundles.Runtime
{
    /// <summary>
    /// The bundle an asset path is packed in.
    /// </summary>
    [Serializable]
    public struct AssetToAssetBundleMapping
    {
        public string assetPath;
        public string bundleName;
    }
}
