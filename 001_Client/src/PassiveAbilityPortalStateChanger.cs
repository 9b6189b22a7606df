/*
 * Spawns the prefab as a child at this object's pose in Start and caches its Animator parameters;
 * SetState then makes one bool parameter true and all others false.
 */
using UnityEngine;

public class PassiveAbilityPortalStateChanger : MonoBehaviour
{
    [SerializeField] public GameObject prefab;
    private GameObject fx;
    private Animator animator;
    private AnimatorControllerParameter[] ACparams;
    // Start is called before the first frame update
    void Start()
    {
        fx = Object.Instantiate(prefab);
        fx.transform.localPosition = transform.position;
        fx.transform.localRotation = transform.rotation;
        fx.transform.parent = transform;
        animator = fx.GetComponent<Animator>();
        if (animator != null)
        {
            ACparams = animator.parameters;
        }
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void SetState(string stateName)
    {
        // Before Start runs, or when the instance has no Animator, there is nothing to set; an
        // unknown name turns every parameter off.
        if (ACparams == null)
            return;
        for(int i = 0; i < ACparams.Length; i++)
        {
            animator.SetBool(ACparams[i].name, ACparams[i].name == stateName);
        }
    }
}
