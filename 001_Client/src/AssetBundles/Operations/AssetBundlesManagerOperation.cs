using AssetBundles.Operations;

namespace AssetBundles.Operations
{
    /*
        Operation for loading asset bundle balls and whole game metadata(list of asset bundle balls).
    */
    public abstract class AssetBundlesManagerOperation : Utils.Operation
    {
        /// <summary>
        /// Remote is pinned to 3 because the manager compares against it to decide which bytes
        /// count as downloaded.
        /// </summary>
        public enum SourceType
        {
            Cached,
            Startup,
            Local,
            Remote = 3
        }

        public AssetBundlesManagerOperation(IAssetBundlesOwner owner, string assetBundleName)
        {
            Owner = owner;
            Name = assetBundleName;
        }

        public string Name { get; protected set; }

        public IAssetBundlesOwner Owner { get; protected set; }

        /// <summary>
        /// Seconds to wait between network attempts after a failure.
        /// </summary>
        public const float DOWNLOAD_TRY_DELAY = 1f;
    }
}
