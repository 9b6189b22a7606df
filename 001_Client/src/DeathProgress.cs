/*
 * Plays a death dissolve on a character. Death swaps a death material into one slot, Update
 * animates that material from curves over duration seconds, and Revive puts the original back.
 * ShowEvent and HideEvent map the "Death" and "Revive" names to these calls, and a death effect
 * runs alongside through the required component.
 */
using UnityEngine;

[RequireComponent(typeof(CharBehavior_PlayFX_Runtime))]
public class DeathProgress : AnimationEventListenerComponent
{
    [SerializeField] public Material deathMaterial;
    [SerializeField] public int materialIndex = 0;
    [SerializeField] public float duration = 1.0f;
    [SerializeField] public float colorMul = 1.0f;

    [SerializeField] public AnimationCurve eraseAnimation;
    [SerializeField] public Gradient colorAnimation;

    // Для добавления эффектов при смерти
    [SerializeField] public GameObject deathFX;                                                                   // Префаб взрыва при смерти
    [SerializeField] public Shared.Constants.AnchorType deathFXAnchorName = Shared.Constants.AnchorType.CHEST;     // Анкор, к которому привязывается взрыв
    [SerializeField] public float deathFXLifetime = 1f;
    [SerializeField] public float deathFXStartDelay = 0f;

    [SerializeField] private CharBehavior_PlayFX_Runtime fx;
    [SerializeField] private SkinnedMeshRenderer bodyMesh;
    [SerializeField] private MeshRenderer[] otherBodyMeshes;
    private Material oldMaterial;
    private float progress = 0;
    private Color oldShadowColor;

    enum visualState
    {
        OTHER,
        DEATH_PROGRESS,
        DEATH_AFTER_PROGRESS
    }
    private visualState currentState = visualState.OTHER; 


    void Start()
    {
        // The original material and its color are cached here, before any Death, so Revive can
        // restore them.
        var mtrs = bodyMesh.materials;
        oldShadowColor = mtrs[materialIndex].color;
        oldMaterial = mtrs[materialIndex];
        currentState = visualState.OTHER;

        if (fx == null)
            fx = GetComponent<CharBehavior_PlayFX_Runtime>();

        if (deathFX != null)
            fx.Init(gameObject, deathFXAnchorName, deathFX, deathFXLifetime, deathFXStartDelay);
    
    }

    [ContextMenu("Death")]
    private void Death()
    {
        var mtrs = bodyMesh.materials;
        // Every other mesh gets the whole body material array, not just the swapped slot.
        mtrs[materialIndex] = deathMaterial;
        bodyMesh.materials = mtrs;
        if (otherBodyMeshes != null)
        {
            for (int i = 0; i < otherBodyMeshes.Length; i++)
            {
                otherBodyMeshes[i].materials = mtrs;
            }
        }
        progress = duration;
        currentState = visualState.DEATH_PROGRESS;
        fx.Play();
    }

    // Update is called once per frame
    void Update()
    {
        if(currentState == visualState.OTHER)
            return;

        // After the countdown, erase is pinned at 1 every frame until Revive.
        if (currentState == visualState.DEATH_AFTER_PROGRESS)
        {
            oldMaterial.color = Color.white;
            deathMaterial.SetFloat("_EraseProgress", 1);
            return;
        }

        // p runs from 0 to 1 as progress counts down from duration.
        float p = 1f - progress / duration;
        float erase = eraseAnimation.Evaluate(p);
        // Multiplying a Color by a float also scales its alpha, so colorMul changes the blend
        // weight too. For example, gradient (1, 0, 0, 0.5) with colorMul 1 lerps halfway from
        // white to give (1, 0.5, 0.5), and alpha is then forced to 1.
        Color c = colorAnimation.Evaluate(p) * colorMul;
        Color color = Color.Lerp(Color.white, c, c.a);
        color.a = 1;
        // Update writes to deathMaterial itself, the same object Death put in the renderer slot,
        // so these values show on the body.
        deathMaterial.SetFloat("_EraseProgress", erase);
        deathMaterial.color = color;

        // The cached original material fades toward white with the erase value and keeps its own
        // alpha.
        Color oldCol = Color.Lerp(oldShadowColor, new Color(1,1,1, oldShadowColor.a), erase);
        oldMaterial.color = oldCol;
        
        progress -= Time.deltaTime;
        if (progress <= 0)
        {
            currentState = visualState.DEATH_AFTER_PROGRESS;
        }
    }

    public void DeathEnd()
    {
        // A negative progress makes the next countdown frame its last, so the state jumps straight
        // to finished.
        progress = -1;
        if (fx != null)
            fx.Stop();
    }

    [ContextMenu("Revive")]
    public void Revive()
    {
        var mtrs = bodyMesh.materials;
        mtrs[materialIndex] = oldMaterial;
        mtrs[materialIndex].color = oldShadowColor;
        bodyMesh.materials = mtrs;
        if (otherBodyMeshes != null)
        {
            for (int i = 0; i < otherBodyMeshes.Length; i++)
            {
                otherBodyMeshes[i].materials = mtrs;
            }
        }
        
        currentState = visualState.OTHER;
    }

    public override void ShowEvent(string name)
    {
        if (name == "Death")
        {
            Death();
        }
        
        if (name == "Revive")
        {
            Revive();
        }
    }

    public override void HideEvent(string name)
    {
        if (name == "Death")
        {
            DeathEnd();
        }
    }
}
