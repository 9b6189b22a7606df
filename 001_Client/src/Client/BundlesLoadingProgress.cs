using AssetBundles.Operations;

namespace Client
{
	/// <summary>
	/// A snapshot of the bundle loading: counts and bytes of the whole load, and the bundle being
	/// loaded now.
	/// </summary>
	public class BundlesLoadingProgress
	{
		public int LoadedBundlesCount;
		public int TotalBundlesCount;
		public string CurrentBundleName;
		public float CurrentBundleProgress;
		public AssetBundlesManagerOperation.SourceType CurrentBundleSource;
		public ulong TotalLoadedBytes;
		public ulong LoadedBytes;
		public ulong TotalDownloadedBytes;
		public ulong DownloadedBytes;
		public string Status;
	}
}
