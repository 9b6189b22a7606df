// Stand-in for the Unity engine (not rebuilt): Application; Quit asks the host to stop its loop.
namespace UnityEngine
{
	public static partial class Application
	{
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
}
