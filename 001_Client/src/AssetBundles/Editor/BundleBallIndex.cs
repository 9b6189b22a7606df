/*
 * Serializable data for named groups of asset bundles: each BundleBall lists its bundle names, and
 * BundleBallIndex holds the array of them.
 */
using System;
using System.Collections.Generic;

namespace AssetBundles.Editor
{
    [Serializable]
    public struct BundleBall
    {
        public string Name;
        public string[] AssetBundles;

        /// <summary>
        /// A linear scan with ordinal string equality; it returns false when the list is null.
        /// </summary>
        public bool ContainsBundle(string bundleName)
        {
            if (AssetBundles != null)
            {
                foreach (var s in AssetBundles)
                {
                    if (s == bundleName)
                        return true;
                }

                return false;
            }
            return false;
        }
    }


    [Serializable]
    public class BundleBallIndex
    {
        public BundleBall[] Balls;
        private Dictionary<string, BundleBall> ballsDict;
    }
}
