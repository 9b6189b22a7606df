/*
 * Loads each asset bundle of one named ball in turn, driven by repeated Update calls. The
 * constructor picks a source for each bundle (local, cached, shipped with the build, or remote)
 * and reports sizes to the owner. Update then works on the bundle at bundleIndex: through WWW on
 * Android or for cached and remote sources, and through LoadFromFileAsync otherwise. The fields
 * shouldStartDownload, bundleIndex and the current request carry state across frames, so each
 * request is started once, polled until it finishes, and then the index moves on. Start, progress,
 * finish and failure are all reported to the owner, and the owner decides when the ball counts as
 * done.
 */
using AssetBundles.Runtime;
using UnityEngine;

namespace AssetBundles.Operations
{
	public class BundleBallLoadOperation : AssetBundlesManagerOperation
	{
		private AssetBundlesRuntime.LoadedBundleBall loadedBundleBall;

		private BundleItem[] bundles;

		private int bundleIndex;

		private WWW remoteDownload;

		private AssetBundleCreateRequest localDownload;

		private bool shouldStartDownload;

		private string cachedStatus;

		/// <summary>
		/// Time the last WWW request started. The initial -1 lets the first request start at once,
		/// and it is reset to -1 after each success so the next bundle is not delayed.
		/// </summary>
		private float m_lastDownloadTryTime = -1f;

		public BundleBallLoadOperation (IAssetBundlesOwner owner, BundleBall ball): base (owner, ball.Name)
		{
			// This must run before Update, because it fills the bundles array that Update indexes.
			planDownloads (ball.AssetBundles);
			bundleIndex = 0;
			shouldStartDownload = true;
		}

		public override bool Update ()
		{
			var continueNext = true;
			if(bundleIndex < bundles.Length)
			{
				var item = bundles[bundleIndex];
				// On Android every source goes through WWW, even Local and Startup; updateWWW
				// builds a local URL for those.
				if (Application.platform == RuntimePlatform.Android) {
					continueNext = updateWWW(item);
				}
				else {
					switch (item.Source)
					{
						case AssetBundlesManagerOperation.SourceType.Cached:
						case AssetBundlesManagerOperation.SourceType.Remote:
							continueNext = updateWWW(item); break;
						default: 
							continueNext = updateLocal(item); break;
					}
				}

			}
			else
			{
				continueNext = false;
			}
			// Returns false once every bundle has loaded or the operation is cancelled, which ends
			// the updates.
			return continueNext && !IsCancelled;
		}

		/// <summary>
		/// Completion is whatever the owner reports for this ball, not how far bundleIndex has got.
		/// </summary>
		public override bool IsDone {
			get {
				return Owner.IsBundleBallAvailable (Name);
			}
		}

		/// <summary>
		/// Picks a source for each bundle in this order: Local when the owner is local; otherwise
		/// Cached if this URL and hash are already in Unity's cache; otherwise Startup if the
		/// startup info lists the same name and hash; otherwise Remote. Every bundle's size is
		/// added to the load total, and only Remote bundles are added to the download total.
		/// </summary>
		private void planDownloads(string[] assetBundles)
		{
			var length = assetBundles.Length;
			bundles = new BundleItem[length];
			for(var i = 0; i < length; i++)
			{
				var bundle = assetBundles [i];
				Owner.AddBundleSizeToLoad (bundle);
				AssetBundlesManagerOperation.SourceType src;
				if(Owner.IsLocal)
				{
					src = AssetBundlesManagerOperation.SourceType.Local;
				}
				else
				{
					var url = Owner.RemoteURL (bundle);
					var hash = Owner.Manifest.GetAssetBundleHash (bundle);

					var cached = Caching.IsVersionCached (url, hash);
					if (cached) {
						src = AssetBundlesManagerOperation.SourceType.Cached;
					}
					else {
						var startupBundle = Owner.StartupAssetBundlesInfo != null && Owner.StartupAssetBundlesInfo.BundleAvailable (bundle, hash.ToString());
						if (startupBundle) {
							src = AssetBundlesManagerOperation.SourceType.Startup;
						}
						else {
							src = AssetBundlesManagerOperation.SourceType.Remote;
							Owner.AddBundleSizeToDownload(bundle);
						}
					}

				}
				// BundleItem is a struct, so its fields are set directly on the array element.
				bundles[i].Name = bundle;
				bundles[i].Source = src;
				Debug.LogFormat ("PLAN {0} Source {1}", bundle, src);
			}
		}

		private struct BundleItem
		{
			public string Name;
			public AssetBundlesManagerOperation.SourceType Source;
		}

