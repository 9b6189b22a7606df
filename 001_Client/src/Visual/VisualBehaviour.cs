/*
 * Base class for on-screen objects that exposes position and rotation through
 * IVisualObjectTransformProvider; UnityTransformProvider offers the same view over a plain
 * Transform. It also moves renderers onto render-queue copies of their materials, obtained from
 * the scene's RenderQueueManager. The queue is chosen by the object's tag, for either one
 * transform or a whole child subtree.
 */
using UnityEngine;
using Shared;

namespace Visual
{
	public class UnityTransformProvider: IVisualObjectTransformProvider
	{
		private readonly Transform mTransform;

		/// <summary>
		/// Each property read returns the live transform value, not a copy taken here.
		/// </summary>
		public UnityTransformProvider(Transform transform) {
			mTransform = transform;
		}

		public Vector3 Position
		{
			get
			{
				return mTransform.position;
			}
		}

		public Quaternion Rotation
		{
			get
			{
				return mTransform.rotation;
			}
		}
	}

	public abstract class VisualBehaviour : CachedMonoBehavior, IVisualObjectTransformProvider
	{
		protected VisualBehaviour()
		{
		}

		/// <summary>
		/// The search starts from the children, so a renderer on this object's own transform is not
		/// touched. ReorderTransparentRenderer covers that one.
		/// </summary>
		protected void ReorderChildrenTransparentRenderers()
		{
			var rqPlacer = Client.RenderQueueManager.InstanceForScene(gameObject.scene);
			for (int i = 0, c = ChildCount; i < c; i++) {
				Traverse(GetChild(i), rqPlacer);
			}
		}

		protected void ReorderTransparentRenderer()
		{
			var rqPlacer = Client.RenderQueueManager.InstanceForScene(gameObject.scene);
			AdjustRenderer(ShowTransform(), rqPlacer);
		}

		private static void AdjustRenderer(Transform obj, Client.RenderQueueManager rqPlacer)
		{
			var renderer = obj.GetComponent<Renderer>();
			if (renderer != null)
			{
				// pick target queue
				Client.RenderQueueManager.RenderOrder targetQueue;
				// Untagged objects and unknown tags both go to the middle queue. Unknown tags are
				// also logged when asserts are on.
				switch (obj.tag)
				{
				case "TransparentBottom":
					targetQueue = Client.RenderQueueManager.RenderOrder.TransparentBottom;
					break;
				case "TransparentTop":
					targetQueue = Client.RenderQueueManager.RenderOrder.TransparentTop;
					break;
				case "Untagged":
					targetQueue = Client.RenderQueueManager.RenderOrder.TransparentMiddle;
					break;
				default:
					targetQueue = Client.RenderQueueManager.RenderOrder.TransparentMiddle;
					if(DBG.Diagnostics.AssertsOn)
					{
						var name = string.Empty;
						// The path is built from the object up to the root. For Mesh under Body
						// under Root it becomes "Mesh.", then "Body.Mesh.", then
						// "Root.Body.Mesh.".
						for (Transform t = obj; t != null; t = t.parent) 
						{
							name = t.name + "." + name;
						}
						Log.e ("Game object '{0}' has unknown tag = '{1}'", name, obj.tag);	
					}
					break;
				}

				// place materials to queue
				var mats = renderer.sharedMaterials;
				// With several materials, or none, a fresh array is built and assigned back as a
				// whole rather than edited in place.
				if (mats.Length == 1)
				{
					var myMaterial = rqPlacer.Acquire(mats[0], targetQueue);
					renderer.sharedMaterial = myMaterial;
				}
				else
				{
					var newMats = new Material[mats.Length];
					for (int i = 0; i < newMats.Length; i++) {
						newMats [i] = rqPlacer.Acquire (mats [i], targetQueue);
					}
					renderer.sharedMaterials = newMats;
				}
			}
		}

		private static void Traverse(Transform obj, Client.RenderQueueManager rqPlacer)
		{
			AdjustRenderer(obj, rqPlacer);

			for (int i = 0, c = obj.childCount; i < c; i++) {
				Traverse (obj.GetChild(i), rqPlacer);
			}
		}

		/// <summary>
		/// Explicit implementations forward the cached Position and Rotation of this behaviour.
		/// </summary>
		Vector3 IVisualObjectTransformProvider.Position
		{
			get
			{
				return Position;
			}
		}

		Quaternion IVisualObjectTransformProvider.Rotation
		{
			get
			{
				return Rotation;
			}
		}
	}
}
