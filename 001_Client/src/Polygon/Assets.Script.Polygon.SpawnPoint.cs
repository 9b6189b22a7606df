/*
 * Marks a spawn location and draws a red sphere of radius 0.5 there in the editor.
 */
using UnityEngine;

namespace Polygon {
    public class SpawnPoint : MonoBehaviour
    {
        void OnDrawGizmos()
        {
            Gizmos.color = Color.red;
            Gizmos.DrawSphere(transform.position, 0.5f);
        }
    }
}
