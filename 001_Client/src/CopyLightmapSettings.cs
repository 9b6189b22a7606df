/*
 * Copies another renderer's lightmap index and scale-offset onto this renderer while enabled, in
 * edit and play mode; when disabled it sets the index to -1, so this renderer uses no lightmap.
 * Enabling, disabling, inspector edits and the context menu all go through UpdateLightmap.
 */
using UnityEngine;

[RequireComponent(typeof (Renderer))]
[ExecuteInEditMode]
public class CopyLightmapSettings : MonoBehaviour
{
  public Renderer FromRenderer;

  private Renderer renderer;

  private void OnEnable()
  {
    UpdateLightmap();
  }

  private void OnDisable()
  {
    UpdateLightmap();
  }

  [ContextMenu("Copy lightmaps")]
  public void UpdateLightmap()
  {
    if (enabled)
    {
      if (FromRenderer != null)
      {
        if (renderer == null)
        {
          renderer = GetComponent<Renderer>();
        }

        renderer.lightmapIndex = FromRenderer.lightmapIndex;
        renderer.lightmapScaleOffset = FromRenderer.lightmapScaleOffset;
      }
    }
    else
    {
      if (renderer == null)
      {
        renderer = GetComponent<Renderer>();
      }

      renderer.lightmapIndex = -1;
    }
  }

  private void OnValidate()
  {
    UpdateLightmap();
  }
}
