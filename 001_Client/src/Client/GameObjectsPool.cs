/*
 * Keeps inactive GameObject instances in one stack per prefab path so they can be reused instead
 * of loaded and instantiated again. Spawn pops a free instance, resets and reactivates it, or
 * loads the asset through ResourceSystem and tags the new instance with a BelongsToPool component
 * carrying its path. Despawn and SafeDespawn read that tag and pass the object to despawnInternal,
 * which deactivates it, parents it under a root far from the scene origin and pushes it back on
 * its stack. InitByScene creates that root, so it has to run before anything is despawned. The
 * async variants wrap loading in enumerators that callers step until MoveNext returns false.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.SceneManagement;
using UnityEngine;
using Client.Utils;
using Utils;

namespace Client {
    public class GameObjectsPool : NotSingleton<GameObjectsPool> {
        /// <summary>
        /// Holds only inactive, despawned instances. Each stack is last-in-first-out, so the most
        /// recently despawned instance is the first one reused.
        /// </summary>
        private Dictionary<string, Stack<GameObject>> freeObjects = new Dictionary<string, Stack<GameObject>>();

        /// <summary>
        /// When set, a spawn that has to load and instantiate writes a log line, but only in the
        /// editor.
        /// </summary>
        public bool LogPoolMiss;

        /// <summary>
        /// Common parent of every pooled inactive object. It stays null until InitByScene runs.
        /// </summary>
        private Transform _root;
        

        /// <summary>
        /// The root is named after the scene and moved into it, so it shares that scene's lifetime.
        /// It is placed at -1000 on every axis to keep it far from the play area.
        /// </summary>
        protected override void InitByScene (Scene scene) {
            _root = new GameObject("GameObjectsPool_" + scene.name).transform;
            _root.position = new Vector3(-1000, -1000, -1000);
            SceneManager.MoveGameObjectToScene(_root.gameObject, scene);
        }

        /// <summary>
        /// All instances are spawned before any is despawned, so every Spawn takes a free instance
        /// or makes a new one instead of getting back the one just returned. For example, with 2
        /// free and count 3, the first two spawns reuse those 2 and the third instantiates 1, so
        /// after the despawns 3 are free.
        /// </summary>
        public void Preload(string pathToPrefab, int count) {
            List<GameObject> spawned = new List<GameObject>();
            for (int index = 0; index < count; index++) {
                spawned.Add(Spawn(pathToPrefab));
            }
            for (int index = 0; index < count; index++) {
                Despawn(spawned[index]);
            }
        }

        /// <summary>
        /// Returns a pooled instance when one is free, otherwise loads and instantiates the prefab.
        /// </summary>
        public GameObject Spawn(string prefabPath) {
            GameObject result = null;
            // Pool hit: there is a stack for this path and it still holds at least one free
            // instance.
            if (freeObjects.ContainsKey(prefabPath) && freeObjects[prefabPath].Count > 0) {
                result = freeObjects[prefabPath].Pop();
                // Reset runs while the object is still inactive, before SetActive(true) makes it
                // visible again.
                IGameObjectPoolResetable resetable = result.GetComponent<IGameObjectPoolResetable>();
                if (resetable != null) {
                    resetable.Reset();
                }
                result.SetActive(true);
            } else {
                startMeasure();
                var prefab = ResourceSystem.Instance.LoadAsset<GameObject>(prefabPath);
                // Prefabs are not shipped: a placeholder stands in for one that is not there or that is one.
                result = prefab != null && prefab.GetComponent<PrefabPlaceholder>() == null ? Instantiate(prefab) : PrefabPlaceholder.Create(prefabPath);
                // GetOrAddComponent keeps a BelongsToPool that is already on the object. Setting
                // the path sends placeholders and real instances back to this path's stack when
                // they are despawned.
                var belongsToPool = result.GetOrAddComponent<BelongsToPool>();
                belongsToPool.PrefabPath = prefabPath;
                var ticks = endMeasure();
                recordInstantiateTicks(prefabPath, endMeasure());
                if (LogPoolMiss && Application.isEditor) {
                    Log.d("POOL MISS {0} -> {1} ms", prefabPath, (double)ticks / Stopwatch.Frequency);    
                }
                
            }
            recordAliveCount(prefabPath, 1);
            return result;
        }

        /// <summary>
        /// If T is missing, a placeholder gets it through PrefabPlaceholder.Add, and autoCreate
        /// adds a real T. Otherwise an error is logged and null is returned, while the spawned
        /// object stays active.
        /// </summary>
        public T SpawnAndReturnComponent<T>(string pathToPrefab, bool autoCreate = false) where T : Component {
            var result = Spawn(pathToPrefab);
            if (result != null) {
                T component = result.GetComponent<T>();
                if (component == null) {
                    if (result.GetComponent<PrefabPlaceholder>() != null) {
                        component = (T)PrefabPlaceholder.Add(result, typeof(T));
                    } else if (autoCreate) {
                        component = result.AddComponent<T>();
                    } else {
                        Log.e("Missing component {0} on prefab {1}", typeof(T), pathToPrefab);
                    }
                }
                return component;
            }
            return null;
        }
      
        /// <summary>
        /// Only objects that carry the BelongsToPool tag are accepted. They go onto this pool
        /// instance's stacks, whichever scene they are in.
        /// </summary>
        public void Despawn(GameObject despawnedObject) {
            if (despawnedObject != null) {
                var belongsToPool = despawnedObject.GetComponent<BelongsToPool>();
                if (belongsToPool != null) {
                    despawnInternal(despawnedObject, belongsToPool.PrefabPath);
                } else {
                    Log.e("Can't despawn {0}. It looks like it wasn't created by pool", despawnedObject);
                }
            } else {
                Log.e("Can't despawn null object");
            }
        }

        /// <summary>
        /// Static variant that finds the pool of the object's own scene. An untagged object is
        /// destroyed instead of being reported as an error.
        /// </summary>
        public static void SafeDespawn(GameObject despawnedObject) {
            if (despawnedObject != null) {
                var belongsToPool = despawnedObject.GetComponent<BelongsToPool>();
                if (belongsToPool != null) {
                    var instance = NotSingleton<GameObjectsPool>.InstanceForScene(despawnedObject.scene);
                    instance.despawnInternal(despawnedObject, belongsToPool.PrefabPath);
                } else {
                    GameObject.Destroy(despawnedObject);
                }
            } else {
                Log.e("Can't despawn null object");
            }
        }
        
        /// <summary>
        /// Deactivation comes before reparenting. worldPositionStays set to false keeps the local
        /// transform values unchanged under the root. The stack for a path is created lazily on its
        /// first despawn.
        /// </summary>
        private void despawnInternal(GameObject despawnedObject, string pathToPrefab) {
            despawnedObject.SetActive(false);
            despawnedObject.transform.SetParent(_root, false);

            if (!freeObjects.ContainsKey(pathToPrefab)) {
                freeObjects.Add(pathToPrefab, new Stack<GameObject>());
            }
            recordAliveCount(pathToPrefab, -1);
            freeObjects[pathToPrefab].Push(despawnedObject);
        }

        /// <summary>
        /// Returns 0 for a path that has never been despawned to.
        /// </summary>
        public int FreeObjectsCount(string pathToPrefab) {
            if (!freeObjects.ContainsKey(pathToPrefab)) return 0;
            return freeObjects[pathToPrefab].Count;
        }
      
        /// <summary>
        /// Sums free instances over every prefab path.
        /// </summary>
        public int FreeObjectsCount() {
            int count = 0;
            foreach (var kv in freeObjects) {
                count += kv.Value.Count;
            }
            return count;
        }
        
        /// <summary>
        /// A pool hit is resolved at once in the constructor through Spawn. Otherwise an
        /// asynchronous load starts, and each MoveNext polls it. On completion a non-null prefab is
        /// instantiated and tagged, while a null prefab or a null load operation leaves Object
        /// null. After Cancel, MoveNext returns false without looking at the load again.
        /// </summary>
        public class SpawnAsyncOperation : IEnumerator<GameObject> {
            private GameObjectsPool pool;
            private string prefabPath;
            private GameObject result;
            private ObjectLoadOperation<GameObject> objectLoadOperation;

            private bool isDone;
            private bool isCancelled;

            public SpawnAsyncOperation(GameObjectsPool pool, string prefabPath) {
                this.pool = pool;
                this.prefabPath = prefabPath;
                if (pool.freeObjects.ContainsKey(prefabPath) && pool.freeObjects[prefabPath].Count > 0) {
                    result = pool.Spawn(prefabPath);
                    isDone = true;
                } else {
                    objectLoadOperation = ResourceSystem.Instance.LoadAssetAsync<GameObject>(prefabPath);
                    if (objectLoadOperation == null) {
                        result = null;
                        isDone = true;
                    }
                }
            }

            bool IEnumerator.MoveNext() {
                if (isCancelled) return false;
                if (objectLoadOperation != null) {
                    isDone = objectLoadOperation.isDone;
                    if (isDone) {
                        GameObject prefab = objectLoadOperation.Object;
                        if (prefab != null) {
                            result = UnityEngine.GameObject.Instantiate(prefab);
                            var belongsToPool = result.GetOrAddComponent<BelongsToPool>();
                            belongsToPool.PrefabPath = prefabPath;
                            pool.recordAliveCount(prefabPath, 1);
                        }
                    }
                }
                // True means still loading. Callers stop stepping once it returns false.
                return !isDone;
            }

            void IEnumerator.Reset() {
            }

            void IDisposable.Dispose() {
                
            }
            
            object IEnumerator.Current {
                get { return result; }
            }

            GameObject IEnumerator<GameObject>.Current {
                get { return result; }
            }

            /// <summary>
            /// Null until the operation is done, and it stays null if the prefab could not be
            /// loaded.
            /// </summary>
            public GameObject Object {
                get { return result; } 
            }
            
            public void Cancel() {
                isCancelled = true;
            }
        }

        public SpawnAsyncOperation SpawnAsync(string prefabPath) {
            return new SpawnAsyncOperation(this, prefabPath);
        }

        /// <summary>
        /// Loads the prefab once. On the step where the load finishes, it instantiates quantity
        /// copies and passes each one straight to despawnInternal, so they start out free and
        /// inactive. Current is always null.
        /// </summary>
        public class PreloadAsyncOperation : IEnumerator {
            private GameObjectsPool pool;
            private string prefabPath;
            private int quantity;
            private ObjectLoadOperation<GameObject> objectLoadOperation;
            private bool isDone;
            
            public PreloadAsyncOperation(GameObjectsPool pool, string prefabPath, int quantity) {
                this.pool = pool;
                this.prefabPath = prefabPath;
                this.quantity = quantity;
                objectLoadOperation = ResourceSystem.Instance.LoadAssetAsync<GameObject>(prefabPath);
                if (objectLoadOperation == null) {
                    isDone = true;
                }
            }

            bool IEnumerator.MoveNext() {
                if (objectLoadOperation != null) {
                    isDone = objectLoadOperation.isDone;
                    if (isDone) {
                        GameObject prefab = objectLoadOperation.Object;
                        if (prefab != null) {
                            for (int index = 0; index < quantity; index++) {
                                var result = UnityEngine.GameObject.Instantiate(prefab);
                                var belongsToPool = result.GetOrAddComponent<BelongsToPool>();
                                belongsToPool.PrefabPath = prefabPath;
                                pool.despawnInternal(result, prefabPath);
                            }
                        }
                    }
                }
                return !isDone;
            }

            void IEnumerator.Reset() {

            }

            object IEnumerator.Current {
                get { return null; }
            }
        }

        public PreloadAsyncOperation PreloadAsync(string prefabPath, int quantity) {
            return new PreloadAsyncOperation(this, prefabPath, quantity);
        }

        /// <summary>
        /// Per-prefab statistics read by GameObjectsPoolPerformanceInfo, which turns the tick
        /// values into seconds by dividing them by Stopwatch.Frequency.
        /// </summary>
        public class PerformanceRecord {
            public int AliveCount = 0;
            public int MaxAliveCount = 0;
            public long AverageInstantiateTicks = 0;
            public int InstantiateCount = 0;
        }

        private void startMeasure() {

        }

        private long endMeasure() {
            return 0;
        }

        private void recordInstantiateTicks(string path, long ticks) {
            
        }

        private void recordAliveCount(string path, int delta) {
            
        }
    }
}
