/*
 * Loads asset bundles for the client and serves assets from them, running every load as a queued
 * operation that a scheduler polls. Initialize queues the platform manifest. Assigning Manifest
 * then queues the runtime bundle info and, when a remote URL is set, the startup info, and IsReady
 * turns true once these are in. LoadBundleBall queues a ball's dependencies and then the ball
 * itself. The operations report back through the IAssetBundlesOwner methods, which record loaded
 * bundles, rebuild the LoadingProgress snapshot and pass load results to the statistic service.
 * Each operation builds its URLs from whatever base SetURL has set at the moment it asks for them.
 */
using UnityEngine;
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Services.Statistic;
using AssetBundles.Operations;
using AssetBundlesRuntime;
using Startup = AssetBundles.Startup;

#region AssetBundles.AssetBundlesManager class implementation

namespace AssetBundles
{
    /// <summary>
    /// Singleton reached through Instance; the private constructor keeps other code from creating a
    /// second copy.
    /// </summary>
    public class AssetBundlesManager : IAssetBundlesOwner
    {
        /// <summary>
        /// Remote base that always ends in '/': the URL, a '/' if it was missing,
        /// AssetBundlesFolderPath, '/', the platform name and '/'. SetURL leaves it unchanged when
        /// given an empty URL.
        /// </summary>
        public string BaseDownloadingURL  { get; set; }

        /// <summary>
        /// File-system counterpart of the remote base, read by LocalPath in either mode; SetURL
        /// sets it on every call.
        /// </summary>
        public string BaseLocalPath { get; set; }

        public bool IsReady 
        {
            get 
            { 
                // Startup info is only requested outside local mode (see loadStartupBundlesInfo),
                // so local mode must not wait for it.
                bool startupReady = IsLocal || ((IAssetBundlesOwner)this).StartupAssetBundlesInfo != null;
                return m_AssetBundleManifest != null && ((IAssetBundlesOwner)this).AssetBundlesInfo != null && startupReady;
            } 
        }

        public bool IsLocal { get; private set; }

        private IAssetStatistic m_statistic;

	    /// <summary>
	    /// Volatile so that the unlocked first check in Instance sees a fully built object.
	    /// </summary>
	    private static volatile AssetBundlesManager instance = null;

        public void SetURL(string URL)
        {
            // A null or empty URL switches to local mode, where RelativeURL resolves every name
            // inside StreamingAssets.
            IsLocal = string.IsNullOrEmpty(URL);

            if (IsLocal == false)
            {
                StringBuilder sb = new StringBuilder(URL);
                // The trailing slash is added only when missing, so RemoteURL can append a bare
                // bundle name without doubling the '/'.
                if (!URL.EndsWith("/"))
                    sb.Append('/');
                sb.Append(Utility.AssetBundlesFolderPath);
                sb.Append('/');
                sb.Append(Utility.GetPlatformName());
                sb.Append('/');

                BaseDownloadingURL = sb.ToString();
            }

            // The local base is built even when a remote URL is set, because LocalPath does not
            // check IsLocal.
            string localPath = GetStreamingAssetsPath();
            StringBuilder localSb = new StringBuilder(localPath);
            if (!localPath.EndsWith("/"))
                localSb.Append('/');
            localSb.Append(Utility.AssetBundlesFolderPath);
            localSb.Append('/');
            localSb.Append(Utility.GetPlatformName());
            localSb.Append('/');

            BaseLocalPath = localSb.ToString();
        }
        
        private AssetBundlesManager()
        {
            // The loading screen reads the progress from its first frame, before any load reports.
            updateProgress();
        }

	    private static object syncRoot = new System.Object(); 

	    public static AssetBundlesManager Instance 
        {
	        get 
            {
		        // The first check skips the lock once the instance exists. The second check,
		        // inside the lock, stops two threads that both saw null from each creating one.
		        if (instance == null) 
                {
			        lock (syncRoot) 
                    {
				        if (instance == null) 
                        {
					        instance = new AssetBundlesManager();
				        }
			        }
		        }

		        return instance;
	        }
	    }
        
	    /// <summary>
	    /// Stores the statistic that the bundle-load callbacks call without a null check, then
	    /// starts polling and queues the manifest load that begins the whole metadata chain.
	    /// </summary>
	    public void Initialize(IAssetStatistic stat)
	    {
            m_statistic = stat;

            MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(Update, 0.1f);

            loadManifest();
        }

