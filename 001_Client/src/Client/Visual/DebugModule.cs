/*
 * Builds and runs the battle debug visuals: a "Debug" root, a DebugWorldViewer that draws unit
 * gizmos when the ShowUnitGizmos config flag is set, and a screen-space overlay canvas that holds
 * one DebugWidget per entity. A widget is created the first time a property is set for its entity.
 * After each camera late update, every widget is moved to its unit's interpolated position
 * projected onto the screen. ConnectToBattle supplies the world used for those unit lookups, and
 * DisconnectFromBattle clears the world, the player unit, the gizmos and all widgets.
 */
using System.Collections.Generic;
using Shared;
using Shared.Battle;
using Shared.Battle.Components;
using UnityEngine;
using UnityEngine.UI;
using Visual;


namespace Client.Visual
{
    namespace Modules
    {
        public class DebugModule
        {
            public const string DEBUG_WIDGET_PREFAB_PATH = "Assets/_DATA/GUI/debug/DebugWidget.prefab";

            IWorldView                                      world;

            Transform                                       debugRoot;

            /// <summary>
            /// One widget per entity ID. Each entry owns its widget's GameObject, which is
            /// destroyed when the entry is removed.
            /// </summary>
            Dictionary<ID<IEntity>, global::Visual.DebugWidget>     debugWidgets = new Dictionary<ID<IEntity>, global::Visual.DebugWidget>();

            DebugWorldViewer                                debugWorldViewer;

            Canvas                                          debugCanvas;


            public DebugModule(CameraModule2 camera)
            {
                // Reuses an existing object with the same name, so constructing the module again
                // does not create a second root.
                var debug = GameObject.Find("Debug");
                if (debug == null)
                    debug = new GameObject("Debug");
                debugRoot = debug.transform;

                var worldViewer = GameObject.Find("UnitsGizmos");
                // A newly created object gets DebugWorldViewer at creation so GetComponent finds
                // it; a found "UnitsGizmos" object must already carry that component.
                if (worldViewer == null)
                    worldViewer = new GameObject("UnitsGizmos", typeof(DebugWorldViewer));
                debugWorldViewer = worldViewer.GetComponent<DebugWorldViewer>();
                debugWorldViewer.transform.SetParent(debugRoot, false);
                // Applies the current flag value, then binds so later changes reach the viewer
                // through showUnitGizmosChanged.
                debugWorldViewer.ShowUnitGizmos = Director.Instance.GameConfig.ShowUnitGizmos.Get();
                Director.Instance.GameConfig.ShowUnitGizmos.Bind(showUnitGizmosChanged, true);

                createDebugCanvas();

                camera.OnCameraPostLateUpdate += onCameraPostLateUpdate;
            }

            void showUnitGizmosChanged(bool newValue)
            {
                debugWorldViewer.ShowUnitGizmos = newValue;
            }

            public void ConnectToBattle(IWorldView world)
            {
                this.world = world;
            }

            public void DisconnectFromBattle()
            {
                this.world = null;
                debugWorldViewer.PlayerUnit = null;
                debugWorldViewer.RemoveAllUnits();
                RemoveAllUnits();
            }

            /// <summary>
            /// Runs after the camera's late update, so each projection uses the camera's final
            /// position for the frame. Every widget key must resolve to a unit in the connected
            /// world.
            /// </summary>
            void onCameraPostLateUpdate(Camera camera)
            {
                foreach (var debugWidget in debugWidgets)
                {
                    var unit = world.FindUnit(debugWidget.Key);
                    // WorldToScreenPoint returns pixel coordinates. On a ScreenSpaceOverlay
                    // canvas, UI positions are in screen pixels, so the result can be assigned
                    // directly.
                    Vector3 screenPosition = camera.WorldToScreenPoint(unit.Interpolation.InterpolatedPosition);
                    debugWidget.Value.transform.position = screenPosition;
                }
            }


            void createDebugCanvas()
            {
                var goRoot = new GameObject("DebugCanvas", typeof(Canvas), typeof(CanvasScaler));
                // Sized and scaled against a 1920x1080 reference with ScaleWithScreenSize, so
                // layouts made at that size scale with the real screen. Sorting order 32000 draws
                // it above canvases with a lower order.
                goRoot.GetComponent<RectTransform>().sizeDelta = new Vector2(1920, 1080);
                debugCanvas = goRoot.GetComponent<Canvas>();
                debugCanvas.sortingOrder = 32000;
                debugCanvas.renderMode = RenderMode.ScreenSpaceOverlay;

                var canvasScaler = goRoot.GetComponent<CanvasScaler>();
                canvasScaler.referenceResolution = new Vector2(1920, 1080);
                canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;

                goRoot.transform.SetParent(debugRoot, false);
            }


            public void ChangePlayerUnit(IUnit playerUnit)
            {
                debugWorldViewer.PlayerUnit = playerUnit;
            }

            public void AddUnit(IUnit unit)
            {
                debugWorldViewer.AddUnit(unit);
            }

            public void RemoveUnit(ID<IEntity> id)
            {
                debugWorldViewer.RemoveUnit(id);
                // The dictionary entry is removed before its GameObject is destroyed, so no later
                // lookup returns a destroyed widget.
                if (debugWidgets.TryGetValue(id, out global::Visual.DebugWidget debugWidget))
                {
                    debugWidgets.Remove(id);
                    GameObject.Destroy(debugWidget.gameObject);
                }
            }

            public void RemoveAllUnits()
            {
                debugWorldViewer.RemoveAllUnits();

                foreach (var debugWidget in debugWidgets)
                    GameObject.Destroy(debugWidget.Value.gameObject);
                // Cleared only after the loop, because changing a Dictionary while enumerating it
                // throws.
                debugWidgets.Clear();
            }

            public void RefreshClassType(ID<IEntity> id, IUnitClassTypeComponent component)
            {
                if (debugWidgets.TryGetValue(id, out global::Visual.DebugWidget debugWidget))
                    debugWidget.gameObject.SetActive(component.ClassType.IsAlive);
            }

            public void SetEntityProperty(ID<IEntity> entityID, string property, string value)
            {
                // The first property set for an entity instantiates the prefab, names it after the
                // ID, parents it under the canvas without keeping its world position, and hides
                // its header. Later calls reuse that widget.
                if (!debugWidgets.TryGetValue(entityID, out global::Visual.DebugWidget debugWidget))
                {
                    var go = GameObject.Instantiate(ResourceSystem.Instance.LoadAsset<GameObject>(DEBUG_WIDGET_PREFAB_PATH));
                    go.name = "debugWidget_" + entityID;
                    go.transform.SetParent(debugCanvas.transform, false);

                    debugWidget = go.GetComponent<global::Visual.DebugWidget>();
                    debugWidget.HeaderText.enabled = false;

                    debugWidgets[entityID] = debugWidget;
                }

                debugWidget.SetProperty(property, value);
            }

            public void RemoveEntityProperty(ID<IEntity> entityID, string property)
            {
                // An invalid ID acts as a wildcard and removes the property from every widget.
                if (entityID.IsValid)
                {
                    if (debugWidgets.TryGetValue(entityID, out global::Visual.DebugWidget debugWidget))
                    {
                        debugWidget.RemoveProperty(property);
                    }
                }
                else
                {
                    foreach (var debugWidget in debugWidgets)
                    {
                        debugWidget.Value.RemoveProperty(property);
                    }
                }
            }
        }
    }
}
