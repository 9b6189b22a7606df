// Stand-in for the Unity engine (not rebuilt): the one reader of a prefab's plain form. Prefabs and art are
// not shipped as the editor saves them; a prefab is a text file, a line each:
//   NAME            the object's name (the first line)
//   TYPE            a component on the object (full or short name). Its serialized component and GameObject
//                   fields get a child object each (a part), built the same way; its other serialized fields a
//                   blank value: a sprite of one blank atlas, a blank material and animator controller, empty
//                   arrays and lists, scriptable objects, and serializable classes (and the structs of an array
//                   or list) whose fields are filled the same way (PATH goes on through them, and through a
//                   controller's clips, m_Clips).
//   PATH = VALUE    a serialized field's (or property's) value; PATH is field names from the object's
//                   components (a part's step may name a field of another of its components), dotted, an element as NAME[i]; an array's or list's value is its count; a
//                   reference's value is an asset's path (Assets/...), a part of the same object by its PATH, or
//                   null for none (the field gets no part)
//                   (a window saved inactive, as the window system shows it: gameObject.active = false)
//   PATH : TYPE     the part at PATH (each element of an array) is of that subclass
//   PATH + TYPE     the part at PATH (each element of an array) carries that component as well
//   > NAME          a child object of the root (>> a child of the last >); the lines below it are its own;
//                   > PATH/NAME puts it under the root's part at PATH (a panel that holds parts of its component)
//   # TEXT          a comment
// A scriptable object's asset (.asset) is a text file too: its type (the first line), then FIELD = VALUE lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class PlainPrefab
	{
		const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		class Spec
		{
			public string Name;
			public readonly List<Type> Components = new List<Type>();
			public readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();
			public readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
			public readonly Dictionary<string, List<Type>> Extras = new Dictionary<string, List<Type>>();
			public readonly List<Spec> Children = new List<Spec>();
		}

		/// <summary>Makes the object a prefab's plain form describes: an asset (in no scene, never awake) or a live object that wakes once whole.</summary>
		public static GameObject Read(string text, bool asset)
		{
			Spec root = null;
			List<Spec> open = new List<Spec>();
			foreach (string raw in text.Split('\n'))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				if (root == null)
				{
					root = new Spec { Name = line };
					open.Add(root);
					continue;
				}
				if (line.StartsWith(">"))
				{
					int depth = line.TakeWhile(c => c == '>').Count();
					Spec child = new Spec { Name = line.Substring(depth).Trim() };
					open.RemoveRange(depth, open.Count - depth);
					open[Math.Min(depth, open.Count) - 1].Children.Add(child);
					open.Add(child);
					continue;
				}
				Spec spec = open[open.Count - 1];
				int at = line.IndexOfAny(new[] { '=', ':', '+' });
				if (at < 0)
				{
					Type type = FindType(line);
					if (type != null)
						spec.Components.Add(type);
					continue;
				}
				string path = line.Substring(0, at).Trim();
				string value = line.Substring(at + 1).Trim();
				if (line[at] == '=')
					spec.Values.Add(new KeyValuePair<string, string>(path, value));
				else if (!(FindType(value) is Type part))
					continue;
				else if (line[at] == ':')
					spec.Types[path] = part;
				else
				{
					if (!spec.Extras.ContainsKey(path))
						spec.Extras[path] = new List<Type>();
					spec.Extras[path].Add(part);
				}
			}
			GameObject go = Make(root ?? new Spec { Name = "" }, asset);
			if (!asset)
				go.SetActive(true);
			return go;
		}

		/// <summary>A scriptable object's asset in plain form; null where it is not of the asked type.</summary>
		public static ScriptableObject ReadAsset(string text, Type asked)
		{
			string[] lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
			Type type = lines.Length > 0 ? FindType(lines[0]) : null;
			if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || !asked.IsAssignableFrom(type))
				return null;
			ScriptableObject asset = ScriptableObject.New(type);
			foreach (string line in lines.Skip(1))
			{
				int at = line.IndexOf('=');
				MemberInfo member = at < 0 ? null : Member(type, line.Substring(0, at).Trim());
				if (member == null)
					Debug.LogWarning("No field " + line + " on asset " + type.Name);
				else
					Put(asset, member, Parse(null, member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType, line.Substring(at + 1).Trim()));
			}
			asset.Wake();
			return asset;
		}

		/// <summary>A component put on an object as a prefab holds it: its parts and blank values are there before it wakes.</summary>
		public static Component Add(GameObject go, Type type)
		{
			bool active = go.activeSelf;
			go.SetActive(false);
			Component component = go.GetComponent(type) ?? Build(go, type, new Spec(), "", new List<Type>());
			go.SetActive(active);
			return component;
		}

		static GameObject Make(Spec spec, bool asset)
		{
			GameObject go = asset ? GameObject.Asset(spec.Name, new Type[0]) : new GameObject(spec.Name);
			// An asset stays active as the editor saves it (it never wakes; its copies do).
			if (!asset)
				go.SetActive(false);
			foreach (Type type in spec.Components)
				Build(go, type, spec, "", new List<Type>());
			foreach (Spec child in spec.Children)
			{
				int slash = child.Name.LastIndexOf('/');
				Transform parent = slash < 0 ? go.transform : go.transform.Find(child.Name.Substring(0, slash));
				child.Name = child.Name.Substring(slash + 1);
				GameObject part = Make(child, asset);
				part.transform.SetParent(parent, false);
				part.SetActive(true);
			}
			foreach (KeyValuePair<string, string> value in spec.Values)
				Set(go, value.Key, value.Value);
			return go;
		}

		static Component Build(GameObject go, Type type, Spec spec, string prefix, List<Type> building)
		{
			Component component = typeof(Transform).IsAssignableFrom(type) ? go.AddComponent(type) : go.GetComponent(type) ?? go.AddComponent(type);
			Fill(go, component, type, spec, prefix, building);
			return component;
		}

		/// <summary>Fills the serialized fields of a component, or of a serializable class it holds, as the form says.</summary>
		static void Fill(GameObject go, object target, Type type, Spec spec, string prefix, List<Type> building)
		{
			building.Add(type);
			for (Type t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
			{
				foreach (FieldInfo field in t.GetFields(DeclaredFields))
				{
					object held = field.GetValue(target);
					string path = prefix + field.Name;
					string count = spec.Values.Where(v => v.Key == path).Select(v => v.Value).LastOrDefault();
					Type fieldType = field.FieldType;
					bool list = fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>);
					// A field the form gives a value (other than a count) gets that value, not a part.
					if (!Object.IsSerialized(field) || held as Object != null || (held != null && !(held is Object) && count == null) || (count != null && !fieldType.IsArray && !list))
						continue;
					Type element = fieldType.IsArray ? fieldType.GetElementType() : list ? fieldType.GetGenericArguments()[0] : fieldType;
					if (spec.Types.TryGetValue(path, out Type subclass) && element.IsAssignableFrom(subclass))
						element = subclass;
					bool buildable = element == typeof(GameObject) || (typeof(Component).IsAssignableFrom(element) && !element.IsAbstract);
					if (fieldType.IsArray || list)
					{
						int n = count != null ? int.Parse(count, CultureInfo.InvariantCulture) : 0;
						IList items = fieldType.IsArray ? Array.CreateInstance(fieldType.GetElementType(), n) : (IList)Activator.CreateInstance(fieldType);
						for (int i = 0; i < n; i++)
						{
							object item = buildable ? Part(go, element, spec, path, i, building) : Value(go, element, spec, path + "[" + i + "]", building);
							if (fieldType.IsArray)
								items[i] = item;
							else
								items.Add(item);
						}
						field.SetValue(target, items);
					}
					else if (buildable && !building.Contains(element))
						field.SetValue(target, Part(go, element, spec, path, -1, building));
					else if (!buildable)
						field.SetValue(target, Value(go, fieldType, spec, path, building));
				}
			}
			building.RemoveAt(building.Count - 1);
		}

		/// <summary>A blank value; a serializable class's own fields are filled as a component's, its parts under the object.</summary>
		static object Value(GameObject go, Type type, Spec spec, string path, List<Type> building)
		{
			object value = Blank(type);
			// An animator controller's clips are named as a serializable class's fields are.
			if ((Serializable(type) || type == typeof(RuntimeAnimatorController)) && !building.Contains(type))
				Fill(go, value, type, spec, path + ".", building);
			return value;
		}

		static bool Serializable(Type type)
		{
			return (type.IsClass || (type.IsValueType && !type.IsPrimitive && !type.IsEnum)) && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly && !typeof(Object).IsAssignableFrom(type);
		}

		/// <summary>A part: a child object (a RectTransform under one) holding the field's component and the extra ones the form names.</summary>
		static object Part(GameObject go, Type type, Spec spec, string path, int index, List<Type> building)
		{
			string name = index < 0 ? path : path + "[" + index + "]";
			GameObject child = go.m_IsAsset ? GameObject.Asset(name.Substring(name.LastIndexOf('.') + 1), new Type[0]) : new GameObject(name.Substring(name.LastIndexOf('.') + 1));
			if (go.transform is RectTransform)
				child.AddComponent<RectTransform>();
			child.transform.SetParent(go.transform, false);
			Type subclass;
			if (index >= 0 && spec.Types.TryGetValue(name, out subclass) && type.IsAssignableFrom(subclass))
				type = subclass;
			object part = type == typeof(GameObject) ? (object)child : Build(child, type, spec, name + ".", building);
			foreach (string key in new[] { path, name }.Distinct())
				if (spec.Extras.TryGetValue(key, out List<Type> extras))
					foreach (Type extra in extras)
						Build(child, extra, spec, name + ".", building);
			return part;
		}

		static Texture2D s_BlankAtlas;

		/// <summary>Art is not shipped: blank values as the engine deserializes a prefab's unset fields.</summary>
		static object Blank(Type type)
		{
			if (type == typeof(string))
				return string.Empty;
			if (type == typeof(Sprite))
			{
				s_BlankAtlas = s_BlankAtlas ?? new Texture2D(64, 64) { name = "placeholder" };
				return Sprite.Create(s_BlankAtlas, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
			}
			if (type == typeof(Material))
				return new Material(Shader.Find("placeholder"));
			if (type == typeof(RuntimeAnimatorController))
				return new RuntimeAnimatorController();
			if (type == typeof(AnimationClip))
				return new AnimationClip();
			if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
			{
				ScriptableObject asset = (ScriptableObject)Activator.CreateInstance(type, true);
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
					if (field.FieldType.IsArray && field.GetValue(asset) == null)
						field.SetValue(asset, Array.CreateInstance(field.FieldType.GetElementType(), 0));
				return asset;
			}
			if (type.IsArray)
				return Array.CreateInstance(type.GetElementType(), 0);
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
				return Activator.CreateInstance(type);
			// The engine makes a serializable class without its default constructor where it has none.
			if (Serializable(type))
				return type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
			return null;
		}

		/// <summary>Sets the value at a path of fields and properties from the object's components.</summary>
		static void Set(GameObject go, string path, string value)
		{
			string[] steps = path.Split('.');
			object owner = null;
			MemberInfo member = null;
			foreach (Component c in go.GetComponents<Component>())
				if ((member = Member(c.GetType(), Name(steps[0]))) != null)
				{
					owner = c;
					break;
				}
			IList list = null;
			int element = -1;
			for (int i = 0; member != null; i++)
			{
				object current = Get(owner, member);
				if (Index(steps[i]) >= 0)
				{
					list = (IList)current;
					element = Index(steps[i]);
					owner = list[element];
					if (i == steps.Length - 1)
						return;
				}
				else if (i == steps.Length - 1)
				{
					Type type = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
					if (!(current is IList))
						Put(owner, member, Parse(go, type, value));
					// A struct element is a copy: it goes back into its list.
					if (owner.GetType().IsValueType && list != null)
						list[element] = owner;
					return;
				}
				else if ((owner = current) == null)
					break;
				member = Member(owner.GetType(), Name(steps[i + 1]));
				// A part's field may sit on another of its components (a toggle view's Toggle).
				if (member == null && owner is Component part)
					foreach (Component c in part.GetComponents<Component>())
						if (member == null && (member = Member(c.GetType(), Name(steps[i + 1]))) != null)
							owner = c;
			}
			Debug.LogWarning("No field " + path + " on prefab " + go.name);
		}

		static string Name(string step)
		{
			int at = step.IndexOf('[');
			return at < 0 ? step : step.Substring(0, at);
		}

		static int Index(string step)
		{
			int at = step.IndexOf('[');
			return at < 0 ? -1 : int.Parse(step.Substring(at + 1, step.Length - at - 2), CultureInfo.InvariantCulture);
		}

		static MemberInfo Member(Type type, string name)
		{
			for (Type t = type; t != null; t = t.BaseType)
			{
				MemberInfo m = (MemberInfo)t.GetField(name, AnyMember | BindingFlags.DeclaredOnly) ?? t.GetProperty(name, AnyMember | BindingFlags.DeclaredOnly);
				if (m != null)
					return m;
			}
			return null;
		}

		static object Get(object owner, MemberInfo member)
		{
			return member is FieldInfo f ? f.GetValue(owner) : ((PropertyInfo)member).GetValue(owner);
		}

		static void Put(object owner, MemberInfo member, object value)
		{
			if (member is FieldInfo f)
				f.SetValue(owner, value);
			else
				((PropertyInfo)member).SetValue(owner, value);
		}

		static object Parse(GameObject go, Type type, string value)
		{
			if (value == "null" && !type.IsValueType)
				return null;
			// A part of the same object, by its PATH (a part is a child object named as its field).
			if (typeof(Object).IsAssignableFrom(type) && !value.StartsWith("Assets/"))
			{
				Transform part = go.transform.Find(value.Replace('.', '/'));
				return part == null ? null : type == typeof(GameObject) ? (object)part.gameObject : part.GetComponent(type);
			}
			if (typeof(Object).IsAssignableFrom(type))
				return AssetFiles.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), value), type);
			if (type.IsEnum)
				return Enum.Parse(type, value);
			if (type == typeof(Vector2) || type == typeof(Vector3))
			{
				float[] xyz = value.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).Concat(new[] { 0f, 0f, 0f }).ToArray();
				return type == typeof(Vector2) ? (object)new Vector2(xyz[0], xyz[1]) : new Vector3(xyz[0], xyz[1], xyz[2]);
			}
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		static IEnumerable<Type> TypesOf(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
		}

		/// <summary>A type by its full name, else a component type by its short name.</summary>
		public static Type FindType(string name)
		{
			Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
				?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(TypesOf).FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
			if (type == null)
				Debug.LogWarning("The referenced script (" + name + ") on this Behaviour is missing!");
			return type;
		}
	}
}
