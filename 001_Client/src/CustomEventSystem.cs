/*
 * Marks its object with DontDestroyOnLoad in Awake so it survives scene loads.
 */
using UnityEngine.EventSystems;
using UnityEngine;

public class CustomEventSystem : MonoBehaviour
{
    public void Awake()
    {
        MonoBehaviour.DontDestroyOnLoad(this);
    }
}
