// Stand-in for the Unity engine (not rebuilt): the player loop. It keeps the live GameObjects, sends the
// MonoBehaviour messages (Awake, OnEnable, OnLevelWasLoaded, Start, FixedUpdate, Update, LateUpdate, OnGUI,
// OnDisable, OnDestroy) found by reflection, runs coroutines and Invoke timers, updates the animators, and destroys
// objects at the end of a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class EngineLoop
	{
		class State
		{
			public bool Awoken;
			public bool Started;
			public bool Enabled;
		}

		class Routine
		{
			public MonoBehaviour Owner;
			public Coroutine Handle;
			public Stack<IEnumerator> Stack = new Stack<IEnumerator>();
			public object Waiting;
			public float ResumeAt;
			public bool Done;
		}

		class Timer
		{
			public MonoBehaviour Owner;
			public string Method;
			public float At;
			public float Repeat;
		}

		const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		static readonly List<GameObject> s_GameObjects = new List<GameObject>();
		static readonly Dictionary<Component, State> s_States = new Dictionary<Component, State>();
		static readonly List<Routine> s_Routines = new List<Routine>();
		static readonly List<Timer> s_Timers = new List<Timer>();
		static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
		static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
		static readonly Queue<int> s_LoadedLevels = new Queue<int>();
		static readonly Queue<Action> s_SceneLoads = new Queue<Action>();
		static float s_FixedAccumulator;
		static readonly List<GameObject> s_Loading = new List<GameObject>();
		static bool s_LoadingScene;

		/// <summary>Set by Application.Quit; the host stops stepping once it is set.</summary>
		public static bool QuitRequested { get; internal set; }

		internal static IEnumerable<GameObject> AllGameObjects()
		{
			return s_GameObjects.Where(g => !g.m_Destroyed).ToArray();
		}

		internal static void Register(GameObject go)
		{
			s_GameObjects.Add(go);
			if (s_LoadingScene)
				s_Loading.Add(go);
		}

		/// <summary>
		/// Makes the opening scene's objects with build: they are in the scene at once (FindObjectOfType finds them)
		/// and wake (Awake, OnEnable) at WakeScene, as the engine loads a scene's objects before the BeforeSceneLoad
		/// initializers run and wakes them after.
		/// </summary>
		public static void LoadScene(Action build)
		{
			s_LoadingScene = true;
			try
			{
				build();
			}
			finally
			{
				s_LoadingScene = false;
			}
		}

		public static void WakeScene()
		{
			GameObject[] loaded = s_Loading.ToArray();
			s_Loading.Clear();
			foreach (GameObject go in loaded)
				if (go.activeInHierarchy)
					foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
						Activate(b);
		}

		internal static MethodInfo FindMethod(Type type, string name)
		{
			Dictionary<string, MethodInfo> byName;
			if (!s_Methods.TryGetValue(type, out byName))
				s_Methods[type] = byName = new Dictionary<string, MethodInfo>();
			MethodInfo method;
			if (!byName.TryGetValue(name, out method))
			{
				for (Type t = type; t != null && method == null; t = t.BaseType)
					method = t.GetMethods(AnyInstance | BindingFlags.DeclaredOnly).Where(m => m.Name == name && m.GetParameters().Length <= 1).OrderBy(m => m.GetParameters().Length).FirstOrDefault();
				byName[name] = method;
			}
			return method;
		}

		/// <summary>Calls a message method by name on a component, if it has one.</summary>
		internal static object CallMessage(Component c, string name, object arg)
		{
			MethodInfo method = FindMethod(c.GetType(), name);
			if (method == null)
				return null;
			try
			{
				return method.Invoke(c, method.GetParameters().Length == 0 ? null : new object[] { arg });
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
				return null;
			}
		}

		static State StateOf(Component c)
		{
			State s;
			if (!s_States.TryGetValue(c, out s))
				s_States[c] = s = new State();
			return s;
		}

		internal static void ComponentAdded(Component c)
		{
			if (c is MonoBehaviour && c.gameObject.activeInHierarchy && !c.gameObject.m_IsAsset)
				Activate((MonoBehaviour)c);
		}

		static void Activate(MonoBehaviour b)
		{
			if (s_Loading.Contains(b.gameObject))
				return;
			State s = StateOf(b);
			if (!s.Awoken)
			{
				s.Awoken = true;
				CallMessage(b, "Awake", null);
			}
			if (b.enabled && !s.Enabled && !b.m_Destroyed && b.gameObject.activeInHierarchy)
			{
				s.Enabled = true;
				CallMessage(b, "OnEnable", null);
			}
		}

		static void Deactivate(MonoBehaviour b)
		{
			State s = StateOf(b);
			if (s.Enabled)
			{
				s.Enabled = false;
				CallMessage(b, "OnDisable", null);
			}
		}

		internal static void EnabledChanged(Behaviour b, bool enabled)
		{
			MonoBehaviour mb = b as MonoBehaviour;
			if (mb == null)
				return;
			if (enabled)
				Activate(mb);
			else
				Deactivate(mb);
		}

		internal static void HierarchyActiveChanged(GameObject go, bool active)
		{
			foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
			{
				if (active && b.gameObject.activeInHierarchy)
					Activate(b);
				else if (!active)
				{
					Deactivate(b);
					StopAllCoroutines(b);
				}
			}
		}

		static IEnumerable<MonoBehaviour> LiveBehaviours()
		{
			foreach (GameObject go in s_GameObjects.ToArray())
			{
				if (go.m_Destroyed || !go.activeInHierarchy)
					continue;
				foreach (Component c in go.m_Components.ToArray())
				{
					MonoBehaviour b = c as MonoBehaviour;
					if (b != null && b.isActiveAndEnabled)
						yield return b;
				}
			}
		}

		/// <summary>A level loaded singly: its message goes out at the start of the next frame, as the load ends there.</summary>
		internal static void LevelLoaded(int level)
		{
			s_LoadedLevels.Enqueue(level);
		}

		/// <summary>An asynchronous scene load: it runs at the start of the next frame, not within the call.</summary>
		internal static void LoadSceneLater(Action load)
		{
			s_SceneLoads.Enqueue(load);
		}

		/// <summary>Runs one frame of deltaTime seconds.</summary>
		public static void Step(float deltaTime)
		{
			Time.BeginFrame(deltaTime);

			for (int n = s_SceneLoads.Count; n > 0; n--)
				s_SceneLoads.Dequeue()();
			for (int n = s_LoadedLevels.Count; n > 0; n--)
				Broadcast("OnLevelWasLoaded", s_LoadedLevels.Dequeue());

			foreach (MonoBehaviour b in LiveBehaviours())
			{
				State s = StateOf(b);
				if (!s.Started && b.isActiveAndEnabled)
				{
					s.Started = true;
					CallMessage(b, "Start", null);
				}
			}

			// The fixed steps follow the game's time, as Time.timeScale runs it.
			s_FixedAccumulator += deltaTime * Time.timeScale;
			while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
			{
				s_FixedAccumulator -= Time.fixedDeltaTime;
				Time.inFixedTimeStep = true;
				foreach (MonoBehaviour b in LiveBehaviours())
					if (StateOf(b).Started)
						CallMessage(b, "FixedUpdate", null);
				Time.inFixedTimeStep = false;
			}

			foreach (MonoBehaviour b in LiveBehaviours())
				if (StateOf(b).Started)
					CallMessage(b, "Update", null);

			RunTimers();
			RunRoutines(false);

			// The animators update after the scripts' Update and before their LateUpdate.
			foreach (GameObject go in s_GameObjects.ToArray())
				if (!go.m_Destroyed && go.activeInHierarchy)
					foreach (Animator animator in go.m_Components.OfType<Animator>().ToArray())
						if (animator.enabled)
							animator.Advance(Time.deltaTime);

			foreach (MonoBehaviour b in LiveBehaviours())
				if (StateOf(b).Started)
					CallMessage(b, "LateUpdate", null);

			// The immediate-mode GUI after LateUpdate: a press not taken by a button drawn this frame is dropped.
			GUI.s_Drawn.Clear();
			foreach (MonoBehaviour b in LiveBehaviours())
				if (StateOf(b).Started)
					CallMessage(b, "OnGUI", null);
			GUI.s_Pressed.Clear();
			GUI.s_Shown.Clear();
			GUI.s_Shown.AddRange(GUI.s_Drawn);

			RunRoutines(true);
			DestroyPending();
		}

		/// <summary>The labels of the buttons the last frame's OnGUI drew (GUI.Button), in their order.</summary>
		public static IList<string> GuiButtons()
		{
			return GUI.s_Shown.ToArray();
		}

		/// <summary>A touch on a button the last frame's OnGUI drew: the next GUI.Button call with its label answers true.</summary>
		public static bool PressGuiButton(string label)
		{
			if (!GUI.s_Shown.Contains(label))
				return false;
			GUI.s_Pressed.Add(label);
			return true;
		}

		static void RunTimers()
		{
			foreach (Timer t in s_Timers.ToArray())
			{
				if (Time.time < t.At || !s_Timers.Contains(t))
					continue;
				if (t.Repeat > 0f)
					t.At += t.Repeat;
				else
					s_Timers.Remove(t);
				if (t.Owner && t.Owner.gameObject.activeInHierarchy)
					CallMessage(t.Owner, t.Method, null);
			}
		}

		internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat)
		{
			s_Timers.Add(new Timer { Owner = owner, Method = method, At = Time.time + time, Repeat = repeat });
		}

		internal static void CancelInvoke(MonoBehaviour owner, string method)
		{
			s_Timers.RemoveAll(t => t.Owner == owner && (method == null || t.Method == method));
		}

		internal static bool IsInvoking(MonoBehaviour owner, string method)
		{
			return s_Timers.Any(t => t.Owner == owner && (method == null || t.Method == method));
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			if (routine == null)
				return null;
			Routine r = new Routine { Owner = owner, Handle = new Coroutine() };
			r.Handle.m_Routine = routine;
			r.Stack.Push(routine);
			s_Routines.Add(r);
			Advance(r);
			return r.Handle;
		}

		static bool Ready(Routine r, bool endOfFrame)
		{
			object w = r.Waiting;
			if (w is WaitForEndOfFrame)
				return endOfFrame;
			if (endOfFrame)
				return false;
			if (w == null)
				return true;
			if (w is WaitForSeconds || w is WaitForSecondsRealtime)
				return Time.time >= r.ResumeAt;
			if (w is Coroutine)
				return ((Coroutine)w).m_Done;
			if (w is CustomYieldInstruction)
				return !((CustomYieldInstruction)w).keepWaiting;
			if (w is AsyncOperation)
				return ((AsyncOperation)w).isDone;
			return true;
		}

		static void RunRoutines(bool endOfFrame)
		{
			foreach (Routine r in s_Routines.ToArray())
			{
				if (r.Done)
					continue;
				if (!r.Owner || !r.Owner.gameObject.activeInHierarchy)
				{
					Finish(r);
					continue;
				}
				if (Ready(r, endOfFrame))
					Advance(r);
			}
			s_Routines.RemoveAll(r => r.Done);
		}

		static void Advance(Routine r)
		{
			while (r.Stack.Count > 0)
			{
				IEnumerator top = r.Stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					Finish(r);
					return;
				}
				if (!more)
				{
					r.Stack.Pop();
					continue;
				}
				object y = top.Current;
				if (y is IEnumerator)
				{
					r.Stack.Push((IEnumerator)y);
					continue;
				}
				r.Waiting = y;
				if (y is WaitForSeconds)
					r.ResumeAt = Time.time + ((WaitForSeconds)y).m_Seconds;
				else if (y is WaitForSecondsRealtime)
					r.ResumeAt = Time.time + ((WaitForSecondsRealtime)y).waitTime;
				if (y is Coroutine && ((Coroutine)y).m_Done)
					continue;
				return;
			}
			Finish(r);
		}

		static void Finish(Routine r)
		{
			r.Done = true;
			r.Handle.m_Done = true;
		}

		internal static void StopCoroutine(MonoBehaviour owner, object routine)
		{
			foreach (Routine r in s_Routines)
				if (r.Owner == owner && (r.Handle == routine || r.Handle.m_Routine == routine || (routine is string && r.Handle.m_Routine != null && r.Handle.m_Routine.GetType().Name.Contains("<" + routine + ">"))))
					Finish(r);
		}

		internal static void StopAllCoroutines(MonoBehaviour owner)
		{
			foreach (Routine r in s_Routines)
				if (r.Owner == owner)
					Finish(r);
		}

		internal static void Destroy(Object obj, float t)
		{
			s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
		}

		static void DestroyPending()
		{
			foreach (KeyValuePair<Object, float> p in s_PendingDestroy.ToArray())
			{
				if (p.Value > Time.time)
					continue;
				s_PendingDestroy.Remove(p);
				if (p.Key)
					DestroyNow(p.Key);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			GameObject go = obj as GameObject;
			if (go != null)
			{
				foreach (Transform child in go.transform.m_Children.ToArray())
					DestroyNow(child.gameObject);
				// As the engine does, every behaviour of the object is disabled before any is destroyed.
				foreach (MonoBehaviour b in go.m_Components.OfType<MonoBehaviour>().ToArray())
					Deactivate(b);
				foreach (Component c in go.m_Components.ToArray())
					DestroyComponent(c);
				go.m_Destroyed = true;
				if (!ReferenceEquals(go.transform.parent, null))
					go.transform.parent.m_Children.Remove(go.transform);
				s_GameObjects.Remove(go);
				return;
			}
			Component component = obj as Component;
			if (component != null)
			{
				if (component is Transform)
					return;
				DestroyComponent(component);
				component.gameObject.m_Components.Remove(component);
				return;
			}
			obj.m_Destroyed = true;
		}

		static void DestroyComponent(Component c)
		{
			MonoBehaviour b = c as MonoBehaviour;
			if (b != null)
			{
				Deactivate(b);
				if (StateOf(b).Awoken)
					CallMessage(b, "OnDestroy", null);
				StopAllCoroutines(b);
				CancelInvoke(b, null);
			}
			c.m_Destroyed = true;
			s_States.Remove(c);
		}

		/// <summary>Sends a message to every live MonoBehaviour (OnApplicationQuit, OnApplicationPause, OnLevelWasLoaded...).</summary>
		public static void Broadcast(string message, object arg = null)
		{
			foreach (MonoBehaviour b in LiveBehaviours())
				CallMessage(b, message, arg);
		}

		/// <summary>Destroys every root object of an unloaded scene.</summary>
		internal static void UnloadScene(UnityEngine.SceneManagement.Scene scene)
		{
			foreach (GameObject go in s_GameObjects.ToArray())
				if (!go.m_Destroyed && go.transform.parent == null && go.m_Scene == scene)
					DestroyNow(go);
		}

		/// <summary>Forgets every object, for a fresh run in the same process.</summary>
		public static void Reset()
		{
			foreach (GameObject go in s_GameObjects.ToArray())
				if (!go.m_Destroyed && go.transform.parent == null)
					DestroyNow(go);
			s_GameObjects.Clear();
			s_States.Clear();
			s_Routines.Clear();
			s_Timers.Clear();
			s_PendingDestroy.Clear();
			s_LoadedLevels.Clear();
			s_SceneLoads.Clear();
			s_Loading.Clear();
			GUI.s_Shown.Clear();
			QuitRequested = false;
			Time.Reset();
			UnityEngine.SceneManagement.SceneManager.Reset();
		}
	}
}
