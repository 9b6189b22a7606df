/*
 * Turns this object to face the main camera each time Refresh is called, either tilting freely or
 * turning only about a fixed world axis. The camera is captured once in Start, so Refresh does
 * nothing before then or when no camera is tagged main.
 */
using UnityEngine;

public class Billboard : UpdateComponent
{
    public enum Axis { Y, YReversed, X, XReversed}

    private new Camera camera;
    private new Renderer renderer;

    [SerializeField]
    public Axis AxisUp;
    [SerializeField]
    public bool ReverseFace = false;
    [SerializeField]
    public bool VerticalOrient = false;

    private void Start()
    {
        camera = Camera.main;
        renderer = GetComponent<Renderer>();
    }
    
    public override void Refresh()
    {
        if(camera != null)
        {
            var position = camera.transform.position;
            Vector3 axis;
            if (VerticalOrient)
            {
                // Giving the target the object's own height keeps the look direction level, so the
                // object turns only about the chosen world axis.
                position.y = transform.position.y;
                axis = GetAxis(AxisUp);
            }
            else
            {
                // Rotating the chosen axis by the camera's rotation keeps the object's up in line
                // with the camera's up.
                axis = camera.transform.rotation * GetAxis(AxisUp);
            }
            transform.LookAt(position, axis);
            if(ReverseFace)
            {
                // LookAt points local +Z at the camera, and this half turn makes +Z point away
                // from it instead.
                transform.Rotate(0, 180, 0, Space.Self);
            }
        }
    }

    private Vector3 GetAxis(Billboard.Axis axis)
    {
        switch(axis)
        {
            case Billboard.Axis.Y:
                return Vector3.up;
            case Billboard.Axis.YReversed:
                return Vector3.down;
            case Billboard.Axis.XReversed:
                return Vector3.left;
            case Billboard.Axis.X:
                return Vector3.right;
        }
        return Vector3.up;
    }
}
