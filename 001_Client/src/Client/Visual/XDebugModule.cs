/*
 * Keeps debug GUI objects created from prefabs under an "XDebug" root and tracks them by a
 * caller-chosen id. InstantiatePrefab creates or reuses the object for an id, moves it, and sets
 * its lifetime. When an object auto-destroys itself, the callback removes its entry by GameObject
 * name, which InstantiatePrefab sets to the id. Clear and DestroyInstance destroy objects directly
 * and drop their entries.
 */
using System.Collections.Generic;
using UnityEngine;
using Visual;


namespace Client.Visual
{
    //debug
    namespace Modules
    {
        public class XDebugModule
        {
            GameObject					debugGORoot;
            Dictionary<string, DebugGUIBehaviour>	namedDebugs = new Dictionary<string, DebugGUIBehaviour>();


            public XDebugModule()
            {
                debugGORoot = GameObject.Find("XDebug");
                if (debugGORoot == null)
                    debugGORoot = new GameObject("XDebug");
            }

            public void Clear()
            {
                foreach (var dg in namedDebugs)
                    GameObject.Destroy(dg.Value.gameObject);
                // Cleared after the loop, because changing the dictionary during the foreach would
                // throw.
                namedDebugs.Clear();
            }

            public void InstantiatePrefab(string id, string path, Vector3 pos, float duration)
            {
                GameObject go;
                DebugGUIBehaviour dg;

                // An existing id reuses its object, and path is ignored; only the position and
                // lifetime are updated.
                if (namedDebugs.ContainsKey(id))
                {
                    go = namedDebugs[id].gameObject;
                    dg = namedDebugs[id];
                }
                else
                {
                    go = GameObject.Instantiate(ResourceSystem.Instance.LoadAsset<GameObject>(path));
                    go.name = id;
                    go.transform.SetParent(debugGORoot.transform);

                    // Subscribes onAutoDestroy so that a timed-out object leaves the dictionary.
                    dg = go.AddComponent<DebugGUIBehaviour>();
                    dg.OnAutoDestroy.AddListener(onAutoDestroy);

                    namedDebugs[id] = dg;
                }

                go.transform.position = pos;

                // A negative duration keeps the object until it is removed explicitly. Zero or
                // more switches to AutoDestroy with that duration; for example, 2.5 gives 2.5 of
                // the behaviour's time units.
                if (duration < 0)
                {
                    dg.Mode = DebugGUIBehaviour.LifecycleMode.Infinite;
                }
                else
                {
                    dg.Mode = DebugGUIBehaviour.LifecycleMode.AutoDestroy;
                    dg.Duration = duration;
                }
            }

            public void DestroyInstance(string id)
            {
                // An unknown id does nothing.
                if (namedDebugs.ContainsKey(id))
                {
                    GameObject.Destroy(namedDebugs[id].gameObject);
                    namedDebugs.Remove(id);
                }
            }

            public void SetText(string id, string path, string text)
            {
                if (namedDebugs.TryGetValue(id, out var d))
                {
                    d.SetText(path, text);
                }
            }

            /// <summary>
            /// Finds the entry by the object's name. This matches only while the name still equals
            /// the id set at creation; a renamed object leaves its entry behind.
            /// </summary>
            void onAutoDestroy(DebugGUIBehaviour dg)
            {
                var name = dg.gameObject.name;
                if (namedDebugs.ContainsKey(name))
                {
                    namedDebugs.Remove(name);
                }
            }
        }
    }
}
