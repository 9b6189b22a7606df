// Stand-in for the Unity engine (not rebuilt): assets read from files. TextAsset holds a file's bytes,
// ScriptableObject is a plain data object, Resources loads from the Client's Assets/Resources folder at
// the path the code names (any extension). A prefab is a text file in plain form (PlainPrefab); it loads as a
// GameObject asset; a scriptable object's .asset file too (PlainPrefab.ReadAsset).
// An asset of a type the stand-in cannot make from a file (a scene object) loads as null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
	public partial class TextAsset : Object
	{
		readonly byte[] m_Bytes;

		public TextAsset() : this("")
		{
		}

		public TextAsset(string text)
		{
			m_Bytes = Encoding.UTF8.GetBytes(text);
		}

		internal TextAsset(byte[] bytes)
		{
			m_Bytes = bytes;
		}

		public byte[] bytes
		{
			get { return m_Bytes; }
		}

		public string text
		{
			get
			{
				using (StreamReader reader = new StreamReader(new MemoryStream(m_Bytes), Encoding.UTF8, true))
					return reader.ReadToEnd();
			}
		}

		public override string ToString()
		{
			return text;
		}
	}

	public partial class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject
		{
			return (T)CreateInstance(typeof(T));
		}

		public static ScriptableObject CreateInstance(Type type)
		{
			ScriptableObject o = New(type);
			o.name = "";
			o.Wake();
			return o;
		}

		/// <summary>A blank instance as the engine makes one: without its default constructor where it has none.</summary>
		internal static ScriptableObject New(Type type)
		{
			if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
				return (ScriptableObject)Activator.CreateInstance(type, true);
			object o = RuntimeHelpers.GetUninitializedObject(type);
			typeof(ScriptableObject).GetConstructor(Type.EmptyTypes).Invoke(o, null);
			return (ScriptableObject)o;
		}

		internal void Wake()
		{
			foreach (string message in new[] { "Awake", "OnEnable" })
				EngineLoop.FindMethod(GetType(), message)?.Invoke(this, null);
		}
	}

	/// <summary>Makes an engine object of the asked type from a file's bytes, where the stand-in can.</summary>
	static class AssetFiles
	{
		static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

		internal static Object Make(string name, byte[] bytes, Type type)
		{
			Object asset = null;
			if (name.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase) && type.IsAssignableFrom(typeof(GameObject)))
				return PlainPrefab.Read(Encoding.UTF8.GetString(bytes), true);
			if (name.EndsWith(".asset", StringComparison.OrdinalIgnoreCase))
				asset = PlainPrefab.ReadAsset(Encoding.UTF8.GetString(bytes), type);
			else if (type.IsAssignableFrom(typeof(TextAsset)))
				asset = new TextAsset(bytes);
			else if (type == typeof(Texture2D) || type == typeof(Texture))
			{
				Texture2D texture = new Texture2D(2, 2);
				asset = texture.LoadImage(bytes) ? texture : null;
			}
			else if (type == typeof(Sprite))
			{
				Texture2D texture = new Texture2D(2, 2);
				if (texture.LoadImage(bytes))
					asset = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
			}
			if (asset != null)
				asset.name = Path.GetFileNameWithoutExtension(name);
			return asset;
		}

		internal static Object Load(string file, Type type)
		{
			string key = file + "|" + type.FullName;
			Object asset;
			if (!s_Loaded.TryGetValue(key, out asset) || !asset)
				s_Loaded[key] = asset = Make(file, File.ReadAllBytes(file), type);
			return asset;
		}
	}

	public static partial class Resources
	{
		static string Root
		{
			get { return Path.Combine(Application.dataPath, "Resources"); }
		}

		static string FindFile(string path)
		{
			string dir = Path.GetDirectoryName(Path.Combine(Root, path));
			if (!Directory.Exists(dir))
				return null;
			string name = Path.GetFileName(path);
			return Directory.EnumerateFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == name && !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
		}

		public static Object Load(string path)
		{
			return Load(path, typeof(Object));
		}

		public static Object Load(string path, Type systemTypeInstance)
		{
			string file = FindFile(path);
			return file == null ? null : AssetFiles.Load(file, systemTypeInstance);
		}

		public static T Load<T>(string path) where T : Object
		{
			return Load(path, typeof(T)) as T;
		}

		public static T[] LoadAll<T>(string path) where T : Object
		{
			string dir = Path.Combine(Root, path);
			if (!Directory.Exists(dir))
				return new T[0];
			return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal)
				.Select(f => AssetFiles.Load(f, typeof(T)) as T).Where(a => a != null).ToArray();
		}

		public static ResourceRequest LoadAsync<T>(string path) where T : Object
		{
			ResourceRequest request = new ResourceRequest { m_Asset = Load<T>(path) };
			request.SetDone();
			return request;
		}

		public static void UnloadAsset(Object assetToUnload)
		{
		}
	}

	public partial class ResourceRequest : AsyncOperation
	{
		internal Object m_Asset;

		public Object asset
		{
			get { return m_Asset; }
		}
	}
}
