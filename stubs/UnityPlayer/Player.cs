// Stand-in for the Unity player (the host program, not rebuilt): it loads the game's scripts assembly,
// opens the named (empty) scene with the components that a scene would hold (its shipped prefab, and the objects
// every scene holds, to each scene the game opens), calls every [RuntimeInitializeOnLoadMethod], and steps the
// engine stand-in's player loop until it is told to stop, taking the user's commands from standard input (Commands).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityPlayer
{
	public class Player
	{
		public string ScenePath = "Assets/Scenes/startup.unity";
		public List<string> Components = new List<string>();
		public List<string> SceneObjects = new List<string>();
		public int Frames = -1;
		public float Seconds = -1f;
		public float FrameTime = 1f / 60f;
		public bool RealTime = true;

		/// <summary>Reads the host's own options; whatever else is on the line stays for the game to read.</summary>
		public static Player FromArgs(string[] args)
		{
			Player p = new Player();
			for (int i = 0; i < args.Length; i++)
			{
				string next = i + 1 < args.Length ? args[i + 1] : null;
				switch (args[i])
				{
					case "--scene": p.ScenePath = next; i++; break;
					case "--component": p.Components.Add(next); i++; break;
					case "--scene-object": p.SceneObjects.Add(next); i++; break;
					case "--frames": p.Frames = int.Parse(next); i++; break;
					case "--seconds": p.Seconds = float.Parse(next, System.Globalization.CultureInfo.InvariantCulture); i++; break;
				}
			}
			return p;
		}

		public static Assembly[] GameAssemblies()
		{
			Assembly client = Assembly.Load("Client");
			return new[] { Assembly.Load("Shared"), client };
		}

		static void CallInitializers(Assembly[] assemblies, params RuntimeInitializeLoadType[] types)
		{
			foreach (Assembly a in assemblies)
			{
				Type[] all;
				try
				{
					all = a.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					all = e.Types.Where(t => t != null).ToArray();
				}
				foreach (Type t in all)
					foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						RuntimeInitializeOnLoadMethodAttribute attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
						if (attr == null || !types.Contains(attr.loadType))
							continue;
						// As the engine does, an exception of a script is logged and the player goes on.
						try
						{
							m.Invoke(null, null);
						}
						catch (TargetInvocationException e)
						{
							UnityEngine.Debug.LogException(e.InnerException);
						}
					}
			}
		}

		public static Type FindType(Assembly[] assemblies, string name)
		{
			foreach (Assembly a in assemblies)
			{
				Type t = a.GetType(name) ?? a.GetTypes().FirstOrDefault(x => (x.Name == name || x.FullName == name) && typeof(Component).IsAssignableFrom(x));
				if (t != null)
					return t;
			}
			throw new ArgumentException("No component type " + name);
		}

		/// <summary>Makes in a scene each object that every scene holds, given as NAME:TYPE,TYPE... (the scenes are not written).</summary>
		void AddSceneObjects(Assembly[] assemblies, Scene scene)
		{
			Assembly[] all = assemblies.Concat(new[] { typeof(GameObject).Assembly }).ToArray();
			foreach (string spec in SceneObjects)
			{
				string[] parts = spec.Split(':');
				GameObject go = new GameObject(parts[0], parts[1].Split(',').Select(n => FindType(all, n)).ToArray());
				SceneManager.MoveGameObjectToScene(go, scene);
			}
		}

		/// <summary>
		/// Puts into a scene the objects it holds: scenes are not written, so a scene's root UI panel with its
		/// windows ships as a plain prefab beside the scene's path (Assets/Scenes/NAME.prefab); a line "---"
		/// starts another root object of the scene (e.g. its UI camera).
		/// </summary>
		public static void AddScenePrefab(Scene scene)
		{
			string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), System.IO.Path.ChangeExtension(scene.path, ".prefab"));
			if (System.IO.File.Exists(file))
				foreach (string root in System.Text.RegularExpressions.Regex.Split(System.IO.File.ReadAllText(file), @"^---\s*$", System.Text.RegularExpressions.RegexOptions.Multiline))
					SceneManager.MoveGameObjectToScene(PlainPrefab.Read(root, false), scene);
		}

		/// <summary>
		/// The named components stand on one object, filled as a scene holds them (Client.PrefabPlaceholder), and
		/// wake together once all are on it; a component the scene's prefab holds is the scene's own.
		/// </summary>
		void AddComponents(Assembly[] assemblies)
		{
			GameObject held = null;
			foreach (string name in Components)
			{
				Type type = FindType(assemblies.Append(typeof(GameObject).Assembly).ToArray(), name);
				held = held ?? (UnityEngine.Object.FindObjectOfType(type) as Component)?.gameObject ?? new GameObject(type.Name);
				held.SetActive(false);
				Client.PrefabPlaceholder.Add(held, type);
			}
			held?.SetActive(true);
		}

		/// <summary>Opens the scene as the engine does before the first frame.</summary>
		public void Boot()
		{
			Assembly[] assemblies = GameAssemblies();
			CallInitializers(assemblies, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen);
			SceneManager.SetActiveScenePath(ScenePath);
			// The scene's objects are there for the BeforeSceneLoad initializers and wake after them, as the engine loads a scene.
			EngineLoop.LoadScene(() =>
			{
				AddScenePrefab(SceneManager.GetActiveScene());
				AddSceneObjects(assemblies, SceneManager.GetActiveScene());
				AddComponents(assemblies);
			});
			SceneManager.sceneLoaded += (scene, mode) =>
			{
				AddScenePrefab(scene);
				AddSceneObjects(assemblies, scene);
				// The opened scene loaded again (by its build index, 0) holds what it held at the start.
				if (scene.buildIndex == 0)
					AddComponents(assemblies);
			};
			CallInitializers(assemblies, RuntimeInitializeLoadType.BeforeSceneLoad);
			EngineLoop.WakeScene();
			CallInitializers(assemblies, RuntimeInitializeLoadType.AfterSceneLoad);
		}

		/// <summary>Steps the player loop until the frame or time limit, or Application.Quit; the commands piped
		/// in on standard input are taken between two frames.</summary>
		public int Run()
		{
			Commands commands = Console.IsInputRedirected ? new Commands(Console.In) : null;
			Stopwatch clock = Stopwatch.StartNew();
			double last = 0;
			int frames = 0;
			while (!EngineLoop.QuitRequested)
			{
				if (Frames >= 0 && frames >= Frames)
					break;
				if (Seconds >= 0 && clock.Elapsed.TotalSeconds >= Seconds)
					break;
				double now = clock.Elapsed.TotalSeconds;
				float dt = RealTime ? (float)Math.Max(now - last, 0.0) : FrameTime;
				if (frames == 0 && RealTime)
					dt = FrameTime;
				last = now;
				commands?.Take();
				EngineLoop.Step(dt);
				frames++;
				if (RealTime)
				{
					double sleep = FrameTime - (clock.Elapsed.TotalSeconds - now);
					if (sleep > 0)
						Thread.Sleep(TimeSpan.FromSeconds(sleep));
				}
			}
			if (!EngineLoop.QuitRequested)
				Application.Quit();
			Console.Out.WriteLine("UnityPlayer: stopped after " + frames + " frames");
			return Environment.ExitCode;
		}

		public static int Main(string[] args)
		{
			Player player = FromArgs(args);
			player.Boot();
			return player.Run();
		}
	}
}
