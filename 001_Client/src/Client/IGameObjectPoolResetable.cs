namespace Client {
    /// <summary>
    /// A pooled object's part that GameObjectsPool resets when it hands the object out again.
    /// </summary>
    public interface IGameObjectPoolResetable {
        void Reset();
    }

    /// <summary>
    /// Marks an instance GameObjectsPool created, with the prefab path whose stack it goes back to.
    /// </summary>
    public class BelongsToPool : UnityEngine.MonoBehaviour {
        public string PrefabPath;
    }
}
