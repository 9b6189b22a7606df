/*
 * Detaches the death effect to the scene root while keeping its world pose.
 */
using UnityEngine;

public class Townhall_Death_DetachFXandMesh : MonoBehaviour
{
    [SerializeField] public GameObject deathFX;
    
    void Death()
    {
        deathFX.transform.SetParent(null, true);
    }
}
