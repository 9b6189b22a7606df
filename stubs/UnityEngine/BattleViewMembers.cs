// Stand-in for the Unity engine (not rebuilt): members the battle view calls that the rest of the
// stand-in does not hold. Like the other graphics, they keep what is set and draw nothing.

namespace UnityEngine.UI
{
	public abstract partial class Graphic
	{
		public virtual Material material { get; set; }

		public virtual void SetMaterialDirty()
		{
		}
	}

	public partial class VertexHelper
	{
		public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
		{
		}

		public void AddTriangle(int idx0, int idx1, int idx2)
		{
		}
	}
}

namespace UnityEngine
{
	public partial class AnimationCurve
	{
		public Keyframe this[int index]
		{
			get { return m_Keys[index]; }
		}
	}
}

namespace UnityEngine
{
	// As in the engine, a canvas lives on a RectTransform.
	[RequireComponent(typeof(RectTransform))]
	public sealed partial class Canvas
	{
	}
}
