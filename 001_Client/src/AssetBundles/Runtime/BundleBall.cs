using System;

namespace AssetBundles.Runtime
{
    /// <summary>
    /// A named set of asset bundles loaded together, after the balls it depends on.
    /// </summary>
    [Serializable]
    public struct BundleBall
    {
        public string Name;
        public string[] AssetBundles;
        public string[] Dependencies;
    }
}
