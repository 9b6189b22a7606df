/*
 * Gets the runtime bundle info JSON, reusing a cached copy in persistent data when its hash still
 * matches. The operation moves through states. It first downloads the hash file (the JSON URL plus
 * ".hash") and compares it with the hash saved beside the cached JSON, then either reads that
 * cache from disk or downloads the JSON. A downloaded JSON is parsed, set on
 * Owner.AssetBundlesInfo and saved with its hash for the next run. A failed disk read falls back
 * to downloading, and failed requests are retried no more than once per DOWNLOAD_TRY_DELAY seconds
 * for as long as the operation is polled.
 */
using UnityEngine;
using System;
using AssetBundles;
using AssetBundles.Runtime;

namespace AssetBundles.Operations
{
    internal class AssetBundlesRuntimeInfoLoadOperation : AssetBundlesManagerOperation
    {
        const string HashPostfix = ".hash";
        public const string AssetBundlesRuntimeInfoFileName = "RuntimeAssetBundlesInfo.json";
        string m_URL;
        string m_HashURL;
        StateT state;

        protected WWW m_remoteDownload;
        private bool m_remoteDownloadInit;
        private float m_lastDownloadTryTime;

        private string remoteHash;

        public AssetBundlesRuntimeInfoLoadOperation(IAssetBundlesOwner owner)
            : base(owner, AssetBundlesRuntimeInfoFileName)
        {
            // Both URLs are fixed here through RelativeURL, so the mode and base URL at
            // construction time decide where the hash and JSON come from.
            m_URL = Owner.RelativeURL(AssetBundlesRuntimeInfoFileName);
            m_HashURL = m_URL + HashPostfix;

            state = StateT.DownloadHash;
        }
        
        public override bool Update()
        {
            var needUpdate = true;
            
            // Only the remote and disk states can finish. The hash state always asks for another
            // update, and its state change takes effect on the next poll.
            switch (state)
            {
                case StateT.DownloadHash:
                    updateHash();
                    break;
                case StateT.DownloadInfoRemote:
                    needUpdate = updateRemote();
                break;
                case StateT.DownloadInfoDisk:
                    needUpdate = updateDisk();
                break;
            }
            
            return needUpdate && !IsCancelled;
        }

        private void updateHash()
        {
            // The request fields are shared by the hash and remote states. A new request starts
            // only when none is active and the delay since the last attempt has passed.
            if (!m_remoteDownloadInit && Time.time - m_lastDownloadTryTime > DOWNLOAD_TRY_DELAY)
            {
                m_remoteDownload = new WWW(m_HashURL);
                m_remoteDownloadInit = true;
                m_lastDownloadTryTime = Time.time;
            }

            if (m_remoteDownload != null)
            {
                string progressStatus = "Downloading metadata hash";
                float progress = m_remoteDownload.progress;
                if (m_remoteDownload.error != null)
                {
                    progressStatus = String.Format("Download of {0}.hash failed: {1}", AssetBundlesRuntimeInfoFileName, m_remoteDownload.error);
                    Log.e(progressStatus);

                    m_remoteDownload.Dispose();
                    m_remoteDownload = null;
                    m_remoteDownloadInit = false;
                }
                else if (m_remoteDownload.isDone)
                {
                    try
                    {
                        remoteHash = m_remoteDownload.text;
                        string localHash = getLocalHash();
                        // A missing or unreadable local hash is null and never equals the
                        // downloaded text, so the JSON is fetched. The comparison is exact, so any
                        // difference in whitespace also forces a download.
                        if (remoteHash != localHash)
                        {
                            state = StateT.DownloadInfoRemote;
                        }
                        else
                        {
                            state = StateT.DownloadInfoDisk;
                        }
                    }
                    finally
                    {
                        // Runs even if reading the text throws, leaving the request reset for a
                        // retry.
                        m_remoteDownload.Dispose();
                        m_remoteDownload = null;
                        m_remoteDownloadInit = false;
                    }
                }

                Owner.SetProgress(AssetBundlesRuntimeInfoFileName, AssetBundlesManagerOperation.SourceType.Remote, progress, 0, progressStatus);
            }
        }

