// Stand-in for the Unity engine (not rebuilt): Object.Instantiate, a deep copy as the engine's serializer
// makes it: a GameObject with its children and components, each component's serialized fields copied and
// references into the copied hierarchy pointed at the copies; Awake/OnEnable run once the copy is whole.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public partial class Object
	{
		const BindingFlags AnyField = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		const int MaxDepth = 10;

		public static Object Instantiate(Object original)
		{
			return Clone(original, null, false, null);
		}

		public static Object Instantiate(Object original, Transform parent)
		{
			return Clone(original, parent, false, null);
		}

		public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
		{
			return Clone(original, parent, instantiateInWorldSpace, null);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return Clone(original, null, true, t => t.SetPositionAndRotation(position, rotation));
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
		{
			return Clone(original, parent, true, t => t.SetPositionAndRotation(position, rotation));
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)Instantiate((Object)original);
		}

		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			return (T)Instantiate((Object)original, parent);
		}

		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
		{
			return (T)Instantiate((Object)original, parent, worldPositionStays);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			return (T)Instantiate((Object)original, position, rotation);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
		{
			return (T)Instantiate((Object)original, position, rotation, parent);
		}

		static Object Clone(Object original, Transform parent, bool worldPositionStays, Action<Transform> place)
		{
			if (IsNull(original))
				throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject go = original as GameObject ?? (original as Component)?.gameObject;
			Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			if (go == null)
			{
				Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
				map[original] = copy;
				CopyFields(original, copy, map, 0);
				copy.name = original.name + "(Clone)";
				return copy;
			}
			GameObject root = CloneHierarchy(go, map);
			root.m_ActiveSelf = false;
			foreach (KeyValuePair<Object, Object> pair in map)
				if (pair.Key is Component)
					CopyFields(pair.Key, pair.Value, map, 0);
			root.name = go.name + "(Clone)";
			if (parent != null)
				root.transform.SetParent(parent, worldPositionStays);
			place?.Invoke(root.transform);
			root.SetActive(go.m_ActiveSelf);
			return map[original];
		}

		static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
		{
			GameObject copy = new GameObject(source.name);
			copy.m_ActiveSelf = false;
			copy.tag = source.tag;
			copy.layer = source.layer;
			copy.hideFlags = source.hideFlags;
			map[source] = copy;
			foreach (Component c in source.m_Components)
			{
				if (c.m_Destroyed)
					continue;
				if (c is Transform)
				{
					if (c.GetType() != copy.transform.GetType())
						copy.ReplaceTransform(c.GetType());
					map[c] = copy.transform;
				}
				else
					map[c] = copy.AddComponentRaw(c.GetType());
			}
			foreach (Transform child in source.transform.m_Children)
				CloneHierarchy(child.gameObject, map).transform.SetParent(copy.transform, false);
			copy.m_ActiveSelf = source.m_ActiveSelf;
			return copy;
		}

		/// <summary>Fields declared by the engine's own types are copied whole; the scripts' fields when the serializer would keep them.</summary>
		static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
		{
			for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
			{
				bool engine = t.Assembly == typeof(Object).Assembly;
				foreach (FieldInfo f in t.GetFields(AnyField))
				{
					if (engine ? f.IsDefined(typeof(NonCopiedAttribute)) : !IsSerialized(f) || !IsSerializedType(f.FieldType))
						continue;
					f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
				}
			}
		}

		internal static bool IsSerialized(FieldInfo f)
		{
			if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized)
				return false;
			if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)))
				return false;
			return !typeof(Delegate).IsAssignableFrom(f.FieldType);
		}

		static bool IsSerializedType(Type type)
		{
			// Every struct passes this test, and so does Dictionary, a [Serializable] class, so
			// their values are copied. Unity's serializer skips structs not marked [Serializable]
			// and skips dictionaries, so in Unity such a field on the copy keeps the value its own
			// initializer gave it.
			if (type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || type.IsArray)
				return true;
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
				return true;
			return type.IsSerializable && !type.IsAbstract;
		}

		static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
		{
			// A null field of a [Serializable] script class stays null on the copy here; Unity's
			// serializer does not keep null for such classes and gives the copy a new default
			// instance.
			if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
				return value;
			Object o = value as Object;
			if (!ReferenceEquals(o, null))
			{
				Object mapped;
				return map.TryGetValue(o, out mapped) ? mapped : o;
			}
			if (depth >= MaxDepth)
				return value;
			Type type = value.GetType();
			Array array = value as Array;
			if (array != null)
			{
				Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
				for (int i = 0; i < array.Length; i++)
					copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
				return copy;
			}
			if (value is IList && type.IsGenericType)
			{
				IList copy = (IList)Activator.CreateInstance(type);
				foreach (object item in (IList)value)
					copy.Add(CopyValue(item, map, depth + 1));
				return copy;
			}
			if (value is IDictionary && type.IsGenericType)
			{
				IDictionary copy = (IDictionary)Activator.CreateInstance(type);
				foreach (DictionaryEntry e in (IDictionary)value)
					copy[e.Key] = CopyValue(e.Value, map, depth + 1);
				return copy;
			}
			if (!type.IsSerializable || value is Delegate)
				return value;
			// A struct (boxed, so a copy already) keeps its fields; its references are pointed at the copies too.
			object clone = type.IsValueType ? value : Activator.CreateInstance(type, true);
			// The clone was made as the value's runtime type, so a subclass held in a base-class
			// field stays a subclass; Unity's serializer, without [SerializeReference], rebuilds
			// it as the field's declared type.
			CopyFields(value, clone, map, depth + 1);
			return clone;
		}
	}

	/// <summary>Marks an engine field that Instantiate leaves to the copy's own value (hierarchy links, runtime state).</summary>
	[AttributeUsage(AttributeTargets.Field)]
	sealed class NonCopiedAttribute : Attribute
	{
	}
}
