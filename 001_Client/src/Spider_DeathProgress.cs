/*
 * A death effect for a body mesh. Death puts a death material into one slot of the body's
 * renderer, Update drives two of its shader values from curves over duration seconds, and Revive
 * restores the cached original. ShowEvent and HideEvent map "Death" and "Revive" to these calls;
 * with no body set, Start, Death and Revive do nothing.
 */
using UnityEngine;

[RequireComponent(typeof(CharBehavior_PlayFX_Runtime))]
public class Spider_DeathProgress : AnimationEventListenerComponent
{
    [SerializeField] public GameObject body;
    [SerializeField] public Material deathMaterial;
    [SerializeField] public int materialIndex = 0;
    [SerializeField] public float duration = 1.0f;

    [SerializeField] public AnimationCurve multiplierOfMaskedColor;
    [SerializeField] public AnimationCurve matcapCoef;

    private Material oldMaterial;
    private float progress = 0;
    private SkinnedMeshRenderer bodyMesh;
    private MeshRenderer[] otherBodyMeshes;
    private Material shadowMaterial;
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
        if (body == null)
            return;
        // The renderer comes from the body object, not from this one.
        bodyMesh = body.GetComponent<SkinnedMeshRenderer>();
        var mtrs = bodyMesh.materials;
        oldMaterial = mtrs[materialIndex];
        currentState = visualState.OTHER;
    }

    [ContextMenu("Death")]
    private void Death()
    {
        if (body == null)
            return;
        var mtrs = bodyMesh.materials;
        mtrs[materialIndex] = deathMaterial;
        bodyMesh.materials = mtrs;
            
        progress = duration;
        currentState = visualState.DEATH_PROGRESS;
    }

    // Update is called once per frame
    void Update()
    {
        if(currentState == visualState.OTHER)
            return;

        // p runs from 0 to 1 over the countdown.
        float p = 1f - progress / duration;

        float multiplierOfMasked = multiplierOfMaskedColor.Evaluate(p);
        float matCapCoef = matcapCoef.Evaluate(p);

        deathMaterial.SetFloat("_MulMaskedColor", multiplierOfMasked);
        deathMaterial.SetFloat("_MatCapCoef", matCapCoef);
        
        progress -= Time.deltaTime;
        // The clamp holds p at 1, so the final curve values keep being written every frame until
        // Revive.
        if (progress <= 0)
        {
            progress = 0;
        }
    }

    public void DeathEnd()
    {
        // On the next frame p becomes 1 + 1/duration, for example 2 for a duration of 1, before
        // the clamp brings it back to 1.
        progress = -1;
    }

    [ContextMenu("Revive")]
    public void Revive()
    {
        if (body == null)
            return;
        var mtrs = bodyMesh.materials;
        mtrs[materialIndex] = oldMaterial;
        bodyMesh.materials = mtrs;
        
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