        private static string GetStreamingAssetsPath()
        {
            // A file path rather than a URL, for AssetBundle.LoadFromFile; LocalURL uses
            // GetStreamingAssetsURL instead. Android never loads from it: it reads every bundle
            // through WWW.
            return Application.streamingAssetsPath;
        }

        private static string GetStreamingAssetsURL()
        {
            if (Application.isEditor)
            {
                return "file://" + Application.streamingAssetsPath;
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                return "file://" + Application.streamingAssetsPath;
            }
            else if (Application.platform == RuntimePlatform.Android)
            {
                return Application.streamingAssetsPath;
            }

            return "file://" + Application.streamingAssetsPath;
        }

        private AssetBundlesRuntimeInfoLoadOperation loadRuntimeAssetBundlesInfo()
        {
            AssetBundlesManagerOperation operation;
            // scheduleOperation keys operations by Name, so a second call while the info is still
            // loading returns the queued operation instead of adding another.
            if (!m_InProgressOperations.TryGetValue(Operations.AssetBundlesRuntimeInfoLoadOperation.AssetBundlesRuntimeInfoFileName, out operation))
            {
                operation = new Operations.AssetBundlesRuntimeInfoLoadOperation(this);
                scheduleOperation(operation);
            }
            return operation as AssetBundlesRuntimeInfoLoadOperation;
        }

        private void loadStartupBundlesInfo()
        {
            AssetBundlesManagerOperation operation;
            // Skipped in local mode. Otherwise it is deduplicated against an in-progress entry
            // under that literal name, and nothing is returned.
            if (IsLocal == false &&
                !m_InProgressOperations.TryGetValue("StartupAssetBundlesInfo.json", out operation))
            {
                operation = new Operations.StartupBundlesInfoLoadOperation(this);
                scheduleOperation(operation);
            }

        }

        private Operations.AssetBundleManifestLoadOperation loadManifest()
        {
            AssetBundlesManagerOperation operation;

            // The manifest operation is named after the platform, and that name is also the file
            // it requests through RelativeURL.
            string platformName = Utility.GetPlatformName();
            if (!m_InProgressOperations.TryGetValue(platformName, out operation))
            {
                operation = new Operations.AssetBundleManifestLoadOperation(this, platformName);
                scheduleOperation(operation);
            }
            
            return operation as Operations.AssetBundleManifestLoadOperation;
        }

        
        /// <summary>
        /// Only the head of the queue is polled. An operation returns true while it needs more
        /// updates; once it returns false, it is dequeued and the loop moves straight to the next
        /// one in the same call. Example: the manifest operation sets Manifest inside its Update,
        /// which enqueues the runtime-info and startup operations. It then returns false and is
        /// removed, and the runtime-info operation gets its first update in this same call.
        /// </summary>
        private void Update()
        {
            bool operationGiveUpdateWork = true;

            while (operationGiveUpdateWork)
            {
                if (m_InProgressOperationsQueue.Count > 0)
                {
                                    
                    AssetBundlesManagerOperation operation = m_InProgressOperationsQueue.Peek();
                    operationGiveUpdateWork = !operation.Update();
                    if (operationGiveUpdateWork)
                    {
                        m_InProgressOperationsQueue.Dequeue();
                        m_InProgressOperations.Remove(operation.Name);
                    }
                }
                else
                {
                    // With the queue empty, the status becomes Done and the batch totals reset on
                    // every call while idle, so the next set of LoadBundleBall calls counts from
                    // zero.
                    operationGiveUpdateWork = false;
                    progressDone();
                }
            }       
        }

        private void scheduleOperation(AssetBundlesManagerOperation operation)
        {
            // The dictionary (lookup by name) and the queue (run order) must stay in step, and
            // Update removes from both. An existing entry under the same name is overwritten, so
            // callers check first.
            m_InProgressOperations[operation.Name] = operation;
            m_InProgressOperationsQueue.Enqueue(operation);

        }

        /// <summary>
        /// State of the operation now reporting, set by SetProgress and merged into each
        /// LoadingProgress snapshot.
        /// </summary>
        private AssetBundles.Operations.AssetBundlesManagerOperation.SourceType currentProgressSource;
        private float currentProgress;
        private ulong currentProgressLoadedBytes;
        private ulong currentProgressDownloadedBytes;
        private string currentProgressBundleName;
        private string currentProgressStatus;
        