		private bool updateWWW(BundleItem item)
		{

			bool continueNext = true;
			// A request starts only when none is in flight and more than one second has passed
			// since the last start, which spaces out retries after a failure.
			if(shouldStartDownload && Time.realtimeSinceStartup - m_lastDownloadTryTime > 1)
			{
				var name = item.Name;
				string url;
				if(item.Source == SourceType.Local || item.Source == SourceType.Startup)
				{
					url = Owner.LocalURL(name);
				}
				else
				{
					url = Owner.RemoteURL(name);
				}
				Debug.LogFormat("UPDATE WWW URL {0} {1}", name, url);
				var hash = Owner.Manifest.GetAssetBundleHash (name);

				remoteDownload = WWW.LoadFromCacheOrDownload (url, hash, 0);
				
				if(item.Source == AssetBundlesManagerOperation.SourceType.Remote)
				{
					cachedStatus = string.Format("Downloading {0}", item.Name);
					Owner.BundleLoadStarted (item.Name, true);
				}
				else
				{
					cachedStatus = string.Format("Loading from disk {0}", item.Name);
					Owner.BundleLoadStarted (item.Name, false);
				}
				 
				shouldStartDownload = false;
				m_lastDownloadTryTime = Time.time;
			}

			if(remoteDownload != null)
			{
				var progress = remoteDownload.progress;
				ulong bytes = 0;
				if(Owner.AssetBundlesInfo != null && Owner.AssetBundlesInfo.Sizes != null)
				{
					// Estimated bytes are the listed size times progress; for example, a size of
					// 2,000,000 at progress 0.25 gives 500,000. A bundle missing from Sizes has
					// Size 0, so the estimate is 0.
					bytes = (ulong)(Owner.AssetBundlesInfo.Sizes.GetBundleInfo(item.Name).Size * progress);
				}
				if(remoteDownload.error != null)
				{
					string errorLog = null;
					if (item.Source == AssetBundlesManagerOperation.SourceType.Remote) {
						errorLog = string.Format ("Download of {0} failed", item.Name);
					}
					else {
						errorLog = string.Format ("Load of {0} failed", item.Name);
					}
					
					Log.e (errorLog);
					remoteDownload.Dispose();
					Owner.BundleLoadFailed (item.Name, item.Source == AssetBundlesManagerOperation.SourceType.Remote, progress, bytes); 
					remoteDownload = null;
					// bundleIndex is not advanced, so the same bundle is requested again once the
					// one-second gap has passed.
					shouldStartDownload = true;
					Owner.SetProgress(item.Name, item.Source, progress, bytes, errorLog);
				}
				else if(remoteDownload.isDone)
				{
					var bundle = remoteDownload.assetBundle;
					if(bundle != null)
					{
						Owner.BundleLoadFinished(Name, item.Name, bundle, item.Source == AssetBundlesManagerOperation.SourceType.Remote);
						bundleIndex++;
						continueNext = bundleIndex < bundles.Length;
						m_lastDownloadTryTime = -1;
					}
					else
					{
						string errorLog = null;
						if (item.Source == AssetBundlesManagerOperation.SourceType.Remote) {
							errorLog = string.Format ("Download of {0} failed", item.Name);
						}
						else {
							errorLog = string.Format ("Load of {0} failed", item.Name);
						}
						Owner.SetProgress(item.Name, item.Source, progress, bytes, errorLog);
						Owner.BundleLoadFailed (item.Name, item.Source == AssetBundlesManagerOperation.SourceType.Remote, progress, bytes);
					}
					remoteDownload.Dispose();
					remoteDownload = null;
					shouldStartDownload = true;
					
				}
				else
				{
					Owner.SetProgress(item.Name, item.Source, progress, bytes, cachedStatus);
						
				}
			}
			return continueNext;
		}

		private bool updateLocal(BundleItem item)
		{
			bool continueNext = true;

			// Unlike updateWWW, a failed local load is restarted on the next update with no time
			// gap.
			if(shouldStartDownload)
			{
				var path = Owner.LocalPath(item.Name);
				localDownload = AssetBundle.LoadFromFileAsync(path);

				cachedStatus = string.Format("Loading from disk {0}", item.Name);
				Owner.BundleLoadStarted (item.Name, false);
				shouldStartDownload = false;
			}

			if(localDownload != null )
			{
				var progress = localDownload.progress;
				ulong bytes = 0;
				if(Owner.AssetBundlesInfo != null && Owner.AssetBundlesInfo.Sizes != null)
				{
					bytes = (ulong)(Owner.AssetBundlesInfo.Sizes.GetBundleInfo(item.Name).Size * progress);
				}
				if(localDownload.isDone)
				{
					var bundle = localDownload.assetBundle;
					if(bundle != null)
					{
						Owner.SetProgress(item.Name, item.Source, progress, bytes, string.Format("Load of {0} is done", item.Name));
						Owner.BundleLoadFinished(Name, item.Name, bundle, false);
						bundleIndex++;
						continueNext = bundleIndex < bundles.Length;
					}
					else
					{
						// The index is not advanced here, so the next update reloads the same
						// bundle from its local path.
						Owner.BundleLoadFailed (Name, false, progress, bytes);
						Owner.SetProgress(item.Name, item.Source, progress, bytes, string.Format("Download of {0} failed", item.Name));
					}
					localDownload = null;
					shouldStartDownload = true;
				}
				else
				{
					Owner.SetProgress(item.Name, item.Source, progress, bytes, cachedStatus);
				}
			}

			return continueNext;
		}
	}
}
