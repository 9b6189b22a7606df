using UnityEngine;

public class Rotate : MonoBehaviour
{
    Vector3 angle;
    // Use this for initialization
    void Start()
    {
        angle = transform.eulerAngles;
    }

    // Update is called once per frame
    void Update()
    {
        // Turns 100 degrees per second about Y, whatever the frame rate.
        angle.y += Time.deltaTime * 100f;
        transform.eulerAngles = angle;
    }
}
