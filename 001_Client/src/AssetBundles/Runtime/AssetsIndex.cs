/*
 * Maps asset paths to the names of the bundles that contain them. Unity serializes the mapping as
 * an array, and a dictionary is built from it lazily on the first lookup.
 */
using System;
using System.Collections.Generic;

namespace AssetBundles.Runtime
{
    [Serializable]
    public class AssetsIndex
    {
        [System.NonSerialized]
        private Dictionary<string, string> assetsDict;

        [UnityEngine.SerializeField]
        private AssetToAssetBundleMapping[] mapping;

        /// <summary>
        /// Only the array is stored here; the dictionary is built from whichever array is present
        /// at the first lookup.
        /// </summary>
        public void Fill(AssetToAssetBundleMapping[] mapping)
        {
            this.mapping = mapping;
        }

        public string AssetBundleContainingAsset(string asset)
        {
            if (assetsDict == null)
            {
                fillAssetsDict();
            }
            string bundle;
            assetsDict.TryGetValue(asset, out bundle);
            // Returns null when the asset is not listed.
            return bundle;
        }

        public AssetToAssetBundleMapping[] Mapping
        {
            get
            {
                return mapping;
            }
        }

        private void fillAssetsDict()
        {
            assetsDict = new Dictionary<string, string>();
            foreach (var item in mapping)
            {
                // If an asset path appears twice, the bundle listed last wins.
                assetsDict[item.assetPath] = item.bundleName;
            }
        }
    }
}
