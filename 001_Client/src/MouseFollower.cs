/*
 * While the left mouse button is held, this moves the object to the cursor and turns emission on
 * for every trail in Trails; on release, emission is switched off.
 */
using PigeonCoopToolkit.Effects.Trails;
using System.Collections.Generic;
using UnityEngine;

public class MouseFollower : MonoBehaviour
{
    public List<TrailRenderer_Base> Trails;

    private Camera _camera;

    // Use this for initialization
    private void Start()
    {
        _camera = Camera.main;
    }

    // Update is called once per frame
    private void Update()
    {
        bool emit;
        if (Input.GetMouseButton(0))
        {
            emit = true;

            // A depth of nearClipPlane + 0.01 places the point just beyond the near plane, so it
            // stays in view directly under the cursor.
            transform.position =
                _camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, _camera.nearClipPlane + 0.01f));
        }
        else
        {
            emit = false;
        }

        int i;
        int j;
        for (i = 0, j = Trails.Count; i < j; i++)
        {
            Trails[i].Emit = emit;
        }
    }
}
