// Stand-in for the Unity engine (not rebuilt): GameObject holds its components and its place in the hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed partial class GameObject : Object
	{
		internal readonly List<Component> m_Components = new List<Component>();
		internal bool m_ActiveSelf = true;
		internal bool m_IsAsset;
		internal SceneManagement.Scene m_Scene = SceneManagement.SceneManager.GetActiveScene();
		Transform m_Transform;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name) : this(name, new Type[0])
		{
		}

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			m_Transform = (Transform)AddComponentRaw(typeof(Transform));
			EngineLoop.Register(this);
			foreach (Type t in components)
				AddComponent(t);
		}

		/// <summary>A prefab asset: in no scene and not in the player loop, so its behaviours never wake; Instantiate makes live copies.</summary>
		internal static GameObject Asset(string name, IEnumerable<Type> components)
		{
			return new GameObject(name, components, true);
		}

		GameObject(string name, IEnumerable<Type> components, bool asset)
		{
			this.name = name;
			m_IsAsset = asset;
			m_Scene = new SceneManagement.Scene();
			m_Transform = (Transform)AddComponentRaw(typeof(Transform));
			foreach (Type t in components)
				AddComponent(t);
		}

		public Transform transform
		{
			get { return m_Transform; }
		}

		public GameObject gameObject
		{
			get { return this; }
		}

		public SceneManagement.Scene scene
		{
			get { return m_Transform.root.gameObject.m_Scene; }
		}

		/// <summary>
		/// Any string is accepted here, while Unity throws when the tag is not defined in its tag
		/// list.
		/// </summary>
		public string tag { get; set; } = "Untagged";

		public int layer { get; set; }

		public bool activeSelf
		{
			get { return m_ActiveSelf; }
		}

		/// <summary>The engine's older name of activeSelf and SetActive (a prefab saved inactive says gameObject.active = false).</summary>
		public bool active
		{
			get { return m_ActiveSelf; }
			set { SetActive(value); }
		}

		public bool activeInHierarchy
		{
			get
			{
				if (!m_ActiveSelf || m_Destroyed)
					return false;
				Transform parent = m_Transform.parent;
				return parent == null || parent.gameObject.activeInHierarchy;
			}
		}

		public void SetActive(bool value)
		{
			if (m_ActiveSelf == value)
				return;
			bool wasActive = activeInHierarchy;
			m_ActiveSelf = value;
			if (wasActive != activeInHierarchy)
				EngineLoop.HierarchyActiveChanged(this, !wasActive);
		}

		public bool CompareTag(string tag)
		{
			return this.tag == tag;
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type componentType)
		{
			foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
					if (required != null && typeof(Component).IsAssignableFrom(required) && !required.IsAbstract && GetComponent(required) == null)
						AddComponent(required);
			if (typeof(Transform).IsAssignableFrom(componentType) && m_Transform != null)
				return ReplaceTransform(componentType);
			return AddComponentRaw(componentType);
		}

		internal Component AddComponentRaw(Type componentType)
		{
			Component component = (Component)Activator.CreateInstance(componentType, true);
			component.m_GameObject = this;
			m_Components.Add(component);
			EngineLoop.ComponentAdded(component);
			return component;
		}

		/// <summary>A RectTransform added to a GameObject takes the place of its Transform, keeping its links and values.</summary>
		internal Transform ReplaceTransform(Type transformType)
		{
			if (m_Transform.GetType() == transformType || !m_Transform.GetType().IsAssignableFrom(transformType))
				return m_Transform;
			Transform old = m_Transform;
			Transform t = (Transform)Activator.CreateInstance(transformType, true);
			t.m_GameObject = this;
			t.TakeLinksOf(old);
			m_Components[m_Components.IndexOf(old)] = t;
			m_Transform = t;
			return t;
		}

		public T GetComponent<T>()
		{
			return (T)(object)GetComponent(typeof(T));
		}

		public Component GetComponent(Type type)
		{
			foreach (Component c in m_Components)
				if (!c.m_Destroyed && type.IsInstanceOfType(c))
					return c;
			return null;
		}

		public Component GetComponent(string type)
		{
			foreach (Component c in m_Components)
				if (!c.m_Destroyed && c.GetType().Name == type)
					return c;
			return null;
		}

		public T[] GetComponents<T>()
		{
			return GetComponents(typeof(T)).Cast<T>().ToArray();
		}

		public Component[] GetComponents(Type type)
		{
			return m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();
		}

		public T GetComponentInChildren<T>()
		{
			return GetComponentInChildren<T>(false);
		}

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		}

		public Component GetComponentInChildren(Type type)
		{
			return GetComponentsInChildren(type, false).FirstOrDefault();
		}

		public T[] GetComponentsInChildren<T>()
		{
			return GetComponentsInChildren<T>(false);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
		}

		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			List<Component> found = new List<Component>();
			CollectInChildren(type, includeInactive, found);
			return found.ToArray();
		}

		void CollectInChildren(Type type, bool includeInactive, List<Component> found)
		{
			if (!includeInactive && !activeInHierarchy)
				return;
			found.AddRange(GetComponents(type));
			foreach (Transform child in m_Transform.m_Children.ToArray())
				child.gameObject.CollectInChildren(type, includeInactive, found);
		}

		public T GetComponentInParent<T>()
		{
			return (T)(object)GetComponentInParent(typeof(T));
		}

		/// <summary>
		/// Inactive GameObjects are searched here too, while Unity by default returns only
		/// components on active GameObjects; the same holds for GetComponentsInParent below.
		/// </summary>
		public Component GetComponentInParent(Type type)
		{
			for (Transform t = m_Transform; t != null; t = t.parent)
			{
				Component c = t.gameObject.GetComponent(type);
				if (c != null)
					return c;
			}
			return null;
		}

		public T[] GetComponentsInParent<T>()
		{
			List<T> found = new List<T>();
			for (Transform t = m_Transform; t != null; t = t.parent)
				found.AddRange(t.gameObject.GetComponents<T>());
			return found.ToArray();
		}

		/// <summary>A GameObject with a mesh filter, a renderer and a box collider (the engine's built-in meshes are not rebuilt).</summary>
		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			// Every primitive gets a BoxCollider here, unlike Unity, which gives a sphere a
			// SphereCollider, a capsule or cylinder a CapsuleCollider, and a plane or quad a
			// MeshCollider.
			GameObject go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
			go.GetComponent<MeshFilter>().mesh = new Mesh { name = type.ToString() };
			return go;
		}

		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			if (name.Contains("/"))
			{
				string[] parts = name.Trim('/').Split('/');
				foreach (GameObject root in EngineLoop.AllGameObjects().Where(g => g.transform.parent == null && g.activeInHierarchy))
				{
					if (root.name != parts[0])
						continue;
					Transform t = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
					if (t != null && t.gameObject.activeInHierarchy)
						return t.gameObject;
				}
				return null;
			}
			return EngineLoop.AllGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
		}

		public static GameObject FindWithTag(string tag)
		{
			return FindGameObjectWithTag(tag);
		}

		public static GameObject FindGameObjectWithTag(string tag)
		{
			return FindGameObjectsWithTag(tag).FirstOrDefault();
		}

		/// <summary>
		/// A tag that is not defined gives an empty array here, unlike Unity, which throws.
		/// </summary>
		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			return EngineLoop.AllGameObjects().Where(g => g.tag == tag && g.activeInHierarchy).ToArray();
		}

		public void SendMessage(string methodName)
		{
			SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
		}

		public void SendMessage(string methodName, object value)
		{
			SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
		}

		/// <summary>
		/// The options argument is ignored, so nothing is logged when no behaviour has the method,
		/// while Unity logs an error under RequireReceiver.
		/// </summary>
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			foreach (Component c in m_Components.ToArray())
				if (c is MonoBehaviour)
					EngineLoop.CallMessage(c, methodName, value);
		}

		public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			SendMessage(methodName, value, options);
			foreach (Transform child in m_Transform.m_Children.ToArray())
				child.gameObject.BroadcastMessage(methodName, value, options);
		}
	}

	public enum PrimitiveType
	{
		Sphere = 0,
		Capsule = 1,
		Cylinder = 2,
		Cube = 3,
		Plane = 4,
		Quad = 5
	}

	public enum SendMessageOptions
	{
		RequireReceiver,
		DontRequireReceiver
	}
}
