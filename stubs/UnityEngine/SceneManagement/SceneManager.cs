// Stand-in for the Unity engine (not rebuilt): scenes are named and empty; loading one destroys the
// objects of the last one that were not kept with DontDestroyOnLoad.
using System;
using System.IO;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single = 0,
		Additive = 1
	}

	public struct Scene
	{
		internal string m_Path;
		internal int m_BuildIndex;

		public string path
		{
			get { return m_Path ?? ""; }
		}

		public string name
		{
			get { return Path.GetFileNameWithoutExtension(path); }
		}

		public int buildIndex
		{
			get { return m_BuildIndex; }
		}

		public bool isLoaded
		{
			get { return m_Path != null; }
		}

		public bool IsValid()
		{
			return m_Path != null;
		}
	}

	public static partial class SceneManager
	{
		static Scene s_Active = new Scene { m_Path = "Assets/Scenes/Main.unity" };

		public static event Action<Scene, LoadSceneMode> sceneLoaded;
		public static event Action<Scene> sceneUnloaded;
		public static event Action<Scene, Scene> activeSceneChanged;

		public static int sceneCount
		{
			get { return 1; }
		}

		public static Scene GetActiveScene()
		{
			return s_Active;
		}

		/// <summary>Sets the active scene by path or name, as the host does before the first frame.</summary>
		public static void SetActiveScenePath(string path)
		{
			Scene old = s_Active;
			s_Active = new Scene { m_Path = path.EndsWith(".unity") ? path : path + ".unity" };
			activeSceneChanged?.Invoke(old, s_Active);
		}

		public static void LoadScene(string sceneName)
		{
			LoadScene(sceneName, LoadSceneMode.Single);
		}

		public static void LoadScene(string sceneName, LoadSceneMode mode)
		{
			Scene old = s_Active;
			if (mode == LoadSceneMode.Single)
			{
				EngineLoop.UnloadScene();
				sceneUnloaded?.Invoke(old);
			}
			string path = sceneName.Contains("/") ? sceneName : Path.GetDirectoryName(old.path).Replace('\\', '/') + "/" + sceneName;
			SetActiveScenePath(path);
			Time.LevelLoaded();
			sceneLoaded?.Invoke(s_Active, mode);
		}

		public static void LoadScene(int sceneBuildIndex)
		{
			LoadScene("Scene" + sceneBuildIndex);
		}

		public static AsyncOperation LoadSceneAsync(string sceneName)
		{
			return LoadSceneAsync(sceneName, LoadSceneMode.Single);
		}

		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
		{
			LoadScene(sceneName, mode);
			AsyncOperation op = new AsyncOperation();
			op.SetDone();
			return op;
		}
	}
}
