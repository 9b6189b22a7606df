using UnityEngine;

namespace Client {
    /// <summary>
    /// Prefabs are not shipped: a blank object named after a prefab that is not there stands in for
    /// it, and takes the component a caller asks the prefab for.
    /// </summary>
    public class PrefabPlaceholder : MonoBehaviour {
        public static GameObject Create(string prefabPath) {
            var go = new GameObject(System.IO.Path.GetFileNameWithoutExtension(prefabPath));
            go.AddComponent<PrefabPlaceholder>();
            return go;
        }
    }
}