        private bool updateRemote()
        {
            var needUpdate = true;

            // Right after the hash state this request waits until more than a second has passed
            // since the hash request began, because m_lastDownloadTryTime still holds that time.
            if (!m_remoteDownloadInit && Time.time - m_lastDownloadTryTime > DOWNLOAD_TRY_DELAY)
            {
                m_remoteDownload = new WWW(m_URL);
                m_remoteDownloadInit = true;
                m_lastDownloadTryTime = Time.time;
            }
            
            if (m_remoteDownload != null)
            {
                var progressStatus = "Downloading metadata";
                var progress = m_remoteDownload.progress;
                if (m_remoteDownload.error != null)
                {
                    progressStatus = String.Format("Download of metadata failed: {0}", m_remoteDownload.error);
                    Log.e(progressStatus);
                    
                    m_remoteDownload.Dispose();
                    m_remoteDownload = null;
                    m_remoteDownloadInit = false;
                }
                else if (m_remoteDownload.isDone)
                {
                    try
                    {
                        string content = m_remoteDownload.text;
                        // A parse exception is not caught here: the finally below resets the
                        // request, and the exception propagates out of Update to the manager.
                        var metadata = RuntimeAssetBundlesInfo.Parse(content);
                        Owner.AssetBundlesInfo = metadata;
                        //Save info to local folder
                        saveRuntimeInfoToLocal(remoteHash, content);

                        progressStatus = "Download of metadata is done";
                        needUpdate = false;
                    }
                    finally
                    {
                        m_remoteDownload.Dispose();
                        m_remoteDownload = null;
                        m_remoteDownloadInit = false;
                    }
                }

                Owner.SetProgress(AssetBundlesRuntimeInfoFileName, AssetBundlesManagerOperation.SourceType.Remote, progress, 0, progressStatus);
            }
            return needUpdate;
        }

        private bool updateDisk()
        {
            try
            {
                // Reads the cached JSON written by saveRuntimeInfoToLocal and reports it as Cached
                // with progress 1.
                string jsonPath = System.IO.Path.Combine(PersistentDataPath.persistentDataPath, "RuntimeAssetBundlesInfo.json");
                var content = System.IO.File.ReadAllText(jsonPath);
                var metadata = RuntimeAssetBundlesInfo.Parse(content);
                Owner.AssetBundlesInfo = metadata;
                Owner.SetProgress(AssetBundlesRuntimeInfoFileName, Operations.AssetBundlesManagerOperation.SourceType.Cached, 1, 0, "Download of metadata is done");
                return false;
            }
            catch (Exception )
            {
                // Any read or parse failure switches to downloading and keeps the operation being
                // polled.
                state = StateT.DownloadInfoRemote;
            }

            return true;
        }

        private string getLocalHash()
        {
            // The hash file sits next to the cached JSON, with the .hash suffix added to its name.
            string hashPath = System.IO.Path.Combine(PersistentDataPath.persistentDataPath, "RuntimeAssetBundlesInfo.json") + HashPostfix;
            try
            {
                if (System.IO.File.Exists(hashPath))
                {
                    return System.IO.File.ReadAllText(hashPath);
                }
                else
                {
                    return null;
                }
            }
            catch (System.Exception e)
            {
                Log.e("getLocalHash {0}", e);
                return null;
            }
        }

        /// <summary>
        /// Errors are logged and not rethrown, because Owner.AssetBundlesInfo is already set by
        /// then; the JSON is written before its hash.
        /// </summary>
        private void saveRuntimeInfoToLocal(string hash, string content)
        {
            try
            {
                string jsonPath = System.IO.Path.Combine(PersistentDataPath.persistentDataPath, "RuntimeAssetBundlesInfo.json");
                System.IO.File.WriteAllText(jsonPath, content);
                string hashPath = jsonPath + HashPostfix;
                System.IO.File.WriteAllText(hashPath, hash);
            }
            catch (System.Exception e)
            {
                Log.e("saveRuntimeInfoToLocal {0}", e);
            }
        }

        public override bool IsDone
        {
            get
            {
                // Done once any source has set the info on the owner.
                return Owner.AssetBundlesInfo != null;
            }
        }

        enum StateT
        {
            DownloadHash,
            DownloadInfoDisk,
            DownloadInfoRemote
        }
    }
}
