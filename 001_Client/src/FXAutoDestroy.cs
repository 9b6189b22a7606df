/*
 * Deactivates this object, rather than destroying it, lifetime seconds after each enable.
 */
using UnityEngine;

public class FXAutoDestroy : MonoBehaviour {

    public float lifetime = 1.0f;

    void HideMe()
    {
        gameObject.SetActive(false);
    }

    void OnEnable()
    {
        CancelInvoke();
        Invoke("HideMe", lifetime);
    }
}
