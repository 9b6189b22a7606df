/*
 * In every LateUpdate, pins the object to its parent's world position plus a world-space offset
 * with identity rotation, ignoring the parent's rotation.
 */
using UnityEngine;

public class GlobalOffset : MonoBehaviour
{
    [SerializeField] public Vector3 _globalOffset;

    // Update is called once per frame
    void LateUpdate()
    {
        if (gameObject.transform.parent != null)
        {
            transform.position = gameObject.transform.parent.position + _globalOffset;
            transform.rotation = Quaternion.identity;
        }
    }
}
