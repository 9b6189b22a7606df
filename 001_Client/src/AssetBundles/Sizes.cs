/*
 * Stores bundle sizes by name. Unity serializes the array form, and the serialization callbacks
 * copy between the array and a dictionary in each direction.
 */
using System.Collections.Generic;
using SerializeField = UnityEngine.SerializeField;
using System;

namespace AssetBundles
{
    [System.Serializable]
	public class Sizes : UnityEngine.ISerializationCallbackReceiver
	{
		[Serializable]
		public struct BundleInfo
		{
			public string Name;
			public ulong Size;
		}

		Dictionary<string, BundleInfo> bundles;


        [SerializeField]
		private BundleInfo[] bundlesList;

		#region ISerializationCallbackReceiver implementation

		void UnityEngine.ISerializationCallbackReceiver.OnAfterDeserialize ()
		{
			bundles = new Dictionary<string, BundleInfo> ();
			for (int i = 0, size = bundlesList.Length; i < size; i++) {
				var info = bundlesList [i];
				// If a name appears twice, the later entry wins.
				bundles [info.Name] = info;
			}
		}

		void UnityEngine.ISerializationCallbackReceiver.OnBeforeSerialize ()
		{
            
			// The array is rebuilt from the dictionary, so it holds exactly one entry per name.
			bundlesList = new BundleInfo[bundles.Count];
			int i = 0;
            foreach (var pair in bundles)
            {
                bundlesList[i++] = pair.Value;
            }
		}
				#endregion

		/// <summary>
		/// An unknown key returns a default BundleInfo with a null Name and Size 0.
		/// </summary>
		public BundleInfo GetBundleInfo(string key)
		{
			BundleInfo info;
			bundles.TryGetValue (key, out info);
			return info;
		}
	}
}
