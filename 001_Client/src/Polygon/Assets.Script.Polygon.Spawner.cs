/*
 * Owns a list of spawn points, each holding at most one model, and a cursor, _currentPoint, that
 * every per-point operation reads. Callers first move the cursor (by index, to the next point, to
 * the first occupied point or to a free one) and then create, remove or drive the model there. As
 * the player input receiver, it forwards movement and hot keys to the model under the cursor. A
 * model destroyed with DestroyImmediate compares equal to null, so its slot counts as free
 * afterwards.
 */
using System;
using System.Collections.Generic;
using Client;
using UnityEngine;
using Visual;

namespace Polygon {
    public class Spawner : MonoBehaviour, IPlayerInputReciever
    {
        /// <summary>
        /// Serializable, so the spawn point list can be filled in the inspector.
        /// </summary>
        [Serializable]
        public class SpawnPointData
        {
            public int SpawnPointId;
            public SpawnPoint SpawnPoint;
            public ModelController ModelController;
            
            public SpawnPointData(int spawnPointId, SpawnPoint spawnPoint, ModelController modelController)
            {
                SpawnPointId = spawnPointId;
                SpawnPoint = spawnPoint;
                ModelController = modelController;
            }
        }

        /// <summary>
        /// Raised at the end of InstantiateNewModel with the cursor index and the prefab name.
        /// </summary>
        public event Action<int, string> OnNewModelInstantiated = (arg1, arg2) => { };

        [SerializeField]
        private int _currentPoint;
        [SerializeField]
        private List<SpawnPointData> _spawnPoints = new List<SpawnPointData>();
        /// <summary>
        /// Reading this with an empty list throws from the indexer.
        /// </summary>
        public ModelController CurrentModelController
        {
            get
            {
                return _spawnPoints[_currentPoint].ModelController;
                
            }
        }
        public int CurrentPoint
        {
            get { return _currentPoint; }
        }
        public int SpawnPointsCount
        {
            get { return _spawnPoints.Count; }
        }
        /// <summary>
        /// Wraps to the first point, for example 2 becomes 0 with 3 points.
        /// </summary>
        public void MoveNextSpawnPoint()
        {
            _currentPoint++;
            if (_currentPoint >= _spawnPoints.Count)
            {
                _currentPoint = 0;
                
            }
        }

        /// <summary>
        /// The mode chooses between the normal and the lobby prefab. The controllers are added to
        /// the new object, the camera target is set, and the model is parented and placed at the
        /// current point. The model is stored in the slot before it is initialized, and the event
        /// is raised last, so listeners find the slot filled and the name set.
        /// </summary>
        public void InstantiateNewModel(AnimationPolygonObjectsStorage.PrefabData prefab, Polygon.PolygonMode polygonMode,
            AnimationType animationType)
        {
            GameObject model = null;
            if (polygonMode == Polygon.PolygonMode.Default)
            {
                model = Instantiate(prefab.NormalPrefab);
            }
            else
            {
                model = Instantiate(prefab.LobbyPrefab);
            }

            Utils.RemoveScripts(model);

            var modelController = model.AddComponent<ModelController>();

            var animationController = model.AddComponent<ClippedAnimationController>();
            // Lobby mode falls back to the normal untransition controller when the prefab has no
            // lobby one.
            if (polygonMode == Polygon.PolygonMode.Lobby && prefab.LobbyUntransitionController != null)
            {
                animationController.Init(prefab.LobbyUntransitionController);
            }
            else
            {
                animationController.Init(prefab.UntransitionController);
            }
            

            var blendedAnimationController = model.AddComponent<BlendedAnimationController>();
            // Uses the Animator on the instantiated object, because modelController lives on that
            // object.
            blendedAnimationController.Init(modelController.GetComponent<Animator>().runtimeAnimatorController);

            var cameraControl = FindObjectOfType<CameraControl2>();
            cameraControl.TargetTransform = new UnityTransformProvider(modelController.transform);
            
            modelController.SyncSettings();
            
            modelController.transform.parent = _spawnPoints[_currentPoint].SpawnPoint.transform;
            modelController.transform.position = _spawnPoints[_currentPoint].SpawnPoint.transform.position;
            _spawnPoints[_currentPoint].ModelController = modelController;

            modelController.Init(blendedAnimationController, animationController, animationType);
            modelController.SetName(prefab.Name);
            OnNewModelInstantiated(_currentPoint, prefab.Name);
        }

        /// <summary>
        /// Acts on the current point only and leaves the cursor where it is.
        /// </summary>
        public void RemoveModelFromSpawnPoint()
        {
            if (_spawnPoints[_currentPoint].ModelController != null)
            {
                DestroyImmediate(_spawnPoints[_currentPoint].ModelController.gameObject);
            }
        }

        public void RemoveAll()
        {
            for (int i = 0; i < _spawnPoints.Count; i++)
            {
                if (_spawnPoints[i].ModelController != null)
                {
                    DestroyImmediate(_spawnPoints[i].ModelController.gameObject);

                }
            }
        }

        /// <summary>
        /// Destroys any model already at the current point and moves the given one there, without
        /// changing its parent.
        /// </summary>
        public void SetCharacter(ModelController modelController)
        {
            if (_spawnPoints[_currentPoint].ModelController != null)
            {
                DestroyImmediate(_spawnPoints[_currentPoint].ModelController.gameObject);
            }

            modelController.transform.position = _spawnPoints[_currentPoint].SpawnPoint.transform.position;
            _spawnPoints[_currentPoint].ModelController = modelController;
        }

        /// <summary>
        /// Searches from the cursor to the end and then from 0 up to the cursor. With 4 points, the
        /// cursor at 2, and slots 2 and 3 taken while 0 is free, it moves to 0. When every slot is
        /// taken it returns false and the cursor stays.
        /// </summary>
        public bool MoveToFreePoint()
        {
            for (int i = _currentPoint; i < _spawnPoints.Count; i++)
            {
                if (_spawnPoints[i].ModelController == null)
                {
                    _currentPoint = i;
                    return true;
                }
            }

            for (int i = 0; i < _currentPoint; i++)
            {
                if (_spawnPoints[i].ModelController == null)
                {
                    _currentPoint = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With no occupied point the cursor does not move.
        /// </summary>
        public void MoveToFistBusySpawnPoint()
        {
            for (int i = 0; i < _spawnPoints.Count; i++)
            {
                if (_spawnPoints[i].ModelController != null)
                {
                    MoveToPoint(i);
                    return;
                }
            }

        }

        /// <summary>
        /// Aims the camera at the model at the new point, so that point should hold a model.
        /// </summary>
        public void MoveToPoint(int spawnPointIndex)
        {
            _currentPoint = spawnPointIndex;

            FindObjectOfType<PolygonCameraControl>().SetTarget(CurrentModelController.transform);
        }

        /// <summary>
        /// Input received while the current point is empty is ignored.
        /// </summary>
        public void Move(Vector3 direction)
        {
            if (CurrentModelController != null)
            {
                CurrentModelController.Move(direction);
            }
        }

        public void PushHotKey(int key)
        {
            if (CurrentModelController != null)
            {
                CurrentModelController.CurrentAnimationController.PlayAnimationByIndex(key);
            }
        }
    }
}
