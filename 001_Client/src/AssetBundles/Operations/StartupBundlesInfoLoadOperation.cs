/*
 * Fetches the startup bundles info file from the local URL with a WWW started in the constructor,
 * and on each Update checks whether the fetch has finished. Once it has, a missing file and
 * unparsable text both leave an empty StartupAssetBundlesInfo on the owner, so the field is set
 * whatever the outcome. IsDone just tests that field.
 */
using UnityEngine;

using AssetBundles.Startup;

namespace AssetBundles.Operations
{
    class StartupBundlesInfoLoadOperation : AssetBundlesManagerOperation
    {
		protected WWW www;

		public StartupBundlesInfoLoadOperation(IAssetBundlesOwner owner) : base(owner, StartupAssetBundlesInfo.FILE_NAME)
		{
			
			www = new WWW(Owner.LocalURL(StartupAssetBundlesInfo.FILE_NAME));
		}

        public override bool Update()
        {
          
            if (www.isDone)
            {
                if(www.error != null)
                {
                    Debug.LogFormat ("No startup bundles in build");
                    // An empty info has no Bundles, so every later BundleAvailable check is false
                    // and bundles fall back to other sources.
                    Owner.StartupAssetBundlesInfo = new StartupAssetBundlesInfo();
                }
                else
                {
                    try
                    {
                        Owner.StartupAssetBundlesInfo = StartupAssetBundlesInfo.Parse(www.text);
                    }
                    catch(System.Exception e)
                    {
                        Debug.LogErrorFormat ("StartupBundlesInfoLoadOperation: {0}", e);
                        Owner.StartupAssetBundlesInfo = new StartupAssetBundlesInfo();
                    }
                }
            }
            // Returns false once the owner's info is set or the operation is cancelled.
            return !IsDone && !IsCancelled;
        }

        public override bool IsDone {
            get {
                return Owner.StartupAssetBundlesInfo != null;
            }
        }

       
    }
}
