// Stand-in for the Unity engine (not rebuilt): rendering is not rebuilt. Renderers, materials, meshes,
// textures, sprites and cameras hold the values the scripts set and read back, and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Renderer : Component
	{
		[SerializeField]
		bool m_Enabled = true;
		[SerializeField]
		Material[] m_Materials = new Material[0];
		[NonCopied]
		bool m_Instanced;
		MaterialPropertyBlock m_PropertyBlock;

		public bool enabled
		{
			get { return m_Enabled; }
			set { m_Enabled = value; }
		}

		public int lightmapIndex { get; set; } = -1;
		public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);

		public Material sharedMaterial
		{
			get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
			set
			{
				if (m_Materials.Length == 0)
					m_Materials = new Material[1];
				m_Materials[0] = value;
			}
		}

		public Material[] sharedMaterials
		{
			get { return (Material[])m_Materials.Clone(); }
			set { m_Materials = (Material[])value.Clone(); }
		}

		/// <summary>The renderer's own copies of its materials, made on first use, as the engine does.</summary>
		public Material[] materials
		{
			get
			{
				if (!m_Instanced)
				{
					m_Instanced = true;
					for (int i = 0; i < m_Materials.Length; i++)
						if (m_Materials[i] != null)
							m_Materials[i] = new Material(m_Materials[i]);
				}
				return (Material[])m_Materials.Clone();
			}
			set
			{
				m_Materials = (Material[])value.Clone();
				m_Instanced = true;
			}
		}

		public Material material
		{
			get
			{
				Material[] all = materials;
				return all.Length > 0 ? all[0] : null;
			}
			set { sharedMaterial = value; }
		}

		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			m_PropertyBlock = properties == null ? null : properties.Copy();
		}

		public void GetPropertyBlock(MaterialPropertyBlock dest)
		{
			dest.Clear();
			if (m_PropertyBlock != null)
				dest.CopyFrom(m_PropertyBlock);
		}
	}

	public partial class MeshRenderer : Renderer
	{
	}

	public partial class SkinnedMeshRenderer : Renderer
	{
	}

	public partial class SpriteRenderer : Renderer
	{
		public Sprite sprite { get; set; }
	}

	public partial class LineRenderer : Renderer
	{
		[SerializeField]
		List<Vector3> m_Positions = new List<Vector3>();

		public void SetPosition(int index, Vector3 position)
		{
			while (m_Positions.Count <= index)
				m_Positions.Add(Vector3.zero);
			m_Positions[index] = position;
		}
	}

	public partial class TrailRenderer : Renderer
	{
		public void Clear()
		{
		}
	}

	public partial class MeshFilter : Component
	{
		public Mesh mesh { get; set; }
	}

	public partial class Material : Object
	{
		[SerializeField]
		Dictionary<string, object> m_Properties = new Dictionary<string, object>();

		Material()
		{
		}

		public Material(Shader shader)
		{
			this.shader = shader;
			name = "";
		}

		public Material(Material source)
		{
			shader = source.shader;
			renderQueue = source.renderQueue;
			m_Properties = new Dictionary<string, object>(source.m_Properties);
			name = source.name;
		}

		public Shader shader { get; set; }
		public int renderQueue { get; set; } = 2000;

		T Get<T>(string name, T none)
		{
			object v;
			return m_Properties.TryGetValue(name, out v) && v is T ? (T)v : none;
		}

		public bool HasProperty(string name)
		{
			// Unlike Unity, which asks the material's shader, this answers true for any name ever
			// set on this material, and always for _Color and _MainTex.
			return m_Properties.ContainsKey(name) || name == "_Color" || name == "_MainTex";
		}

		public bool HasProperty(int nameID)
		{
			return HasProperty(Shader.NameOf(nameID));
		}

		public Color color
		{
			get { return Get("_Color", Color.white); }
			set { m_Properties["_Color"] = value; }
		}

		public Texture mainTexture
		{
			get { return Get<Texture>("_MainTex", null); }
			set { m_Properties["_MainTex"] = value; }
		}

		public Vector2 mainTextureOffset
		{
			get { return Get("_MainTex_ST_Offset", Vector2.zero); }
			set { SetTextureOffset("_MainTex", value); }
		}

		public Vector2 mainTextureScale
		{
			get { return Get("_MainTex_ST_Scale", Vector2.one); }
			set { SetTextureScale("_MainTex", value); }
		}

		public void SetFloat(string name, float value) { m_Properties[name] = value; }
		public void SetFloat(int nameID, float value) { SetFloat(Shader.NameOf(nameID), value); }
		public void SetVector(string name, Vector4 value) { m_Properties[name] = value; }
		public void SetVector(int nameID, Vector4 value) { SetVector(Shader.NameOf(nameID), value); }
		public void SetTexture(string name, Texture value) { m_Properties[name] = value; }
		public void SetTextureOffset(string name, Vector2 value) { m_Properties[name + "_ST_Offset"] = value; }
		public void SetTextureScale(string name, Vector2 value) { m_Properties[name + "_ST_Scale"] = value; }

		public bool SetPass(int pass)
		{
			return true;
		}
	}

	public sealed partial class MaterialPropertyBlock
	{
		readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

		public bool isEmpty
		{
			get { return m_Values.Count == 0; }
		}

		public void Clear()
		{
			m_Values.Clear();
		}

		internal MaterialPropertyBlock Copy()
		{
			MaterialPropertyBlock copy = new MaterialPropertyBlock();
			copy.CopyFrom(this);
			return copy;
		}

		internal void CopyFrom(MaterialPropertyBlock other)
		{
			foreach (KeyValuePair<int, object> p in other.m_Values)
				m_Values[p.Key] = p.Value;
		}

		public void SetColor(int nameID, Color value) { m_Values[nameID] = (Vector4)value; }
		public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }

		public Vector4 GetVector(int nameID)
		{
			object v;
			return m_Values.TryGetValue(nameID, out v) && v is Vector4 ? (Vector4)v : Vector4.zero;
		}

		public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
	}

	public sealed partial class Shader : Object
	{
		static readonly List<string> s_PropertyNames = new List<string>();

		public bool isSupported
		{
			// This is always true in this stub, whereas Unity reports whether the shader can run
			// on the current hardware.
			get { return true; }
		}

		/// <summary>Shaders are not rebuilt: Find gives a named shader that holds nothing.</summary>
		public static Shader Find(string name)
		{
			// Unity gives null for a name that no shader has, but here every name, unknown ones
			// included, yields a new shader, so a null check after Find never fires.
			return new Shader { name = name };
		}

		public static int PropertyToID(string name)
		{
			int id = s_PropertyNames.IndexOf(name);
			if (id < 0)
			{
				s_PropertyNames.Add(name);
				id = s_PropertyNames.Count - 1;
			}
			return id;
		}

		internal static string NameOf(int nameID)
		{
			return nameID >= 0 && nameID < s_PropertyNames.Count ? s_PropertyNames[nameID] : "";
		}
	}

	public sealed partial class Mesh : Object
	{
		readonly List<Vector3> m_Vertices = new List<Vector3>();
		readonly List<Vector2> m_Uvs = new List<Vector2>();
		int[] m_Triangles = new int[0];

		public void MarkDynamic()
		{
		}

		public void SetVertices(List<Vector3> inVertices)
		{
			m_Vertices.Clear();
			m_Vertices.AddRange(inVertices);
		}

		public void SetUVs(int channel, List<Vector2> uvs)
		{
			// The channel is ignored: all channels share one UV list here, so setting any channel
			// replaces the others, unlike Unity, which keeps one set per channel.
			m_Uvs.Clear();
			m_Uvs.AddRange(uvs);
		}

		public void SetTriangles(List<int> triangles, int submesh)
		{
			m_Triangles = triangles.ToArray();
		}

		/// <summary>
		/// Unity stops the mesh from being readable by scripts when markNoLongerReadable is true,
		/// while this stub leaves the mesh as it was.
		/// </summary>
		public void UploadMeshData(bool markNoLongerReadable)
		{
		}
	}

	public partial class Texture : Object
	{
		internal int m_Width;
		internal int m_Height;

		public virtual int width
		{
			get { return m_Width; }
			set { m_Width = value; }
		}

		public virtual int height
		{
			get { return m_Height; }
			set { m_Height = value; }
		}

		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
	}

	public sealed partial class Texture2D : Texture
	{
		byte[] m_Encoded;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true)
		{
		}

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
		{
			m_Width = width;
			m_Height = height;
			format = textureFormat;
		}

		public TextureFormat format { get; private set; }

		public IntPtr GetNativeTexturePtr()
		{
			// This is always IntPtr.Zero here, where Unity gives the graphics API's handle for the
			// texture.
			return IntPtr.Zero;
		}

		/// <summary>Takes the size from a PNG or JPEG image and keeps its bytes; false when the data is neither.</summary>
		public bool LoadImage(byte[] data)
		{
			int w, h;
			if (!ImageSize(data, out w, out h))
				return false;
			m_Width = w;
			m_Height = h;
			m_Encoded = data;
			return true;
		}

		static bool ImageSize(byte[] d, out int w, out int h)
		{
			w = h = 0;
			if (d == null)
				return false;
			if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
			{
				w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
				h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
				return true;
			}
			if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
				return false;
			for (int i = 2; i + 9 < d.Length; )
			{
				if (d[i] != 0xFF)
					return false;
				byte marker = d[i + 1];
				if (marker >= 0xC0 && marker <= 0xC3)
				{
					h = d[i + 5] << 8 | d[i + 6];
					w = d[i + 7] << 8 | d[i + 8];
					return true;
				}
				i += 2 + (d[i + 2] << 8 | d[i + 3]);
			}
			return false;
		}

		/// <summary>The PNG bytes the texture was loaded from; a texture made in code has none to give.</summary>
		public byte[] EncodeToPNG()
		{
			// Unity encodes the current pixels as PNG, but this stub returns LoadImage's input as
			// it is, so a texture loaded from a JPEG gives JPEG bytes.
			return m_Encoded ?? new byte[0];
		}

		/// <summary>
		/// This is empty here: Unity copies the given screen rectangle into the texture, but this
		/// stub leaves the texture's size and stored bytes untouched.
		/// </summary>
		public void ReadPixels(Rect source, int destX, int destY)
		{
		}
	}

	public partial class RenderTexture : Texture
	{
		/// <summary>
		/// IsCreated always answers true here, while in Unity a new RenderTexture is not created on
		/// the GPU until Create is called or it is first used.
		/// </summary>
		bool m_Created = true;

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
		{
			m_Width = width;
			m_Height = height;
			this.depth = depth;
			this.format = format;
		}

		public int depth { get; set; }
		public RenderTextureFormat format { get; set; }

		public bool IsCreated()
		{
			return m_Created;
		}

		public void MarkRestoreExpected()
		{
		}
	}

	public struct RenderBuffer
	{
	}

	public sealed partial class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Vector2 pivot { get; private set; }
		public float pixelsPerUnit { get; private set; }

		public Rect textureRect
		{
			get { return rect; }
		}

		public Bounds bounds
		{
			get { return new Bounds((new Vector2(rect.width / 2f, rect.height / 2f) - pivot) / pixelsPerUnit, new Vector3(rect.width, rect.height, 0f) / pixelsPerUnit); }
		}

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
		{
			return Create(texture, rect, pivot, 100f);
		}

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
		{
			return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
		}
	}

	/// <summary>A camera computes its projections for real (perspective, from its Transform and field of view, on a screen of Screen's size) and renders nothing.</summary>
	public sealed partial class Camera : Behaviour
	{
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;

		public int pixelWidth
		{
			// This is always the full screen width (and pixelHeight the full height), where Unity
			// scales it by the camera's viewport rect.
			get { return Screen.width; }
		}

		public int pixelHeight
		{
			get { return Screen.height; }
		}

		/// <summary>The first enabled camera tagged MainCamera.</summary>
		public static Camera main
		{
			get
			{
				foreach (Camera c in FindObjectsOfType<Camera>())
					if (c.enabled && c.CompareTag("MainCamera"))
						return c;
				return null;
			}
		}

		Vector3 LocalDirection(Vector3 screen)
		{
			float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			float aspect = (float)pixelWidth / pixelHeight;
			return new Vector3((2f * screen.x / pixelWidth - 1f) * tan * aspect, (2f * screen.y / pixelHeight - 1f) * tan, 1f);
		}

		/// <summary>z is the distance in front of the camera.</summary>
		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			return transform.position + transform.rotation * (LocalDirection(position) * position.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			float aspect = (float)pixelWidth / pixelHeight;
			if (local.z == 0f)
				return new Vector3(0f, 0f, 0f);
			return new Vector3((local.x / (local.z * tan * aspect) + 1f) * 0.5f * pixelWidth, (local.y / (local.z * tan) + 1f) * 0.5f * pixelHeight, local.z);
		}

		public Ray ScreenPointToRay(Vector3 position)
		{
			Vector3 dir = LocalDirection(position);
			return new Ray(transform.position + transform.rotation * (dir * nearClipPlane), transform.rotation * dir);
		}
	}

	public static partial class Graphics
	{
		public static RenderBuffer activeColorBuffer
		{
			get { return new RenderBuffer(); }
		}

		public static RenderBuffer activeDepthBuffer
		{
			get { return new RenderBuffer(); }
		}

		public static void SetRenderTarget(RenderTexture rt)
		{
		}

		public static void SetRenderTarget(RenderBuffer colorBuffer, RenderBuffer depthBuffer)
		{
		}
	}

	public static partial class GL
	{
		public const int TRIANGLES = 4;

		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
		public static void Begin(int mode) { }
		public static void End() { }
		public static void Color(Color c) { }
		public static void Vertex3(float x, float y, float z) { }
	}

	public static partial class Gizmos
	{
		public static Color color { get; set; } = Color.white;
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawCube(Vector3 center, Vector3 size) { }
		public static void DrawSphere(Vector3 center, float radius) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
	}

	public sealed partial class TextMesh : Component
	{
		public string text { get; set; } = "";
		public Color color { get; set; } = Color.white;
	}

	public sealed partial class GUISkin : ScriptableObject
	{
	}

	/// <summary>
	/// The immediate-mode GUI draws nothing; the buttons a frame's OnGUI draws are kept by their labels, and a
	/// touch the host gives one of them (EngineLoop.PressGuiButton) makes the next call that draws it answer true, once.
	/// </summary>
	public partial class GUI
	{
		internal static readonly List<string> s_Drawn = new List<string>();
		internal static readonly List<string> s_Shown = new List<string>();
		internal static readonly HashSet<string> s_Pressed = new HashSet<string>();

		public static bool Button(Rect position, string text)
		{
			s_Drawn.Add(text);
			return s_Pressed.Remove(text);
		}
	}

	public enum TextureFormat
	{
		ARGB32 = 5
	}

	public enum FilterMode
	{
		Point = 0,
		Bilinear = 1,
		Trilinear = 2
	}

	public enum RenderTextureFormat
	{
		ARGB32 = 0,
		ARGBFloat = 11
	}
}
