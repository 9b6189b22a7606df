/*
 * Holds two separate static tables that map UInt16 ids to resource names, one general and one for
 * GUI, each filled by its own Init method and read through its own count and lookup pair.
 */
using System;
using System.Collections.Generic;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		/// <summary>
		/// Helper class provide resources tables
		/// </summary>
		public static class ResourcesHelper
		{
			public const UInt16 ID_NONE = 0;
			private static Dictionary<UInt16, string> mResourceNames;
			private static Dictionary<UInt16, string> mGuiResourceNames;

			public static void InitResources(Dictionary<UInt16, string> names)
			{
				mResourceNames = names;
			}

			public static void InitGuiResources(Dictionary<UInt16, string> names)
			{
				mGuiResourceNames = names;
			}

			public static int GetResourcesCount()
			{
				return (mResourceNames == null) ? 0 : mResourceNames.Count;
			}

			public static int GetGuiResourcesCount()
			{
				return (mGuiResourceNames == null) ? 0 : mGuiResourceNames.Count;
			}

			public static string GetResource(UInt16 id)
			{
				if (mResourceNames == null || id == ID_NONE)
				{
					return string.Empty;
				}

				string result;
				// For an id missing from a set table, TryGetValue leaves result null, unlike the
				// empty string for id 0 or no table.
				mResourceNames.TryGetValue(id, out result);
				return result;
			}

			public static string GetGuiResource(UInt16 id)
			{
				if (mGuiResourceNames == null || id == ID_NONE)
				{
					return string.Empty;
				}

				string result;
				// Follows the same null and empty rules as GetResource, using the GUI table.
				mGuiResourceNames.TryGetValue(id, out result);
				return result;
			}
		}
	}
}
