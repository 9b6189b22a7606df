/*
 * Each physics step moves the object forward by Speed units and scrolls TrailMaterial's texture
 * horizontally by TrailSpeed; neither value is scaled by time.
 */
using UnityEngine;

public class TankAlwaysForward : MonoBehaviour
{
    public Material TrailMaterial;
    public float Speed;
    public float TrailSpeed;

    private void FixedUpdate()
    {
        transform.position += transform.forward * Speed;
        TrailMaterial.mainTextureOffset = new Vector2(TrailMaterial.mainTextureOffset.x + TrailSpeed,
                                                      TrailMaterial.mainTextureOffset.y);
    }
}
