/*
 * Global debug flag whose setter logs the value and raises OnDebugChanged only when the value
 * actually changes.
 */
using UnityEngine;

namespace Visual
{
	public static class Settings
	{
		private static bool debug;

		public delegate void OnChanged();
		public static event OnChanged OnDebugChanged;

		public static bool Debug
		{
			get { return debug; }
			set
			{
				if (debug != value)
				{
					debug = value;
					Log.d("NEW DEBUG: {0}", debug);
					if (OnDebugChanged != null)
						OnDebugChanged();
				}
			}
		}
	}
}
