// Stand-in for the Unity engine (not rebuilt): the UI's layout components hold their settings; nothing
// is laid out or drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public partial class LayoutElement : UIBehaviour
	{
		public float minWidth { get; set; } = -1f;
		public float minHeight { get; set; } = -1f;
		public float preferredWidth { get; set; } = -1f;
	}

	public abstract partial class LayoutGroup : UIBehaviour
	{
	}

	public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
	}

	public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
	}

	public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
	}

	public partial class CanvasScaler : UIBehaviour
	{
		public enum ScaleMode
		{
			ConstantPixelSize = 0,
			ScaleWithScreenSize = 1,
			ConstantPhysicalSize = 2
		}

		public ScaleMode uiScaleMode { get; set; }
		public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
	}

	public partial class Outline : UIBehaviour
	{
	}
}
