/*
 * Helpers for stripping all behaviours from a GameObject and for finding a scene behaviour,
 * logging an error when none exists.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Polygon
{
    public static class Utils
    {
        /// <summary>
        /// Unity will not remove a component that another component requires. So types marked
        /// [RequireComponent] (on the type itself, since inherit is false) are destroyed first. The
        /// second pass skips those, which now compare equal to null through Unity's overloaded ==.
        /// </summary>
        public static void RemoveScripts(GameObject gameObject)
        {
            MonoBehaviour[] monoBehaviours = gameObject.GetComponents<MonoBehaviour>();

            foreach (MonoBehaviour mb in monoBehaviours)
            {
                Type t = mb.GetType();

                bool isRequireComponent = t.IsDefined(typeof(RequireComponent), false);

                if (isRequireComponent)
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
            
            foreach (MonoBehaviour mb in monoBehaviours)
            {
                if (mb == null)
                {
                    continue;
                }

                UnityEngine.Object.DestroyImmediate(mb);
            }
        }
        

        /// <summary>
        /// Returns whatever FindObjectOfType finds, or null after logging errorMessage, so callers
        /// still need a null check.
        /// </summary>
        public static T FindMonoBehavior<T>(string errorMessage) where T : MonoBehaviour
        {
            T result = UnityEngine.Object.FindObjectOfType<T>();

            if (result == null)
            {
                Log.e(errorMessage);
            }

            return result;
        }
    }
}
