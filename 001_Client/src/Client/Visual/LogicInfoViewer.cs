/*
 * Keeps one pooled scene object per logic item reported by the battle, keyed by its Id. Adding
 * spawns the prefab that matches the item's InfoType and initialises it. It then parents the
 * object under its owner's object if that owner is already registered, otherwise under a shared
 * "Logic" root. Later updates reach the same object by Id. Removal is deferred: the object is only
 * marked, and Update despawns marked objects and drops them from both collections, while
 * DisconnectFromBattle despawns everything at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Client.Visual
{
    using Client.Visual.Modules;
    using global::Visual;

    using Shared;
    using Shared.Battle;

    public class LogicInfoViewer : ILogicInfoPresenter
    {
        private const string RECT_GEOM_LOGIC_PREFAB = "Assets/_DATA/Prefabs/Logic/RectLogic.prefab";
        private const string CIRCLE_GEOM_LOGIC_PREFAB = "Assets/_DATA/Prefabs/Logic/CircleLogic.prefab";
        private const string CIRCLE_SECTOR_GEOM_LOGIC_PREFAB = "Assets/_DATA/Prefabs/Logic/CircleSectorLogic.prefab";
        private CameraModule2 mCamera;

        /// <summary>
        /// Lookup by Id for updates, removals and owner parenting; it is filled, emptied and
        /// cleared together with mLogicList, so both always hold the same objects.
        /// </summary>
        private Dictionary<ID<ILogicInfo>, LogicInfoMonoBehavior> mLogicDict
            = new Dictionary<ID<ILogicInfo>, LogicInfoMonoBehavior>();

        /// <summary>
        /// Index-ordered copy that Update scans so entries can be removed during the scan.
        /// </summary>
        private List<LogicInfoMonoBehavior> mLogicList
            = new List<LogicInfoMonoBehavior>();

        private Transform mParentTransform;
        private GameObjectsPool mPool;

        public LogicInfoViewer(CameraModule2 camera)
        {
            mCamera = camera;

            // Root object that parents every visualizer without a registered owner; its scene also
            // selects which pool is used.
            var go = new GameObject("Logic");
            this.mParentTransform = go.transform;
            this.mPool = NotSingleton<GameObjectsPool>.InstanceForScene(go.scene);
        }


        #region Logic visualizers creation, updating and disposing

        public void AddLogicVisualizer(ILogicInfo logic)
        {
            CreateLogicBehaviour(logic);
        }

        public void UpdateLogicVisualizer(ILogicInfoUpdate update)
        {
            UpdateLogicBehaviour(update);
        }

        public void RemoveLogicVisualizer(ID<ILogicInfo> id)
        {
            LogicInfoMonoBehavior mono = null;

            // The Unity null check also catches an object that was destroyed outside this class.
            if (!mLogicDict.TryGetValue(id, out mono) || mono == null)
            {
                return;
            }

            // Only marks the object, which stays registered until Update sees IsNeedToDestroy.
            // Geometry objects first sit in Coma for a one-second timeout, and once an object has
            // left Alive, further calls for the same Id change nothing.
            mono.ReadyToDie();
        }

        #endregion


        #region Private

        private void CreateLogicBehaviour(ILogicInfo info)
        {
            LogicInfoMonoBehavior monoBehaviour = null;

            // Only the three geometry types are handled; any other InfoType leaves monoBehaviour
            // null, so nothing is spawned or registered.
            switch (info.InfoType)
            {
                case LogicInfoType.RectGeometry:
                    IRectLogicGeometry rectInfo = info as IRectLogicGeometry;
                    RectLogicMonoBehavior rectBehaviour = mPool.SpawnAndReturnComponent<RectLogicMonoBehavior>(RECT_GEOM_LOGIC_PREFAB);
                    rectBehaviour.Init(rectInfo);
                    monoBehaviour = rectBehaviour;
                    break;
                case LogicInfoType.CircleGeometry:
                    ICircleLogicGeometry circleInfo = info as ICircleLogicGeometry;
                    CircleLogicMonoBehavior circleBehaviour = mPool.SpawnAndReturnComponent<CircleLogicMonoBehavior>(CIRCLE_GEOM_LOGIC_PREFAB);
                    circleBehaviour.Init(circleInfo);
                    monoBehaviour = circleBehaviour;
                    break;
                case LogicInfoType.CircleSectorGeometry:
                    ICircleSectorLogicGeometry circleSectorInfo = info as ICircleSectorLogicGeometry;
                    CircleSectorLogicMonoBehavior circleSectorBehaviour = mPool.SpawnAndReturnComponent<CircleSectorLogicMonoBehavior>(CIRCLE_SECTOR_GEOM_LOGIC_PREFAB);
                    circleSectorBehaviour.Init(circleSectorInfo);
                    monoBehaviour = circleSectorBehaviour;
                    break;
            }

            if (monoBehaviour != null)
            {
                // Names the scene object from Name and Id, which Init has just filled in.
                monoBehaviour.name = string.Format("{0} ({1})", monoBehaviour.Name, monoBehaviour.Id);

                Transform parent = mParentTransform;

                // Parenting to the owner works only if the owner was added earlier and is still
                // registered; otherwise the item falls back to the shared root, so add order
                // matters.
                if (monoBehaviour.OwnerId.IsValid)
                {
                    LogicInfoMonoBehavior ownerMono = null;
                    if (mLogicDict.TryGetValue(monoBehaviour.OwnerId, out ownerMono) && ownerMono)
                    {
                        parent = ownerMono.transform;
                    }
                }

                monoBehaviour.transform.SetParent(parent);

                // Dictionary.Add throws on an Id that is already registered, so an Id must be
                // dropped by Update or DisconnectFromBattle before it can be added again.
                mLogicDict.Add(monoBehaviour.Id, monoBehaviour);
                mLogicList.Add(monoBehaviour);
            }
        }

        private void UpdateLogicBehaviour(ILogicInfoUpdate update)
        {
            LogicInfoMonoBehavior mono = null;

            if (!mLogicDict.TryGetValue(update.Id, out mono) || mono == null)
            {
                return;
            }

            // The cast to the concrete visualizer relies on update.InfoType matching the type this
            // Id was spawned with; unknown types fall through and are ignored.
            switch (update.InfoType)
            {
                case LogicInfoType.RectGeometry:
                    IRectLogicGeometryUpdate rectUpdate = update as IRectLogicGeometryUpdate;
                    var rect = mono as RectLogicMonoBehavior;
                    rect.UpdateLogic(rectUpdate);
                    break;
                case LogicInfoType.CircleGeometry:
                    ICircleLogicGeometryUpdate circleUpdate = update as ICircleLogicGeometryUpdate;
                    var circle = mono as CircleLogicMonoBehavior;
                    circle.UpdateLogic(circleUpdate);
                    break;
                case LogicInfoType.CircleSectorGeometry:
                    ICircleSectorLogicGeometryUpdate circleSectorUpdate = update as ICircleSectorLogicGeometryUpdate;
                    var circleSector = mono as CircleSectorLogicMonoBehavior;
                    circleSector.UpdateLogic(circleSectorUpdate);
                    break;
            }
        }

        #endregion


        public void DisconnectFromBattle()
        {
            // Despawns every registered object, including ones still in Coma, without calling
            // Destroy on them.
            foreach (var mono in mLogicList)
            {
                GameObjectsPool.SafeDespawn(mono.gameObject);
            }

            mLogicDict.Clear();
            mLogicList.Clear();
        }

        internal void Update()
        {
            // i and count both step back after a removal because RemoveAt shifts the next item
            // into slot i. With [A, B, C] and A marked, A is removed at i = 0, the next pass
            // checks B at index 0, and count drops to 2.
            var count = mLogicList.Count;

            for (var i = 0; i < count; i++)
            {
                var mono = mLogicList[i];

                if (mono.IsNeedToDestroy)
                {
                    // Sets the object's state to Dead before it goes back to the pool.
                    mono.Destroy();
                    GameObjectsPool.SafeDespawn(mono.gameObject);
                    mLogicList.RemoveAt(i);
                    mLogicDict.Remove(mono.Id);

                    i--;
                    count--;
                }
            }
        }
    }
}
