// Stand-in for the Unity engine (not rebuilt): asset bundles read from files. The engine's bundle
// format is not rebuilt; a bundle here is a zip archive of asset files at their asset paths
// ("assets/..."), and the manifest bundle holds an entry "AssetBundleManifest" with one line per
// bundle: name, hash, dependencies (comma separated), tab separated. Caching keeps downloaded bundles
// under the stand-in's data folder, by URL and hash.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
	public partial class AssetBundle : Object
	{
		readonly Dictionary<string, byte[]> m_Assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>();

		internal static AssetBundle FromBytes(string name, byte[] data)
		{
			AssetBundle bundle = new AssetBundle { name = name };
			try
			{
				using (ZipArchive zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
					foreach (ZipArchiveEntry entry in zip.Entries)
						using (MemoryStream ms = new MemoryStream())
						{
							entry.Open().CopyTo(ms);
							bundle.m_Assets[entry.FullName.Replace('\\', '/')] = ms.ToArray();
						}
			}
			catch (InvalidDataException)
			{
				Debug.LogError("Failed to read data for the AssetBundle '" + name + "'.");
				return null;
			}
			return bundle;
		}

		static AssetBundle LoadFromFile(string path)
		{
			return File.Exists(path) ? FromBytes(Path.GetFileName(path), File.ReadAllBytes(path)) : null;
		}

		public static AssetBundleCreateRequest LoadFromFileAsync(string path)
		{
			// The bundle is read within this call and the request is already done when returned,
			// unlike Unity, where the load runs over later frames and isDone starts out false.
			AssetBundleCreateRequest request = new AssetBundleCreateRequest { m_AssetBundle = LoadFromFile(path) };
			request.SetDone();
			return request;
		}

		/// <summary>Finds an asset by its full path or by its file name, with or without the extension.</summary>
		string FindAsset(string name)
		{
			if (m_Assets.ContainsKey(name))
				return name;
			return m_Assets.Keys.FirstOrDefault(k => string.Equals(Path.GetFileName(k), name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(k), name, StringComparison.OrdinalIgnoreCase));
		}

		public Object LoadAsset(string name, Type type)
		{
			string key = FindAsset(name);
			if (key == null)
				return null;
			if (type == typeof(AssetBundleManifest))
				return AssetBundleManifest.Parse(Encoding.UTF8.GetString(m_Assets[key]));
			Object asset;
			string cacheKey = key + "|" + type.FullName;
			if (!m_Loaded.TryGetValue(cacheKey, out asset) || !asset)
				m_Loaded[cacheKey] = asset = AssetFiles.Make(key, m_Assets[key], type);
			return asset;
		}

		public T LoadAsset<T>(string name) where T : Object
		{
			return LoadAsset(name, typeof(T)) as T;
		}

		public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
		{
			// The asset is loaded within this call and the request is already done when returned,
			// unlike Unity, which completes the request on a later frame.
			AssetBundleRequest request = new AssetBundleRequest { m_Asset = LoadAsset<T>(name) };
			request.SetDone();
			return request;
		}

		public void Unload(bool unloadAllLoadedObjects)
		{
			if (unloadAllLoadedObjects)
				foreach (Object o in m_Loaded.Values)
					if (o)
						EngineLoop.DestroyNow(o);
			m_Loaded.Clear();
			m_Destroyed = true;
		}
	}

	public partial class AssetBundleCreateRequest : AsyncOperation
	{
		internal AssetBundle m_AssetBundle;

		public AssetBundle assetBundle
		{
			get { return m_AssetBundle; }
		}
	}

	public partial class AssetBundleRequest : AsyncOperation
	{
		internal Object m_Asset;

		public Object asset
		{
			get { return m_Asset; }
		}
	}

	public partial class AssetBundleManifest : Object
	{
		readonly Dictionary<string, KeyValuePair<Hash128, string[]>> m_Bundles = new Dictionary<string, KeyValuePair<Hash128, string[]>>();

		internal static AssetBundleManifest Parse(string text)
		{
			AssetBundleManifest manifest = new AssetBundleManifest { name = "AssetBundleManifest" };
			foreach (string line in text.Split('\n'))
			{
				string[] parts = line.TrimEnd('\r').Split('\t');
				if (parts.Length < 2)
					continue;
				string[] deps = parts.Length > 2 ? parts[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
				manifest.m_Bundles[parts[0]] = new KeyValuePair<Hash128, string[]>(Hash128.Parse(parts[1]), deps);
			}
			return manifest;
		}

		public string[] GetAllAssetBundles()
		{
			return m_Bundles.Keys.ToArray();
		}

		public Hash128 GetAssetBundleHash(string assetBundleName)
		{
			KeyValuePair<Hash128, string[]> info;
			return m_Bundles.TryGetValue(assetBundleName, out info) ? info.Key : new Hash128();
		}

	}

	[Serializable]
	public partial struct Hash128 : IEquatable<Hash128>
	{
		ulong m_U64_0;
		ulong m_U64_1;

		/// <summary>Reads 32 hex digits; anything else gives the invalid (zero) hash.</summary>
		public static Hash128 Parse(string hashString)
		{
			Hash128 h = new Hash128();
			if (hashString != null && hashString.Length == 32)
			{
				ulong.TryParse(hashString.Substring(0, 16), System.Globalization.NumberStyles.HexNumber, null, out h.m_U64_0);
				ulong.TryParse(hashString.Substring(16), System.Globalization.NumberStyles.HexNumber, null, out h.m_U64_1);
			}
			return h;
		}

		public override string ToString()
		{
			return m_U64_0.ToString("x16") + m_U64_1.ToString("x16");
		}

		public static bool operator ==(Hash128 a, Hash128 b) { return a.Equals(b); }
		public static bool operator !=(Hash128 a, Hash128 b) { return !a.Equals(b); }
		public bool Equals(Hash128 other) { return m_U64_0 == other.m_U64_0 && m_U64_1 == other.m_U64_1; }
		public override bool Equals(object obj) { return obj is Hash128 && Equals((Hash128)obj); }
		public override int GetHashCode() { return m_U64_0.GetHashCode() ^ m_U64_1.GetHashCode(); }
	}

	public static partial class Caching
	{
		static string Root
		{
			get { return Path.Combine(Application.standInDataPath, "Caching"); }
		}

		internal static string PathOf(string url, Hash128 hash)
		{
			string key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
			return Path.Combine(Root, key, hash.ToString());
		}

		public static bool IsVersionCached(string url, Hash128 hash)
		{
			return File.Exists(PathOf(url, hash));
		}

		public static bool CleanCache()
		{
			if (Directory.Exists(Root))
				Directory.Delete(Root, true);
			// This stub gives true whenever it returns and does not check for bundles in use,
			// unlike Unity, whose CleanCache gives false while the cache is in use.
			return true;
		}
	}
}
