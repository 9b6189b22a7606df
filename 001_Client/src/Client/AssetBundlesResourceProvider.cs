/*
 * Adapts an AssetBundlesManager to the bundle, level and asset provider interfaces. Bundle and
 * asset members forward to the manager. Scenes load and unload through SceneManager, and
 * LoadAllAssets finds its assets by scanning the manager's asset index.
 */
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using Client.Utils;
using UnityEngine;

using Utils = global :: Utils;

namespace Client
{
	public class AssetBundlesResourceProvider : IBundlesProvider
	{
		AssetBundles.AssetBundlesManager assetBundlesManager;
		public AssetBundlesResourceProvider(AssetBundles.AssetBundlesManager bundles)
		{
			assetBundlesManager = bundles;
		}



		#region IBundlesProvider implementation

		public string Version
		{
			get
			{
				return assetBundlesManager.AssetBundlesInfo.Version;
			}
		}

		public bool IsReady 
		{
			get 
			{
				return assetBundlesManager.IsReady;
			}
		}

		public BundlesLoadingProgress LoadingProgress 
		{
			get {
				return assetBundlesManager.LoadingProgress;
			}
		}
		public string[] AllBundleNames {
			get {
				// Bundle names come from the manager's loaded manifest.
				return assetBundlesManager.Manifest.GetAllAssetBundles ();
			}
		}



		public global :: Utils.Operation LoadBundleBall (string bundleBall)
		{
			return assetBundlesManager.LoadBundleBall (bundleBall);
		}
		public bool IsBundleBallAvailable(string bundleBall)
		{
			return assetBundlesManager.IsBundleBallAvailable (bundleBall);
		}




		#endregion

		#region ILevelProvider implementation


		/// <summary>
		/// Without additive, LoadScene replaces the scenes that are open; with additive, the new
		/// scene is added alongside them.
		/// </summary>
		public void LoadLevel (string levelName, bool additive = false)
		{
			if (additive == false) {
				SceneManager.LoadScene (levelName);
			} else {
				SceneManager.LoadScene (levelName, LoadSceneMode.Additive);
			}
		}

		/// <summary>
		/// Returns Unity's AsyncOperation so the caller can wait on the scene load or watch its
		/// progress.
		/// </summary>
		public AsyncOperation LoadLevelAsync (string levelName, bool additive = false)
		{
			if (additive == false) {
				return SceneManager.LoadSceneAsync (levelName);
			} else {
				return SceneManager.LoadSceneAsync (levelName, LoadSceneMode.Additive);
			}

		}

		public void UnloadLevel (string levelName)
		{
			SceneManager.UnloadScene (levelName);
		}

		#endregion

		#region IAssetProvider implementation

		public T LoadAsset<T>(string assetName) where T : UnityEngine.Object
		{
			
			return assetBundlesManager.LoadAsset<T> (assetName);
		}

		public ObjectLoadOperation<T> LoadAssetAsync<T>(string assetName) where T : UnityEngine.Object
		{
			
			return assetBundlesManager.LoadAssetAsync<T> (assetName);
		}




		/// <summary>
		/// Loads, synchronously and one at a time, every mapped asset whose path starts with
		/// dirPath, and drops any that come back null. The match is a plain prefix test, so "Ui"
		/// also matches paths under "UiOld/".
		/// </summary>
		public T[] LoadAllAssets<T> (string dirPath) where T : UnityEngine.Object
		{
			var resList = new List<T> ();
			foreach (var assetRef in assetBundlesManager.AssetBundlesInfo.Index.Mapping) {
				if (assetRef.assetPath.StartsWith (dirPath)) {
					var obj = LoadAsset<T> (assetRef.assetPath);
					if (obj != null) {
						resList.Add (obj);
					}
				}
			}

			return resList.ToArray ();
		}

		#endregion
	}

}
