/*
 * Fades a sibling ParticleSystem's start-colour alpha toward zero and can stop emission on Play;
 * Stop restores emission and start colour.
 */
using UnityEngine;

namespace Visual.Tweens
{
  [AddComponentMenu("FXTween/ParticleSystem Fade Out")]
  public class ParticleSystemFadeOutTween : FXTween
  {
    private ParticleSystem ps;
    private bool initialEmission;
    private Color initialColor;

    public bool TurnOffEmission = true;

    private void Awake()
    {
      ps = GetComponent<ParticleSystem>();

      // Captured once in Awake, so Stop returns to these values rather than those present at Play.
      initialEmission = ps.emission.enabled;
      initialColor = ps.startColor;
    }

    protected override void lateUpdateTween()
    {
      // Scales the initial alpha by the remaining time, so the fade follows Duration. Already emitted particles
      // keep their colour.
      ps.startColor = new Color(ps.startColor.r, ps.startColor.g, ps.startColor.b, initialColor.a * (1 - NormalizedTime));
    }

    protected override void startTween()
    {
      if (TurnOffEmission)
      {
        var emission = ps.emission;
        emission.enabled = false;
      }
    }

    protected override void resetTween()
    {
      var emission = ps.emission;
      emission.enabled = initialEmission;
      ps.startColor = initialColor;
    }
  }
}
