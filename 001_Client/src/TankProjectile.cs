/*
 * Flies forward at Speed units per second and destroys its GameObject Lifetime seconds after
 * Start.
 */
using UnityEngine;

public class TankProjectile : MonoBehaviour
{
    public float Speed;
    public float Lifetime;

    private void Start()
    {
        Invoke("DestroySelf", this.Lifetime);
    }

    private void DestroySelf()
    {
        Destroy(this.gameObject);
    }

    // Update is called once per frame
    private void Update()
    {
        transform.position += transform.forward * Speed * Time.deltaTime;
    }
}
