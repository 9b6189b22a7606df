/*
 * Helpers that destroy a GameObject in a way suited to editor or player, and that find or create a
 * scene-surviving singleton component.
 */
using UnityEngine;

namespace Utils
{
  public static class GameObjectUtils
  {
    public static void DestroyGameObject(GameObject gameObject)
    {
      if (Application.isEditor)
      {
        Object.DestroyImmediate(gameObject);
      }
      else
      {
        Object.Destroy(gameObject);
      }
    }

    public static T CreateOrGetSingletonBehaviour<T>(string name = null) where T : MonoBehaviour
    {
      var behaviour = Object.FindObjectOfType<T>();
      // When none exists, a new GameObject named by the argument, or by the type name if that is
      // null or empty, is created with T and kept across scene loads.
      if (behaviour == null)
      {
        if (string.IsNullOrEmpty(name))
        {
          name = typeof (T).Name;
        }

        var go = new GameObject(name, typeof (T));
        behaviour = go.GetComponent<T>();
        Object.DontDestroyOnLoad(go);
      }

      return behaviour;
    }
  }
}
