/*
 * Hides this object _showTime seconds after each enable, and CancelInvoke restarts the timer.
 */
using UnityEngine;

public class FXAutoHide : MonoBehaviour
{
    [SerializeField]
    private float _showTime = 1f;
    
    void HideMe()
    {
        gameObject.SetActive(false);
    }

    void OnEnable()
    {
        CancelInvoke();
        Invoke("HideMe", _showTime);
    }
}
