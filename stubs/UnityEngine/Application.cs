// Stand-in for the Unity engine (not rebuilt): Application; Quit asks the host to stop its loop.
// The player runs as a standalone player of the machine's platform; its data is the Client's Assets
// folder (found upward from the program), and what it writes goes under UnityData beside the program.
using System;
using System.IO;

namespace UnityEngine
{
	public static partial class Application
	{
		static string s_DataPath;

		public static bool isEditor
		{
			get { return false; }
		}

		public static RuntimePlatform platform
		{
			get
			{
				if (OperatingSystem.IsWindows())
					return RuntimePlatform.WindowsPlayer;
				if (OperatingSystem.IsMacOS())
					return RuntimePlatform.OSXPlayer;
				return RuntimePlatform.LinuxPlayer;
			}
		}

		/// <summary>The Client's Assets folder: 001_Client/Assets in the first folder upward from the program or the working folder that holds 001_Client.</summary>
		public static string dataPath
		{
			get
			{
				if (s_DataPath == null)
				{
					foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
						for (DirectoryInfo d = new DirectoryInfo(start); d != null && s_DataPath == null; d = d.Parent)
							if (Directory.Exists(Path.Combine(d.FullName, "001_Client")))
								s_DataPath = Path.Combine(d.FullName, "001_Client", "Assets").Replace('\\', '/');
					if (s_DataPath == null)
						s_DataPath = Path.Combine(AppContext.BaseDirectory, "Assets").Replace('\\', '/');
				}
				return s_DataPath;
			}
		}

		public static string streamingAssetsPath
		{
			get { return dataPath + "/StreamingAssets"; }
		}

		internal static string standInDataPath
		{
			get { return Path.Combine(AppContext.BaseDirectory, "UnityData").Replace('\\', '/'); }
		}

		public static string persistentDataPath
		{
			get
			{
				string path = standInDataPath + "/Persistent";
				Directory.CreateDirectory(path);
				return path;
			}
		}

		/// <summary>The player's servers are reached on this machine, so the network always counts as reachable.</summary>
		public static NetworkReachability internetReachability
		{
			get { return NetworkReachability.ReachableViaLocalAreaNetwork; }
		}

		public static int targetFrameRate { get; set; } = -1;

		public static StackTraceLogType stackTraceLogType { get; set; } = StackTraceLogType.ScriptOnly;

		public static void OpenURL(string url)
		{
			Debug.Log("Application.OpenURL: " + url);
		}
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;

		public static bool isPlaying
		{
			get { return true; }
		}

		public static void Quit()
		{
			if (EngineLoop.QuitRequested)
				return;
			EngineLoop.Broadcast("OnApplicationQuit");
			PlayerPrefs.Save();
			EngineLoop.QuitRequested = true;
		}

		public static void Quit(int exitCode)
		{
			System.Environment.ExitCode = exitCode;
			Quit();
		}

		internal static void RaiseLog(string text, LogType type)
		{
			logMessageReceived?.Invoke(text, "", type);
		}
	}

	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13,
		LinuxEditor = 16
	}

	public enum NetworkReachability
	{
		NotReachable = 0,
		ReachableViaCarrierDataNetwork = 1,
		ReachableViaLocalAreaNetwork = 2
	}

	public enum StackTraceLogType
	{
		None = 0,
		ScriptOnly = 1,
		Full = 2
	}
}
