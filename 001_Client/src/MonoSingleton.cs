using UnityEngine;

/// <summary>
/// A behaviour with one instance: the first use of Instance finds it in the scene or creates it on a
/// new GameObject, and calls Init once.
/// </summary>
public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<T>();
                if (_instance == null)
                {
                    _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
                _instance.Init();
            }
            return _instance;
        }
    }

    public static bool Exists
    {
        get { return _instance != null; }
    }

    public virtual void Init()
    {
    }

    protected virtual void OnApplicationQuit()
    {
    }
}
