// Stand-in for the Unity engine (not rebuilt): scenes are named and empty; the build's scenes are the one the
// player opened first (build index 0). The loaded scenes are kept in a list; every GameObject belongs to one
// (the active scene when it was made, or DontDestroyOnLoad). Loading a scene singly unloads the others,
// destroying their objects; loading it additively keeps them. A level loaded singly sends the MonoBehaviour
// message OnLevelWasLoaded on the next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single = 0,
		Additive = 1
	}

	public struct Scene : IEquatable<Scene>
	{
		internal string m_Path;
		internal int m_Handle;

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
			get { return SceneManager.s_BuildScenes.IndexOf(path); }
		}

		public bool isLoaded
		{
			get { return SceneManager.s_Loaded.Contains(this); }
		}

		public bool IsValid()
		{
			return m_Handle != 0;
		}

		public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
		public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
		public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
		public override bool Equals(object other) { return other is Scene && Equals((Scene)other); }
		public override int GetHashCode() { return m_Handle; }
	}

	public static partial class SceneManager
	{
		static int s_NextHandle = 1;
		internal static readonly List<Scene> s_Loaded = new List<Scene>();
		static Scene s_Active;
		internal static readonly Scene s_DontDestroyOnLoad = new Scene { m_Path = "DontDestroyOnLoad", m_Handle = -1 };
		// The build's scenes: the one the player opened first, at index 0.
		internal static readonly List<string> s_BuildScenes = new List<string>();

		public static event Action<Scene, LoadSceneMode> sceneLoaded;
		public static event Action<Scene> sceneUnloaded;
		public static event Action<Scene, Scene> activeSceneChanged;

		public static int sceneCount
		{
			get { return s_Loaded.Count; }
		}

		public static Scene GetActiveScene()
		{
			return s_Active;
		}

		static Scene Open(string path)
		{
			Scene scene = new Scene { m_Path = path.EndsWith(".unity") ? path : path + ".unity", m_Handle = s_NextHandle++ };
			s_Loaded.Add(scene);
			return scene;
		}

		/// <summary>Opens the first scene by path or name and makes it active, as the host does before the first frame.</summary>
		public static void SetActiveScenePath(string path)
		{
			Scene scene = Open(path);
			if (s_BuildScenes.Count == 0)
				s_BuildScenes.Add(scene.path);
			SetActiveScene(scene);
		}

		public static bool SetActiveScene(Scene scene)
		{
			if (!scene.isLoaded)
				return false;
			Scene old = s_Active;
			s_Active = scene;
			activeSceneChanged?.Invoke(old, s_Active);
			return true;
		}

		public static Scene GetSceneByName(string name)
		{
			return s_Loaded.FirstOrDefault(s => s.name == name || s.path == name);
		}

		public static void MoveGameObjectToScene(GameObject go, Scene scene)
		{
			go.transform.root.gameObject.m_Scene = scene;
		}

		public static void LoadScene(string sceneName)
		{
			LoadScene(sceneName, LoadSceneMode.Single);
		}

		public static void LoadScene(string sceneName, LoadSceneMode mode)
		{
			if (mode == LoadSceneMode.Single)
				foreach (Scene s in s_Loaded.ToArray())
					Unload(s);
			string folder = s_Active.IsValid() ? Path.GetDirectoryName(s_Active.path).Replace('\\', '/') : "Assets/Scenes";
			Scene scene = Open(sceneName.Contains("/") ? sceneName : folder + "/" + sceneName);
			if (mode == LoadSceneMode.Single || !s_Active.IsValid())
			{
				SetActiveScene(scene);
				Time.LevelLoaded();
			}
			if (mode == LoadSceneMode.Single)
				EngineLoop.LevelLoaded(scene.buildIndex);
			sceneLoaded?.Invoke(scene, mode);
		}

		public static void LoadScene(int sceneBuildIndex)
		{
			if (sceneBuildIndex < 0 || sceneBuildIndex >= s_BuildScenes.Count)
			{
				Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings");
				return;
			}
			LoadScene(s_BuildScenes[sceneBuildIndex]);
		}

		public static AsyncOperation LoadSceneAsync(string sceneName)
		{
			return LoadSceneAsync(sceneName, LoadSceneMode.Single);
		}

		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
		{
			AsyncOperation op = new AsyncOperation();
			EngineLoop.LoadSceneLater(() =>
			{
				LoadScene(sceneName, mode);
				op.SetDone();
			});
			return op;
		}

		public static bool UnloadScene(string sceneName)
		{
			Scene scene = GetSceneByName(sceneName);
			if (!scene.IsValid())
				return false;
			Unload(scene);
			return true;
		}

		static void Unload(Scene scene)
		{
			EngineLoop.UnloadScene(scene);
			s_Loaded.Remove(scene);
			if (s_Active == scene)
				s_Active = s_Loaded.FirstOrDefault();
			sceneUnloaded?.Invoke(scene);
		}

		internal static void Reset()
		{
			s_Loaded.Clear();
			s_BuildScenes.Clear();
			s_Active = new Scene();
			sceneLoaded = null;
			sceneUnloaded = null;
			activeSceneChanged = null;
		}
	}
}
