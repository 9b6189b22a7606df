/*
 * Fetches the platform's AssetBundleManifest through WWW and hands it to the owner, retrying until
 * it succeeds. Update starts a request from Owner.RelativeURL(Name) when none is active and more
 * than DOWNLOAD_TRY_DELAY seconds have passed since the last attempt. It reports progress on every
 * poll while a request exists. On an error, or a finished download with no manifest, it disposes
 * the request so a later poll retries. Setting Owner.Manifest ends the operation and makes the
 * owner queue its next loads.
 */
using UnityEngine;
using System;

namespace AssetBundles.Operations
{
    internal class AssetBundleManifestLoadOperation : AssetBundlesManagerOperation
    {
        protected WWW m_remoteDownload;
        private bool m_remoteDownloadInit = false;
        private float m_lastDownloadTryTime;

        public AssetBundleManifestLoadOperation(IAssetBundlesOwner owner, string assetBundleName)
            : base(owner, assetBundleName)
        {
        }

        public override bool Update()
        {
            var needUpdate = true;

            // m_lastDownloadTryTime starts at 0, so the first request waits until Time.time passes
            // 1 second; after that, retries start no more than once per second.
            if (!m_remoteDownloadInit && Time.time - m_lastDownloadTryTime > DOWNLOAD_TRY_DELAY)
            {
                m_remoteDownload = new WWW(Owner.RelativeURL(Name));
                m_remoteDownloadInit = true;
                m_lastDownloadTryTime = Time.time;
            }

            if (m_remoteDownload != null)
            {
                string progressStatus = "Downloading manifest";
                float progress = m_remoteDownload.progress;
                
                if (m_remoteDownload.error != null)
                {
					progressStatus = String.Format("Download of manifest failed: {0} from url: {1}", m_remoteDownload.error, m_remoteDownload.url);
					Log.e(progressStatus);
					
                    m_remoteDownload.Dispose();
                    m_remoteDownload = null;
                    m_remoteDownloadInit = false;
                }
                else if (m_remoteDownload.isDone)
                {
                    AssetBundle metadataBundle = m_remoteDownload.assetBundle;
                    if (metadataBundle != null)
                    {
                        var manifest = metadataBundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest");
                        if (manifest != null)
                        {
                            progressStatus = "Downloading manifest is done";
                            Owner.Manifest = manifest;
                            needUpdate = false;
                        }
                    }
                    
                    m_remoteDownload.Dispose();
                    m_remoteDownload = null;
                    m_remoteDownloadInit = false;
                }

                Owner.SetProgress(Name, AssetBundlesManagerOperation.SourceType.Remote, progress, 0, progressStatus);
            }

            // true keeps the manager polling; it becomes false once the manifest is set or the
            // operation is cancelled.
            return needUpdate && !IsCancelled;
        }

        public override bool IsDone
        {
            get
            {
                return Owner.Manifest != null;
            }
        }

    }
}