        public Client.BundlesLoadingProgress LoadingProgress { get; private set; }
        
        /// <summary>
        /// Batch counters. The total fields grow as bundles are queued through AddBundleSizeToLoad
        /// and AddBundleSizeToDownload, the others as BundleLoadFinished reports each bundle;
        /// clearProgressStats resets all of them when the queue drains.
        /// </summary>
        int totalLoadedBundlesCount;
        ulong totalLoadedBundlesSize;
        ulong loadedBundlesSize;
        int loadedBundlesCount;
        ulong totalDownloadedBundlesSize;
        ulong downloadedBundlesSize;

        /// <summary>
        /// Assigns a freshly built value to LoadingProgress. Byte counts add the finished bundles
        /// to the partial bytes of the current one: 3,000,000 finished plus 500,000 in flight gives
        /// LoadedBytes 3,500,000.
        /// </summary>
        private void updateProgress()
        {
            LoadingProgress = new Client.BundlesLoadingProgress
            {
                LoadedBundlesCount = loadedBundlesCount,
                TotalBundlesCount = totalLoadedBundlesCount,
                CurrentBundleName = currentProgressBundleName,
                CurrentBundleProgress = currentProgress,
                CurrentBundleSource = currentProgressSource,
                TotalLoadedBytes = totalLoadedBundlesSize,
                LoadedBytes = loadedBundlesSize + currentProgressLoadedBytes,
                TotalDownloadedBytes = totalDownloadedBundlesSize,
                DownloadedBytes = downloadedBundlesSize + currentProgressDownloadedBytes,
                Status = currentProgressStatus
            };
        }

        private void progressDone()
        {
            // Only the status and counters change here; LoadingProgress shows them after the next
            // updateProgress call.
            currentProgressStatus = "Done";
            clearProgressStats();
        }

        private void clearProgressStats()
        {
            totalLoadedBundlesCount = 0;
            totalLoadedBundlesSize = 0;

            loadedBundlesSize = 0;
            loadedBundlesCount = 0;

            downloadedBundlesSize = 0;
            totalDownloadedBundlesSize = 0;
        }

	    public AssetBundleManifest Manifest
	    {
		    get
		    {
			    return m_AssetBundleManifest;
		    }
            // Setting the manifest is what queues the next metadata loads; the manifest operation
            // assigns it once it has read the AssetBundleManifest.
            set 
            {
                m_AssetBundleManifest = value;
                loadRuntimeAssetBundlesInfo();
                loadStartupBundlesInfo();
            }
	    }

        /// <summary>
        /// Set by the runtime-info operation from cached or downloaded JSON. The size lookups,
        /// LoadAsset, LoadAssetAsync and LoadBundleBall all read it.
        /// </summary>
        public AssetBundles.Runtime.RuntimeAssetBundlesInfo AssetBundlesInfo { get; set; }

        AssetBundleManifest m_AssetBundleManifest = null;
        /// <summary>
        /// Maps a name to its in-flight operation so repeated requests are deduplicated; the queue
        /// below holds the same operations in run order.
        /// </summary>
        private Dictionary<string, AssetBundlesManagerOperation> m_InProgressOperations = new Dictionary<string, AssetBundlesManagerOperation>();
        private Queue<AssetBundlesManagerOperation> m_InProgressOperationsQueue = new Queue<AssetBundlesManagerOperation>();

        void IAssetBundlesOwner.SetProgress(string bundleName, AssetBundlesManagerOperation.SourceType source,
            float progress, ulong loadedBytes, string status)
        {
            currentProgressBundleName = bundleName;
            currentProgressSource = source;
            currentProgress = progress;
            currentProgressLoadedBytes = loadedBytes;
            // Bytes count as downloaded only for Remote sources; Cached, Startup and Local
            // progress adds to the loaded total alone.
            currentProgressDownloadedBytes = (source == Operations.AssetBundlesManagerOperation.SourceType.Remote) ? loadedBytes : 0;
            currentProgressStatus = status;
            updateProgress();
        }



        AssetBundles.Startup.StartupAssetBundlesInfo IAssetBundlesOwner.StartupAssetBundlesInfo { get; set; }

