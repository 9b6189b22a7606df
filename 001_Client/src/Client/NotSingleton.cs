using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Client {
	/// <summary>
	/// One instance per scene: InstanceForScene creates it on a new GameObject in that scene on first
	/// use and calls InitByScene once; it goes with the scene.
	/// </summary>
	public class NotSingleton<T> : MonoBehaviour where T : NotSingleton<T> {
		private static readonly Dictionary<Scene, T> mInstances = new Dictionary<Scene, T>();

		public static T InstanceForScene(Scene scene) {
			T instance;
			if (!mInstances.TryGetValue(scene, out instance) || instance == null) {
				var go = new GameObject(typeof(T).Name);
				SceneManager.MoveGameObjectToScene(go, scene);
				instance = go.AddComponent<T>();
				mInstances[scene] = instance;
				instance.InitByScene(scene);
			}
			return instance;
		}

		protected virtual void InitByScene(Scene scene) {
		}
	}
}
