// Stand-in for the Unity engine (not rebuilt): Time, advanced by the player loop each frame.
using System.Diagnostics;

namespace UnityEngine
{
	public static partial class Time
	{
		static readonly Stopwatch s_Clock = Stopwatch.StartNew();
		static float s_TimeScale = 1f;

		public static float deltaTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		/// <summary>
		/// Unity smooths smoothDeltaTime over recent frames and steps fixedTime in fixedDeltaTime
		/// increments, but here they just echo deltaTime and time.
		/// </summary>
		public static float smoothDeltaTime { get { return deltaTime; } }
		public static float time { get; private set; }
		public static float unscaledTime { get; private set; }
		public static float timeSinceLevelLoad { get { return time - s_LevelLoadTime; } }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float fixedTime { get { return time; } }
		public static float maximumDeltaTime { get; set; } = 0.3333333f;
		public static int frameCount { get; private set; }
		public static bool inFixedTimeStep { get; internal set; }
		static float s_LevelLoadTime;

		public static float timeScale
		{
			get { return s_TimeScale; }
			set { s_TimeScale = value < 0f ? 0f : value; }
		}

		public static float realtimeSinceStartup
		{
			get { return (float)s_Clock.Elapsed.TotalSeconds; }
		}

		internal static void BeginFrame(float dt)
		{
			unscaledDeltaTime = dt;
			deltaTime = System.Math.Min(dt, maximumDeltaTime) * s_TimeScale;
			unscaledTime += dt;
			time += deltaTime;
			frameCount++;
		}

		internal static void LevelLoaded()
		{
			s_LevelLoadTime = time;
		}

		internal static void Reset()
		{
			deltaTime = unscaledDeltaTime = time = unscaledTime = s_LevelLoadTime = 0f;
			frameCount = 0;
			s_TimeScale = 1f;
		}
	}
}