        void IAssetBundlesOwner.BundleLoadStarted(string assetBundleName, bool isDownload)
        {
            // The last argument is true only when the device reaches the network over a local area
            // network rather than a carrier.
            m_statistic.BeginBundleLoad(
                isDownload, assetBundleName, Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork);
        }

        void IAssetBundlesOwner.BundleLoadFailed(string assetBundleName, bool isDownload, float endProgress, ulong bytesDownloaded)
        {
            m_statistic.EndBundleLoad(
                false, isDownload, assetBundleName, Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork, bytesDownloaded, endProgress);
        }

        void IAssetBundlesOwner.BundleLoadFinished(string bundleBall, string assetBundleName, AssetBundle bundle, bool isDownload)
        {
            // A null bundle is not stored, but the count and sizes below still advance, so the
            // progress counters reach their totals either way. The ball must already be in
            // bundleBalls, which loadBundleBallInternal ensures before queuing, or the indexer
            // throws.
            if (bundle != null)
            {
                bundleBalls[bundleBall].SetBundleLoaded(assetBundleName);

                assetBundles[assetBundleName] = bundle;
            }

            loadedBundlesCount++;
            ulong bundleSize = 0;

            if (AssetBundlesInfo != null)
            {
                // Sizes come from the runtime info by bundle name; without that info the bundle is
                // counted but adds 0 bytes.
                var bi = AssetBundlesInfo.Sizes.GetBundleInfo(assetBundleName);
                bundleSize = bi.Size;

                loadedBundlesSize += bundleSize;

                if (isDownload)
                {
                    downloadedBundlesSize += bundleSize;
                }
            }

            m_statistic.EndBundleLoad(
                false, isDownload, assetBundleName, Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork, bundleSize, 1.0f);
        }

        void IAssetBundlesOwner.AddBundleSizeToLoad(string name)
        {
            // The count increases even without runtime info, so TotalBundlesCount stays accurate
            // while the byte totals stay at 0.
            totalLoadedBundlesCount++;
            if (AssetBundlesInfo != null)
            {
                var bi = AssetBundlesInfo.Sizes.GetBundleInfo(name);
                totalLoadedBundlesSize += bi.Size;
            }
        }

        void IAssetBundlesOwner.AddBundleSizeToDownload(string name)
        {
            if (AssetBundlesInfo != null)
            {
                var bi = AssetBundlesInfo.Sizes.GetBundleInfo(name);
                totalDownloadedBundlesSize += bi.Size;
            }
        }

        /// <summary>
        /// BaseDownloadingURL already ends in '/', so the name is appended directly.
        /// </summary>
        string IAssetBundlesOwner.RemoteURL(string assetBundleName)
        {
            return BaseDownloadingURL + assetBundleName;
        }

        /// <summary>
        /// A URL for WWW built as the StreamingAssets URL, '/', folder, '/', platform, '/' and the
        /// name; LocalPath gives the plain file path instead.
        /// </summary>
        string IAssetBundlesOwner.LocalURL(string name)
        {
            return GetStreamingAssetsURL() + string.Format("/{0}/{1}/{2}",
                Utility.AssetBundlesFolderPath, Utility.GetPlatformName(), name);
        }

        /// <summary>
        /// Operations call this to choose their source: StreamingAssets in local mode, the remote
        /// base otherwise.
        /// </summary>
        string IAssetBundlesOwner.RelativeURL(string name)
        {
            if (IsLocal)
                return ((IAssetBundlesOwner)this).LocalURL(name);

            return ((IAssetBundlesOwner)this).RemoteURL(name);
        }
        
        string IAssetBundlesOwner.LocalPath(string name)
        {
            return BaseLocalPath + name;
        }

        /// <summary>
        /// Maps a ball name to its load state; an entry is added when a ball is first queued.
        /// </summary>
        Dictionary<string, LoadedBundleBall> bundleBalls = new Dictionary<string, LoadedBundleBall>();

        /// <summary>
        /// Maps a bundle name to its loaded AssetBundle. BundleLoadFinished fills it, and LoadAsset
        /// and LoadAssetAsync read it.
        /// </summary>
        Dictionary<string, AssetBundle> assetBundles = new Dictionary<string, AssetBundle>();


