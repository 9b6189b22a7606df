/*
 * Spins the object about Y at RotateSpeed degrees per second and pulses its scale around the size
 * cached in Start.
 */
using UnityEngine;

public class ElectricNet_LocalAnimation : MonoBehaviour
{

    public float RotateSpeed = 100.0f;

    public float ScaleSpeed = 10.0f;
	public float ScaleXZAmpl = 0.3f;

    private Vector3 localScale;


    void Update ()
    {
        transform.Rotate (0, Time.deltaTime * RotateSpeed, 0);
        var scl = localScale;
        //масштабируем ОСЬ У (вдоль электричества)
        scl.y *= Mathf.Sin (Time.fixedTime * ScaleSpeed);
        scl.x += Mathf.Sin (Time.fixedTime * ScaleSpeed * 0.4f) * ScaleXZAmpl;
        scl.z += Mathf.Sin (Time.fixedTime * ScaleSpeed * 0.4f) * ScaleXZAmpl;
        transform.localScale = scl;
    }

    // Use this for initialization
    void Start ()
    {
        localScale = transform.localScale;
    }
}
