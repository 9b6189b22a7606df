/*
 * Fades every renderer and particle system under this object, inactive ones included. Start
 * records shared-material colours, particle start colours and emission flags in arrays indexed
 * like the component arrays; each late update writes those colours back with alpha scaled by 1 -
 * NormalizedTime, using per-renderer property blocks so shared materials are unchanged. Play can
 * stop emission, and Stop clears the blocks and restores particle settings.
 */
using UnityEngine;

namespace Visual.Tweens
{
  [AddComponentMenu("FXTween/All Fade Out")]
  public class AllFadeOutTween : FXTween
  {
    private Renderer[] cachedRenderers;
    private Material[] materials;
    private Color[] initialMaterialColors;
    private MaterialPropertyBlock[] propertyBlocks;

    private ParticleSystem[] particleSystems;
    private Color[] initialParticleSystemColors;
    private bool[] initialEmissions;

    private int colorID;

    public bool TurnOffEmission = true;

    /// <summary>
    /// Every override checks this, since Play or Stop can arrive before Start has filled the
    /// arrays; until then they do nothing.
    /// </summary>
    private bool mInitialized = false;

    private void Start()
    {
      colorID = Shader.PropertyToID("_Color");
      cachedRenderers = GetComponentsInChildren<Renderer>(true);

      materials = new Material[cachedRenderers.Length];
      initialMaterialColors = new Color[cachedRenderers.Length];
      propertyBlocks = new MaterialPropertyBlock[cachedRenderers.Length];
      for (var i = 0; i < cachedRenderers.Length; ++i)
      {
        // The shared material is only read, so no per-renderer material copy is created.
        materials[i] = cachedRenderers[i].sharedMaterial;
        if (!materials[i].HasProperty("_Color"))
        {
          Log.e("Material {0} on gameobject {1} doesn't have _Color property which is required by AllFadeOutTween. Ask FX guys about it",
            materials[i].name, gameObject.name);
        }
        else
        {
          initialMaterialColors[i] = materials[i].color;
        }

        propertyBlocks[i] = new MaterialPropertyBlock();
      }

      particleSystems = GetComponentsInChildren<ParticleSystem>(true);
      initialParticleSystemColors = new Color[particleSystems.Length];
      initialEmissions = new bool[particleSystems.Length];
      for (var i = 0; i < particleSystems.Length; ++i)
      {
        initialParticleSystemColors[i] = particleSystems[i].startColor;
        // Kept so resetTween can restore emission after startTween switches it off.
        initialEmissions[i] = particleSystems[i].emission.enabled;
      }

      mInitialized = true;
    }

    protected override void lateUpdateTween()
    {
      if (mInitialized)
      {
        for (var i = 0; i < cachedRenderers.Length; ++i)
        {
          // Reading the block back first keeps other overrides already on the renderer alongside
          // the new colour.
          cachedRenderers[i].GetPropertyBlock(propertyBlocks[i]);
          // The alpha is always scaled from the colour captured in Start, so it follows
          // NormalizedTime directly: at t = 0.1 then 0.2, alpha goes 1 → 0.9 → 0.8.
          var color = (Vector4) initialMaterialColors[i];
          propertyBlocks[i].SetColor(colorID,
            new Color(color.x, color.y, color.z, color.w * (1 - NormalizedTime)));
          cachedRenderers[i].SetPropertyBlock(propertyBlocks[i]);
        }

        for (var i = 0; i < particleSystems.Length; ++i)
        {
          // Scaled from the initial colour the same way. Only particles emitted after the change take the new
          // startColor.
          particleSystems[i].startColor = new Color(initialParticleSystemColors[i].r, initialParticleSystemColors[i].g, initialParticleSystemColors[i].b, initialParticleSystemColors[i].a * (1 - NormalizedTime));
        }
      }
    }

    protected override void startTween()
    {
      // With TurnOffEmission set, no new particles spawn while existing ones live out their
      // lifetime.
      if (mInitialized && TurnOffEmission)
      {
        for (var i = 0; i < particleSystems.Length; ++i)
        {
          var emission = particleSystems[i].emission;
          emission.enabled = false;
        }
      }
    }

    protected override void resetTween()
    {
      if (mInitialized)
      {
        for (var i = 0; i < cachedRenderers.Length; ++i)
        {
          // A null block removes all overrides, returning the renderer to its shared material's
          // colour.
          cachedRenderers[i].SetPropertyBlock(null);
        }

        for (var i = 0; i < particleSystems.Length; ++i)
        {
          particleSystems[i].startColor = initialParticleSystemColors[i];
          var emission = particleSystems[i].emission;
          emission.enabled = initialEmissions[i];
        }
      }
    }
  }
}
