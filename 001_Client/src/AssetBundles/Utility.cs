/*
 * Maps the running platform to the folder name used for its asset bundles; platforms not in the
 * list, such as the editor, give null.
 */
using UnityEngine;

namespace AssetBundles
{
	public class Utility
	{
		public static string GetPlatformName()
		{
			return GetPlatformForAssetBundles(Application.platform);
		}

		public static string AssetBundlesFolderPath
		{
			get
			{
				return "AssetBundles";
			}
		}

		private static string GetPlatformForAssetBundles (RuntimePlatform platform)
		{
			switch(platform)
			{
				case RuntimePlatform.Android:
					return "Android";
				case RuntimePlatform.IPhonePlayer:
					return "iOS";
				case RuntimePlatform.WindowsPlayer:
					return "Windows";
				case RuntimePlatform.OSXPlayer:
					return "OSX";
				case RuntimePlatform.LinuxPlayer:
					return "Linux";
				default:
					return null;
			}
		}
	}
}
