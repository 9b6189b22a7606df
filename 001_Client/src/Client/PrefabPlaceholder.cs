using System;
using UnityEngine;

namespace Client {
    /// <summary>
    /// Prefabs are not shipped as the editor saves them: an object stands in for one that is not there, or
    /// that is described in plain form and names this class (its parts are filled before it wakes). The
    /// engine stand-in's one reader of the plain form (PlainPrefab) builds it; a prefab that is not there
    /// is blank. A component put on a placeholder gets its parts and blank values as a prefab holds them.
    /// </summary>
    public class PrefabPlaceholder : MonoBehaviour {
        public static GameObject Create(string prefabPath) {
            var description = ResourceSystem.Instance.LoadAsset<TextAsset>(prefabPath);
            var go = PlainPrefab.Read(description != null ? description.text : System.IO.Path.GetFileNameWithoutExtension(prefabPath), false);
            if (go.GetComponent<PrefabPlaceholder>() == null) {
                go.AddComponent<PrefabPlaceholder>();
            }
            return go;
        }

        /// <summary>
        /// The fields are filled before the component wakes, as the engine fills a prefab's.
        /// </summary>
        public static Component Add(GameObject go, Type type) {
            return PlainPrefab.Add(go, type);
        }
    }
}
