/*
 * Creates a new child copy of the prefab each time this object is enabled and destroys it when
 * disabled, so every activation gets a fresh instance.
 */
using UnityEngine;

public class CreateFX_DestroyAfterDeactivate : MonoBehaviour
{

    [SerializeField]
    public GameObject prefab = null;

    GameObject fx = null;

    private void OnEnable()
    {
        fx = Instantiate(prefab);
        fx.transform.localPosition  = transform.position;
        fx.transform.localRotation  = transform.rotation;
        fx.transform.localScale     = transform.localScale;
        fx.transform.parent         = transform;        
    }

    private void OnDisable()
    {        
        Destroy(fx);
    }
}
