/*
 * Spawns pooled prefabs at an anchor over time and keeps their visibility in step. Each Emitter
 * counts down with the frame time, spawns one object at a time, and stops once its duration runs
 * out. Every spawned object gets an AutoDestroy lifetime, and its ISetVisibility component, if it
 * has one, is tracked until it self-destructs. EmitterController owns a list of emitters with
 * increasing ids, advances them in Update, drops finished ones, and pushes its Visible value to
 * each of them. Removing an emitter stops spawning but leaves its objects to expire on their own.
 */
using DBG;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Visual
{
    public class Emitter
    {
        string _pathToPrefab;
        float _timeToLive;
        float _duration;
        float _frequency;
        float _timeToInstantiate;
        Transform _emitAnchor;
        Action<GameObject> _initAction;
        Client.GameObjectsPool _pool;
        List<ISetVisibility> emittedObjects = new List<ISetVisibility>();
        bool _isVisible = true;

        public int Id { get; private set; }

        public Emitter(Client.GameObjectsPool pool, int id, string pathToPrefab, Transform emitAnchor, float timeToLive, float duration, float frequency, Action<GameObject> initAction)
        {
            _pool = pool;
            Id = id;
            _pathToPrefab = pathToPrefab;
            _timeToLive = timeToLive;
            _duration = duration;
            _frequency = frequency;
            _emitAnchor = emitAnchor;
            _initAction = initAction;
            // Zero, so the first Emit call spawns at once.
            _timeToInstantiate = 0.0f;
        }

        public void Emit(float deltaTime)
        {
            _timeToInstantiate -= deltaTime;
            if (_timeToInstantiate <= 0)
            {
                InstantiateEmittedObject();
                // Spawns at most once per call, however large deltaTime is. With frequency 4 and
                // 0.25 s frames, each call spawns, and a duration of 1 ends after four objects. A
                // frequency of 0 gives an infinite interval, so only one object is spawned.
                _timeToInstantiate = 1 / _frequency;
            }
            _duration -= deltaTime;
        }

        public bool IsEmitOver()
        {
            // With the default duration of 0, the emitter is over after its first Emit.
            return (_duration <= 0);
        }

        public void SetVisible(bool v)
        {
            if (_isVisible != v)
            {
                // Only objects still tracked, those not yet self-destructed, are updated.
                for (int i = emittedObjects.Count, j = 0; j < i; j++)
                {
                    emittedObjects[j].Visible = v;
                }
                _isVisible = v;
            }
        }

        void InstantiateEmittedObject()
        {
            // With no anchor nothing is spawned this time, but Emit still restarts the interval.
            if (_emitAnchor == null)
            {
                Log.e("Emitter.InstantiateEmittedObject: _emitAnchor is null ");
                return;
            }
            // The prefab must carry an AutoDestroy component; its lifetime starts here.
            AutoDestroy emittedObject = _pool.SpawnAndReturnComponent<AutoDestroy>(_pathToPrefab);
            emittedObject.Init(_timeToLive);
            emittedObject.OnDestroy.AddListener(onEmittedObjectDestroy);

            // Uses the CachedMonoBehavior setters when present, otherwise the transform; both
            // paths reset the rotation to identity.
            CachedMonoBehavior beh = emittedObject.GetComponent<CachedMonoBehavior>();
            if (beh != null)
            {
                beh.Position = _emitAnchor.position;
                beh.Rotation = Quaternion.identity;
            }
            else
            {
                emittedObject.transform.position = _emitAnchor.position;
                emittedObject.transform.rotation = Quaternion.identity;
            }
            ISetVisibility visible = emittedObject.GetComponent<ISetVisibility>();
            if (visible != null)
            {
                // Takes the emitter's current visibility before it is tracked.
                visible.Visible = _isVisible;
                emittedObjects.Add(visible);
            }
            else
            {
                Log.e("No visibility component");
            }

            if (_initAction != null)
            {
                _initAction(emittedObject.gameObject);
            }
        }

        /// <summary>
        /// Registered on each spawn; it stops tracking the object when its AutoDestroy fires.
        /// </summary>
        private void onEmittedObjectDestroy(AutoDestroy emittedObject)
        {
            ISetVisibility visible = emittedObject.GetComponent<ISetVisibility>();
            if (visible != null)
            {
                emittedObjects.Remove(visible);
            }
        }
    }

    public class EmitterController : ISetVisibility
    {
        int _lastId;
        List<Emitter> _emitters = new List<Emitter>();
        Client.GameObjectsPool _pool;
        bool _isVisible = true;

        public EmitterController(Client.GameObjectsPool pool)
        {
            _pool = pool;
        }

        public bool Visible
        {
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    foreach (Emitter emitter in _emitters)
                    {
                        emitter.SetVisible(value);
                    }
                }
            }
        }

        public int AddEmitter(string pathToPrefab, Transform emitAnchor, float timeToLive, float duration = 0, float frequency = 0, Action<GameObject> initAction = null)
        {
            // Ids start at 1 and only increase; the new emitter takes the controller's current
            // visibility.
            Emitter emitter = new Emitter(_pool, ++_lastId, pathToPrefab, emitAnchor, timeToLive, duration, frequency, initAction);
            emitter.SetVisible(_isVisible);
            _emitters.Add(emitter);
            return _lastId;
        }

        /// <summary>
        /// Unknown ids are ignored, and only the first match is removed.
        /// </summary>
        public void RemoveEmitter(int emitterId)
        {
            for (int i = 0; i < _emitters.Count; i++)
            {
                if (_emitters[i].Id == emitterId)
                {
                    _emitters.RemoveAt(i);
                    return;
                }
            }
        }

        public Emitter GetEmitterById(int emitterId)
        {
            for (int i = 0; i < _emitters.Count; i++)
            {
                if (_emitters[i].Id == emitterId)
                {
                    return _emitters[i];
                }
            }
            return null;
        }

        public void Update(float deltaTime)
        {
            if (_emitters.Count <= 0)
            {
                return;
            }
            for (int i = 0; i < _emitters.Count; i++)
            {
                _emitters[i].Emit(deltaTime);
                if (_emitters[i].IsEmitOver())
                {
                    // Steps back so the emitter that moved into slot i is not skipped.
                    _emitters.RemoveAt(i);
                    i--;
                }
            }
        }
    }
}
