/*
 * Lists the bundles shipped with the build together with their hashes, and reads and writes this
 * list as JSON. Lookups go through a name map that is built lazily the first time one is needed.
 * BundleAvailable is true only when the bundle is listed and its stored hash string equals the one
 * given.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
namespace AssetBundles.Startup
{
    [Serializable]
    public class StartupAssetBundlesInfo
    {
        [Serializable]
        public struct BundleInfo
        {
            public string BundleName;
            public string Hash;
        }
		public const string FILE_NAME = "StartupAssetBundlesInfo.json";
        

        public BundleInfo[] Bundles;


        /// <summary>
        /// This field is private and not marked for serialization, so JsonUtility leaves it out and
        /// it is rebuilt after parsing.
        /// </summary>
        private Dictionary<string, BundleInfo> bundlesMap;


        private void init()
        {
            bundlesMap = new Dictionary<string, BundleInfo>();

            // A null Bundles array, for example from an empty info, gives an empty map.
            if (Bundles != null)
            {
                foreach (var b in Bundles)
                {
                    bundlesMap[b.BundleName] = b;
                }
            }
        }



        public BundleInfo InfoForBundle(string bundleName)
        {
            if (bundlesMap == null)
            {
                init();
            }
            // When the name is missing, TryGetValue leaves a default struct whose BundleName is
            // null, so the check in BundleAvailable fails.
            var info = new BundleInfo();
            bundlesMap.TryGetValue(bundleName, out info);

            return info;
        }

        public bool BundleAvailable(string bundleName, string hash)
        {
            var info = InfoForBundle(bundleName);
			Debug.LogFormat ("CHECK BUNDLE AVAILABLE {0} | startup bundle hash {1} manifest hash {2} result {3}", bundleName, info.Hash, hash, info.BundleName == bundleName && info.Hash == hash);
            return info.BundleName == bundleName && info.Hash == hash;
        }

        public void Save(string path)
        {
            
            // Writes the public Bundles array as JSON, replacing any existing file at that path.
            File.WriteAllText(path, JsonUtility.ToJson(this));
        }

        public static StartupAssetBundlesInfo Parse(string content)
        {
            return JsonUtility.FromJson<StartupAssetBundlesInfo>(content);
        }
    }
}