        /// <summary>
        /// Synchronous. It finds the owning bundle in the runtime index, which must already be set,
        /// and loads only if LoadBundleBall has already brought that bundle into memory; otherwise
        /// it logs and returns null.
        /// </summary>
        public T LoadAsset<T>(string assetName) where T : UnityEngine.Object
        {
            string bundleName = AssetBundlesInfo.Index.AssetBundleContainingAsset(assetName);
            if (bundleName != null)
            {
                AssetBundle bundle;
                if (assetBundles.TryGetValue(bundleName, out bundle))
                {
                    return bundle.LoadAsset<T>(assetName);
                }
                else
                {
                    Log.e("Can't load asset {0} because asset bundle {1} is not in memory ", assetName, bundleName);
                    return null;
                }
            }
            else
            {
                Log.e("ResourceManager.LoadAsset: asset at {0} is not in any bundle", assetName);
                return null;
            }
        }

        /// <summary>
        /// Same lookup as LoadAsset, but returns an operation that loads from the bundle. It
        /// returns null on the same two failures, so callers must check before waiting on it.
        /// </summary>
        public Operations.LoadAssetFromBundleOperation<T> LoadAssetAsync<T>(string assetName) where T : UnityEngine.Object
        {
            string bundleName = AssetBundlesInfo.Index.AssetBundleContainingAsset(assetName);
            if (bundleName != null)
            {
                AssetBundle bundle;
                if (assetBundles.TryGetValue(bundleName, out bundle))
                {
                    return new Operations.LoadAssetFromBundleOperation<T>(bundle, assetName);
                }
                else
                {
                    Log.e("Can't load asset {0} because asset bundle {1} is not in memory ", assetName, bundleName);
                    return null;
                }
            }
            else
            {
                Log.e("ResourceManager.LoadAsset: asset at {0} is not in any bundle", assetName);
                return null;
            }
        }

        /// <summary>
        /// Returns null both before IsReady and when the ball is already loaded (from
        /// loadBundleBallInternal), so null alone does not mean failure.
        /// </summary>
        public Operations.BundleBallLoadOperation LoadBundleBall(string bundleBallName)
        {
            if (!IsReady)
            {
                Log.e("AssetBundleManager is not ready yet");
                return null;
            }
            return loadBundleBallInternal(bundleBallName);            
        }

        private Operations.BundleBallLoadOperation loadBundleBallInternal(string bundleBallName)
        {
            LoadedBundleBall loadedBB;
            // An entry that exists but is not ready and has no operation in flight falls through
            // and is replaced by a fresh LoadedBundleBall.
            if (bundleBalls.TryGetValue(bundleBallName, out loadedBB))
            {
                if (loadedBB.Ready)
                    return null;
            }

            AssetBundlesManagerOperation operation;
            if (!m_InProgressOperations.TryGetValue(bundleBallName, out operation))
            {
                var bundleBall = AssetBundlesInfo.BallsIndex.BallByName(bundleBallName);
                // Dependencies are queued first, so the queue finishes them before this ball.
                // Example: ball A depending on B queues B's operation, then A's. This recursion
                // runs before A is registered, so the dependency graph must have no cycles.
                if (bundleBall.Dependencies != null)
                {
                    for (int i = 0, count = bundleBall.Dependencies.Length; i < count; i++)
                    {
                        loadBundleBallInternal(bundleBall.Dependencies[i]);
                    }
                }

                // An empty Name from BallByName means there is no such ball.
                if (!string.IsNullOrEmpty(bundleBall.Name))
                {
                    LoadedBundleBall lbb = new LoadedBundleBall(bundleBall);
                    // Registered before scheduling so BundleLoadFinished can find it by name.
                    bundleBalls[bundleBall.Name] = lbb;
                
                    operation =  new Operations.BundleBallLoadOperation(this, bundleBall);
                    scheduleOperation(operation);
                    return operation as Operations.BundleBallLoadOperation;
                }
                else
                {
                    Log.e("There is no ball named {0} Critical error", bundleBallName);
                    return null;
                }
                
            }
            else
            {
                // Already queued: the existing operation is returned so callers can wait on it.
                return operation as Operations.BundleBallLoadOperation;
            }
        }

        

        public bool IsBundleBallAvailable(string bundleBallName)
        {
            if (!IsReady)
                return false;
            LoadedBundleBall loadedBB;
            // True only once every bundle of the ball has been reported loaded.
            return bundleBalls.TryGetValue(bundleBallName, out loadedBB) && loadedBB.Ready && loadedBB.Ready;
        }
    }

#endregion
}
