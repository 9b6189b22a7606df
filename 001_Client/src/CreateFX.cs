/*
 * Spawns the prefab as a child, matching this object's position, rotation and scale. After
 * lifetime seconds it destroys this object, which takes the child with it.
 */
using UnityEngine;

public class CreateFX : MonoBehaviour {
    
    [SerializeField]
    public GameObject prefab = null;
    [SerializeField]
    public float lifetime = 1000;

    private void Start () {
        GameObject fx = Instantiate(prefab);
        fx.transform.localPosition = transform.position;
        fx.transform.localRotation = transform.rotation;
        fx.transform.localScale    = transform.localScale ;
        fx.transform.parent = transform;
        Invoke("DestroyMe", lifetime);
    }

    void DestroyMe()
    {
        Destroy(gameObject);
    }
}
