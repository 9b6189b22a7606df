/*
 * Shows the visual objects for dispatches, which move from a source anchor to a target anchor, and
 * keeps the playing ones keyed by entity ID. AddDispatch spawns a DispatchBehaviour from this
 * scene's object pool, places it at the source anchor, gives it a line or parabolic move
 * controller, initialises it and starts playback. RemoveDispatch takes the behaviour out of the
 * dictionary, stops it, and destroys it either at once or after its fade-out. DisconnectFromBattle
 * removes everything immediately. The dictionary holds only behaviours that were created
 * successfully and are still playing.
 */
using System.Collections.Generic;
using Geom2d;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using Shared.Battle.Components;
using UnityEngine;
using Utils;
using Visual;


namespace Client.Visual
{
    namespace Modules
    {
        public class DispatchesModule
        {
            Dictionary<ID<IEntity>, global::Visual.DispatchBehaviour>                  dispatchBehaviours = new Dictionary<ID<IEntity>, global::Visual.DispatchBehaviour>();

            Transform                                           dispatchesRootTransform;
            Camera                                              _camera;

            private GameObjectsPool pool;

            public DispatchesModule(Camera camera)
            {
                var dispatchesRoot = new GameObject("Dispatches");
                dispatchesRootTransform = dispatchesRoot.transform;

                // The pool is the one tied to the scene that holds the "Dispatches" root.
                pool = GameObjectsPool.InstanceForScene(dispatchesRoot.scene);

                _camera = camera;
            }

            public void DisconnectFromBattle()
            {
                RemoveAllDispatches();
            }

            public void AddDispatch(IDispatch dispatch, IDispatchResData dispResData, AnchorUnitTransformLike from, AnchorUnitTransformLike to)
            {
                // A duplicate ID is logged and ignored; the behaviour already playing stays.
                if (dispatchBehaviours.TryGetValue(dispatch.Id, out var _))
                {
                    Log.e("Dispatch behaviour for dispatch {0} already exists", dispatch.Id);
                    return;
                }

                var dispatchBehaviour = createDispatchBehaviour(dispatch, dispResData, from, to);

                // A null result, from missing resource data or a failed spawn, is logged and never
                // registered.
                if (dispatchBehaviour == null)
                {
                    Log.e("Can't create dispatchBehaviour {0}", dispatch.EffectData.PrefabId);
                    return;
                }

                dispatchBehaviours[dispatch.Id] = dispatchBehaviour;
                dispatchBehaviour.Play();
            }

            public void RemoveDispatch(ID<IEntity> id, bool immediate = false)
            {
                if (dispatchBehaviours.TryGetValue(id, out global::Visual.DispatchBehaviour dispatchBehaviour) == false)
                {
                    Log.e("Dispatch with id {0} doesn't exist", id);
                    return;
                }

                // Removed before stopping, so a second RemoveDispatch for the same ID only logs an
                // error.
                dispatchBehaviours.Remove(id);

                dispatchBehaviour.Stop();

                // Immediate removal or a zero FadeOutDuration destroys the object now. Otherwise
                // DelayedSelfDestroy leaves time for the fade-out.
                if (immediate || dispatchBehaviour.FadeOutDuration == 0.0f)
                {
                    dispatchBehaviour.SelfDestroy();
                }
                else
                {
                    dispatchBehaviour.DelayedSelfDestroy();
                }
            }

            public void RemoveAllDispatches()
            {
                // The keys are copied into a pooled list because RemoveDispatch changes the
                // dictionary, and enumerating Keys directly while it changes would throw. Free
                // returns the list to the pool.
                var list = Shared.Pool.Lists<ID<IEntity>>.Allocate();
                list.AddRange(dispatchBehaviours.Keys);
                foreach (var id in list)
                    RemoveDispatch(id, true);
                Shared.Pool.Lists<ID<IEntity>>.Free(ref list);
            }

            public void RefreshDispatchProgress(IDispatch dispatch, IDispatchProgressComponent component)
            {
            }

            public void RefreshPosition(IDispatch dispatch)
            {
            }

            global::Visual.DispatchBehaviour createDispatchBehaviour(IDispatch dispatch, IDispatchResData dispResData, AnchorUnitTransformLike from, AnchorUnitTransformLike to)
            {
                if (dispResData != null)
                {
                    var dispatchBehaviour = pool.SpawnAndReturnComponent<global::Visual.DispatchBehaviour>(ResourcesHelper.GetResource(dispResData.PrefabId), true);
                    
                    if (dispatchBehaviour == null)
                    {
                        Log.e("Can't create DispatchBehaviour with path {0}", dispResData.PrefabId);
                        // dispatchBehaviour is null here, so the caller receives null.
                        return dispatchBehaviour;
                    }

                    dispatchBehaviour.Position = from.AnchorTransform.Position;
                    dispatchBehaviour.Rotation = from.AnchorTransform.Rotation;
                    // If the prefab also carries an FXBehaviour, the error is logged and that
                    // component is destroyed on this spawned instance only; the dispatch still
                    // goes ahead.
                    var fxBehaviour = dispatchBehaviour.GetComponent<global::Visual.FXBehaviour>();
                    if (fxBehaviour != null)
                    {
                        Log.e("Wrong usage of prefab {0} as dispatch and FX simultaneously. Check Ability!", ResourcesHelper.GetResource(dispResData.PrefabId));
                        GameObject.Destroy(fxBehaviour);
                    }
                    dispatchBehaviour.SetParent(dispatchesRootTransform);

                    BaseDispatchMoveController bdsp;
                    // IsParabolic chooses the controller. Both kinds receive the unit transform
                    // and anchor transform of each end.
                    if (dispResData.IsParabolic)
                    {
                        bdsp = MoveControllersFactory.CreateParabolicController(dispatch, dispResData, from.UnitTransform, from.AnchorTransform, to.UnitTransform, to.AnchorTransform);
                    }
                    else
                    {
                        bdsp = MoveControllersFactory.CreateLineController(dispatch, dispResData, from.UnitTransform, from.AnchorTransform, to.UnitTransform, to.AnchorTransform);
                    }

                    // The behaviour receives the move controller, the resource data, both anchors
                    // and the camera before AddDispatch calls Play.
                    dispatchBehaviour.Init(bdsp, dispResData, from.AnchorTransform, to.AnchorTransform, _camera);

                    return dispatchBehaviour;
                }
                else
                {
                    Log.e("Can't find DispatchResData for EffectID {0}", dispatch.EffectData.PrefabId);
                    return null;
                }
            }


            /// <summary>
            /// Maps the trajectory choice to a concrete move controller; each method only
            /// constructs one.
            /// </summary>
            private static class MoveControllersFactory
            {
                public static BaseDispatchMoveController CreateLineController(IDispatch dispatchData, IDispatchResData resData, TransformLike sourceTransform, TransformLike sourceAnchorTransform, TransformLike targeTransform, TransformLike targetAnchorTransform)
                {
                    return new DispatchMoveLine(dispatchData, resData, sourceTransform, sourceAnchorTransform, targeTransform, targetAnchorTransform);
                }

                public static BaseDispatchMoveController CreateParabolicController(IDispatch dispatchData, IDispatchResData resData, TransformLike sourceTransform, TransformLike sourceAnchorTransform, TransformLike targetTransform, TransformLike targetAnchorTransform)
                {
                    return new DispatchMoveParabolic(dispatchData, resData, sourceTransform, sourceAnchorTransform, targetTransform, targetAnchorTransform);
                }
            }
        }
    }
}
