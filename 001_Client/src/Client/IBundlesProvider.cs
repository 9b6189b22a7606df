/*
 * Lets ResourceSystem load bundle balls, scenes and assets without knowing where bundles come
 * from, and report IsReady and LoadingProgress.
 */
using Client.Utils;
using UnityEngine;

namespace Client
{
	/// <summary>
	/// Where ResourceSystem gets bundle balls, scenes and the assets inside bundles from.
	/// </summary>
	public interface IBundlesProvider
	{
		bool IsReady { get; }
		string Version { get; }
		BundlesLoadingProgress LoadingProgress { get; }

		global::Utils.Operation LoadBundleBall(string bundleBall);
		bool IsBundleBallAvailable(string bundleBall);

		void LoadLevel(string levelName, bool additive = false);
		AsyncOperation LoadLevelAsync(string levelName, bool additive = false);
		void UnloadLevel(string levelName);

		/// <summary>
		/// LoadAsset returns the asset directly; LoadAssetAsync returns an operation instead.
		/// </summary>
		T LoadAsset<T>(string assetName) where T : UnityEngine.Object;
		ObjectLoadOperation<T> LoadAssetAsync<T>(string assetName) where T : UnityEngine.Object;
		T[] LoadAllAssets<T>(string dirPath) where T : UnityEngine.Object;
	}
}
