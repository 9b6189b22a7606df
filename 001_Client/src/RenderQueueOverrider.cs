/*
 * When the object wakes, its renderer's material is replaced by the scene's RenderQueueManager
 * copy for the chosen band. OnValidate stores that band's starting queue in ActualRenderQueue so
 * it can be seen in the inspector.
 */
using UnityEngine;
using Client;
using Client.Utils;

[RequireComponent(typeof(Renderer))]
public class RenderQueueOverrider : MonoBehaviour
{
	public RenderQueueManager.RenderOrder RenderOrder;

	/// <summary>
	/// Shows the start of the band, not the exact slot the copy was given.
	/// </summary>
	public int ActualRenderQueue;

	private void Awake()
	{
		Renderer renderer = GetComponent<Renderer>();
		if (renderer != null)
		{
			RenderQueueManager manager = NotSingleton<RenderQueueManager>.InstanceForScene(gameObject.scene);
			// The shared material is the prototype, so renderers that share a material and a band
			// end up with one common copy.
			renderer.material = manager.Acquire(renderer.sharedMaterial, RenderOrder);	
			OnValidate();
		}
	}
	
	private void OnValidate()
	{
		RenderQueueManager manager = NotSingleton<RenderQueueManager>.InstanceForScene(gameObject.scene);
		ActualRenderQueue = manager.RQPositionOf(RenderOrder);
	}
}
