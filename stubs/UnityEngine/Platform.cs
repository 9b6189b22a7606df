// Stand-in for the Unity engine (not rebuilt): the device as the scripts see it. A fixed screen, no
// keys down, the mouse at rest; SystemInfo answers from the machine.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
	public static partial class Screen
	{
		public static int width { get; internal set; } = 1280;
		public static int height { get; internal set; } = 720;
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static partial class QualitySettings
	{
		public static int vSyncCount { get; set; } = 1;
	}

	public static partial class Handheld
	{
		public static void Vibrate()
		{
		}
	}

	public static partial class SystemInfo
	{
		static string s_DeviceUniqueIdentifier;

		/// <summary>A hash of the machine's id, the same on every run on this machine.</summary>
		public static string deviceUniqueIdentifier
		{
			get
			{
				if (s_DeviceUniqueIdentifier == null)
				{
					string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName + Environment.UserName;
					s_DeviceUniqueIdentifier = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
				}
				return s_DeviceUniqueIdentifier;
			}
		}

		public static string deviceModel
		{
			get { return Environment.OSVersion.VersionString; }
		}

		public static bool SupportsRenderTextureFormat(RenderTextureFormat format)
		{
			return true;
		}
	}

	/// <summary>No keyboard, mouse or touch reaches the stand-in: no key is down and the mouse stays where it is.</summary>
	public static partial class Input
	{
		public static Vector3 mousePosition
		{
			get { return Vector3.zero; }
		}

		public static bool GetKey(KeyCode key)
		{
			return false;
		}

		public static bool GetKeyDown(KeyCode key)
		{
			return false;
		}

		public static bool GetKeyUp(KeyCode key)
		{
			return false;
		}

		public static bool GetMouseButton(int button)
		{
			return false;
		}
	}

	public enum KeyCode
	{
		None = 0,
		Space = 32,
		Alpha0 = 48,
		Alpha1 = 49,
		Alpha2 = 50,
		Alpha3 = 51,
		Alpha4 = 52,
		Alpha5 = 53,
		Alpha6 = 54,
		Alpha7 = 55,
		Alpha8 = 56,
		Alpha9 = 57,
		A = 97,
		D = 100,
		Q = 113,
		R = 114,
		S = 115,
		W = 119,
		UpArrow = 273,
		DownArrow = 274,
		RightArrow = 275,
		LeftArrow = 276,
		LeftControl = 306
	}
}
