/*
 * Top-level runtime bundle description read from JSON with JsonUtility: a version string, the ball
 * index, the bundle sizes and the asset index.
 */
using System;


using UnityEngine;
namespace AssetBundles.Runtime
{
    [Serializable]
    public class RuntimeAssetBundlesInfo
    {
		public const string FILE_NAME = "RuntimeAssetBundlesInfo.json";

        public string Version;
        public BundleBallIndex BallsIndex;
        public Sizes Sizes;
        public AssetsIndex Index;


        public static RuntimeAssetBundlesInfo Parse(string json)
        {
            return JsonUtility.FromJson<RuntimeAssetBundlesInfo>(json);
        }
    }
}
