/*
 * Fades this renderer's colour alpha from the material colour toward zero through a property
 * block, and Stop clears the block. Awake caches the renderer, the _Color ID and the material;
 * without a renderer it logs an error and both overrides do nothing.
 */
using UnityEngine;

namespace Visual.Tweens
{
  [RequireComponent(typeof (Renderer))]
  [AddComponentMenu("FXTween/Material Fade Out")]
  public class MaterialFadeOutTween : FXTween
  {
    private Material material;
    private Renderer cachedRenderer;
    private MaterialPropertyBlock propertyBlock;

    private int colorID;

    private void Awake()
    {
      cachedRenderer = GetComponent<Renderer>();
      if (cachedRenderer != null)
      {
        colorID = Shader.PropertyToID("_Color");
        propertyBlock = new MaterialPropertyBlock();
        // Renderer.material gives this renderer its own material instance rather than the shared
        // one.
        material = cachedRenderer.material;
      }
      else
      {
        Log.e("MaterialFadeOutTween attached to gameObject which doesn't have Renderer {0}", name);
      }
    }

    protected override void lateUpdateTween()
    {
      if (cachedRenderer != null)
      {
        // Reading the block first keeps other overrides already on the renderer.
        cachedRenderer.GetPropertyBlock(propertyBlock);
        // Starts from the material colour each frame, so alpha scales by 1 - NormalizedTime.
        var color = (Vector4) material.color;
        propertyBlock.SetColor(colorID, new Color(color.x, color.y, color.z, color.w * (1 - NormalizedTime)));
        cachedRenderer.SetPropertyBlock(propertyBlock);
      }
    }

    protected override void resetTween()
    {
      if (cachedRenderer != null)
      {
        cachedRenderer.SetPropertyBlock(null);
      }
    }
  }
}
