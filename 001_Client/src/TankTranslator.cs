/*
 * On the frame A or D is pressed, shifts the object sideways by TranslateDistance in world space
 * and, if TrailTranslationEnabled is set, shifts every child trail by the same offset.
 */
using PigeonCoopToolkit.Effects.Trails;
using UnityEngine;

public class TankTranslator : MonoBehaviour
{
    public float TranslateDistance;
    public bool TrailTranslationEnabled;

    // Update is called once per frame
    private void Update()
    {
        Vector3 translation = Vector3.zero;
        // A wins when both keys go down in the same frame; A moves along transform.right and D
        // moves against it.
        if(Input.GetKeyDown(KeyCode.A))
        {
            translation = transform.right*TranslateDistance;
        }
        else if(Input.GetKeyDown(KeyCode.D))
        {
            translation = -transform.right*TranslateDistance;
        }

        if(translation != Vector3.zero)
        {
            transform.Translate(translation, Space.World);
            if(TrailTranslationEnabled)
            {
                foreach (var trailRenderer in GetComponentsInChildren<TrailRenderer_Base>())
                {
                    trailRenderer.Translate(translation);
                }
            }
        }
    }
}
