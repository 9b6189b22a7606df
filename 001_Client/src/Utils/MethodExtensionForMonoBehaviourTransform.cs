/*
 * Adds GetOrAddComponent extensions to Component and GameObject that return the existing T on the
 * GameObject or attach a new one.
 */
using UnityEngine;

namespace Utils
{
  public static class MethodExtensionForMonoBehaviourTransform
  {
    public static T GetOrAddComponent<T>(this Component comp) where T : Component
    {
      var component = comp.GetComponent<T>();
      if (component == null)
      {
        component = comp.gameObject.AddComponent<T>();
      }

      return component;
    }

    public static T GetOrAddComponent<T>(this GameObject go) where T : Component
    {
      var component = go.GetComponent<T>();
      if (component == null)
      {
        component = go.AddComponent<T>();
      }

      return component;
    }
  }
}
