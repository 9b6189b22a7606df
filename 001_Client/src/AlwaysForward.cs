using UnityEngine;


public class AlwaysForward : MonoBehaviour
{
    public float Speed;

    public float yRotation;

	// Update is called once per frame
    private void Update()
    {
        // Speed and yRotation are applied once per frame, not per second.
        transform.position += transform.forward * Speed;
        transform.Rotate(Vector3.up, yRotation);
    }
}
