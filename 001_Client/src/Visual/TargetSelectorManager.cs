/*
 * Shows and hides the targeting decals for one caster: an area-of-targeting decal and a selector
 * marker attached to the caster's mid anchor, plus two target indicator decals attached to a
 * target's mid anchor. Every decal object is spawned from the shared GameObjectsPool and is
 * returned to it when its 0.2-second hide fade calls back. Hiding is asynchronous:
 * HideTargetSelector sets the _hide flag and starts the fades, and the callbacks despawn the
 * objects and clear the fields. The DecalType helpers at the end map each type to its field and
 * prefab path.
 */
using System;
using Client;
using Client.Visual;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using Shared.Constants;
using UnityEngine;

namespace Visual
{
    public class TargetSelectorManager
    {
        private string mActiveAreaOfTargetingPrefabPath;

        private AreaOfTargeting mActiveAreaOfTargeting;

        private string mActiveTargetSelectorPrefabPath;

        private TargetSelector mActiveTargetSelector;

        private BaseDecal mTargetIndicator;

        private BaseDecal mStrongTargetIndicator;

        private IUnitAnchorProvider unitAnchorProvider;

        private GameObjectsPool pool;

        /// <summary>
        /// Must be set before ShowTargetSelector, which uses it to find the caster's anchor;
        /// ShowTargetIndicator also uses it to skip the caster's own unit.
        /// </summary>
        public ID<IEntity> CasterID;

        /// <summary>
        /// Set by HideTargetSelector and cleared by either hide callback or by
        /// HideTargetSelectorDecisively. It stays true if HideTargetSelector ran with nothing
        /// shown, because no callback fires then.
        /// </summary>
        private bool _hide;

        public TargetSelectorManager(IUnitAnchorProvider unitAnchorProvider, GameObjectsPool pool)
        {
            this.unitAnchorProvider = unitAnchorProvider;
            this.pool = pool;
        }

        public void ShowTargetSelector(ITargetSelector targetSelector)
        {
            // A hide that is still fading is finished at once. Otherwise the still-set fields
            // would make the guard below return, and the new selector would not appear.
            if (_hide)
            {
                HideTargetSelectorDecisively();
            }

            // Only one area/selector pair exists at a time. A call made while either is shown is
            // ignored rather than replacing it.
            if (mActiveAreaOfTargeting != null || mActiveTargetSelector != null)
                return;

            // If the caster has no mid anchor, nothing is spawned.
            Transform caster = unitAnchorProvider.AnchorForUnit(CasterID, AnchorType.Mid);

            if (caster != null)
            {
                // Each decal is shown on its own terms, so either field may stay null: no area
                // when the radius is 0, and no marker for single-target selectors.
                ShowAreaOfEffect(caster, targetSelector);
                ShowTargetSelector(caster, targetSelector);
            }
        }

        public void ShowTargetIndicator(IUnit targetUnit, DecalType type)
        {
            // Null or dead targets and the caster itself get no indicator.
            if (targetUnit != null && targetUnit.IsAlive && !CasterID.Equals(targetUnit.Id))
            {
                Transform targetAnchor = unitAnchorProvider.AnchorForUnit(targetUnit.Id, AnchorType.Mid);
                if (targetAnchor != null)
                {
                    ShowAttackTarget(targetAnchor, type);
                }
            }
        }

        public void HideTargetSelector()
        {
            _hide = true;

            if (mActiveAreaOfTargeting != null)
            {
                // The fields stay set during the fade, and OnAreaHide and OnSelectorHide clear
                // them afterward.
                mActiveAreaOfTargeting.Hide(0.2f, OnAreaHide);
            }

            if (mActiveTargetSelector != null)
            {
                mActiveTargetSelector.Hide(0.2f, OnSelectorHide);
            }
        }

        public void HideTargetIndicator(DecalType type)
        {
            BaseDecal decal = GetDecalByType(type);
            if (decal != null)
            {
                decal.Hide(0.2f, OnTargetIndicatorHide);
            }
        }

        public void OnBattleExit()
        {
            HideTargetSelector();
            HideTargetIndicator(DecalType.StrongTargetIndicator);
            HideTargetIndicator(DecalType.TargetIndicator);
        }

        /// <summary>
        /// The type argument is unused. The method despawns whatever area is held when the callback
        /// runs.
        /// </summary>
        private void OnAreaHide(DecalType type)
        {
            if (mActiveAreaOfTargeting != null)
            {
                pool.Despawn(mActiveAreaOfTargeting.gameObject);
                mActiveAreaOfTargeting = null;
            }

            _hide = false;
        }

        private void OnSelectorHide(DecalType type)
        {
            if (mActiveTargetSelector != null)
            {
                pool.Despawn(mActiveTargetSelector.gameObject);
                mActiveTargetSelector = null;
            }

            _hide = false;
        }

        private void OnTargetIndicatorHide(DecalType type)
        {
            BaseDecal decal = GetDecalByType(type);
            if (decal != null)
            {
                // Unlike the area and selector callbacks, this uses the static SafeDespawn instead
                // of the pool instance.
                GameObjectsPool.SafeDespawn(decal.gameObject);
                UpdateDecalByType(type, null);
            }
        }

        /// <summary>
        /// Despawns the selector and then the area immediately, without waiting for fades. It is
        /// safe on null fields because each callback checks first.
        /// </summary>
        private void HideTargetSelectorDecisively()
        {
            _hide = false;

            OnSelectorHide(DecalType.TargetSelector);
            OnAreaHide(DecalType.AreaOfTargeting);
        }

        private void ShowAreaOfEffect(Transform anchor, ITargetSelector targetSelector)
        {
            // A radius of zero or less means no area decal, and mActiveAreaOfTargeting stays null.
            if (targetSelector.Data.GeomData.AreaOfTargetRadius > 0)
            {
                // The path is kept so that GetDecalGOPathByType can return it for this type.
                mActiveAreaOfTargetingPrefabPath = ResourcesHelper.GetGuiResource(targetSelector.Data.UIData.AreaOfTargetPrefabId);

                GameObject newAreaOfEffectGo = pool.Spawn(mActiveAreaOfTargetingPrefabPath);
                if (newAreaOfEffectGo == null)
                {
                    return;
                }

                newAreaOfEffectGo.SetActive(true);
                newAreaOfEffectGo.transform.SetParent(anchor, false);

                // A missing AreaOfTargeting component is added, whereas a selector prefab without
                // its component is rejected below. The geometry is assigned before Init and Show.
                mActiveAreaOfTargeting = newAreaOfEffectGo.GetComponent<AreaOfTargeting>();
                if (mActiveAreaOfTargeting == null)
                {
                    mActiveAreaOfTargeting = newAreaOfEffectGo.AddComponent<AreaOfTargeting>();
                }

                mActiveAreaOfTargeting.TargetSelectorGeomResData = targetSelector.Data.GeomData;
                mActiveAreaOfTargeting.Init(DecalType.AreaOfTargeting);
                mActiveAreaOfTargeting.Show();
            }
        }

        private void ShowTargetSelector(Transform anchor, ITargetSelector targetSelector)
        {
            // Single-target selectors show no selector marker, only the optional area.
            if (targetSelector.Data.GeomData.AreaOfEffectType == AreaOfEffectType.SingleTarget)
            {
                return;
            }
               
            mActiveTargetSelectorPrefabPath = ResourcesHelper.GetGuiResource(targetSelector.Data.UIData.SelectorPrefabId);

            GameObject newSelector = null;
            // An empty resource path skips spawning, and the null check below then returns.
            if (!string.IsNullOrEmpty(mActiveTargetSelectorPrefabPath))
            {
                newSelector = pool.Spawn(mActiveTargetSelectorPrefabPath);
            }

            if (newSelector == null)
            {
                return;
            }

            mActiveTargetSelector = newSelector.GetComponent<TargetSelector>();
            if (mActiveTargetSelector == null)
            {
                Log.e("TargetSelector prefab doesn't contain any target selector component. Its path is {0}", mActiveTargetSelectorPrefabPath);
                // The rejected object goes back to the pool instead of staying spawned and
                // unreferenced.
                pool.Despawn(newSelector);
                return;
            }

            // The marker is initialized before it is activated and parented, the reverse of the
            // order used for the area decal.
            mActiveTargetSelector.Init(DecalType.TargetSelector);

            newSelector.SetActive(true);
            newSelector.transform.SetParent(anchor, false);

            mActiveTargetSelector.LogicTargetSelector = targetSelector;
            mActiveTargetSelector.TargetSelectorResData = targetSelector.Data;
            mActiveTargetSelector.Show();
        }

        /// <summary>
        /// Indicator decals are cached per type. The first call spawns one, and later calls only
        /// move it to the new target's anchor and show it again, until OnTargetIndicatorHide
        /// despawns it and clears the field.
        /// </summary>
        private void ShowAttackTarget(Transform targetAnchor, DecalType decalType)
        {
            BaseDecal decal = GetDecalByType(decalType);

            if (decal == null)
            {
                var newTargetGO = pool.Spawn(GetDecalGOPathByType(decalType));

                decal = newTargetGO.GetComponent<BaseDecal>();
                if (decal == null)
                {
                    GameObjectsPool.SafeDespawn(newTargetGO);
                    Log.d("{0} prefab should have BaseDecal component attached", Client.Constants.TargetIndicatorPath);
                    return;
                }

                decal.Init(decalType);
                UpdateDecalByType(decalType, decal);
            }

            decal.gameObject.SetActive(true);
            // worldPositionStays is false, so the prefab's local offset is kept relative to the
            // anchor, not its world position.
            decal.transform.SetParent(targetAnchor, false);

            decal.Show();
        }

        private BaseDecal GetDecalByType(DecalType type)
        {
            switch (type)
            {
                case DecalType.AreaOfTargeting:
                    return mActiveAreaOfTargeting;
                case DecalType.TargetSelector:
                    return mActiveTargetSelector;
                case DecalType.TargetIndicator:
                    return mTargetIndicator;
                case DecalType.StrongTargetIndicator:
                    return mStrongTargetIndicator;
            }

            // An unlisted type yields null, so HideTargetIndicator and OnTargetIndicatorHide do
            // nothing for it.
            return null;
        }

        private void UpdateDecalByType(DecalType type, BaseDecal decal)
        {
            switch (type)
            {
                case DecalType.AreaOfTargeting:
                    mActiveAreaOfTargeting = decal as AreaOfTargeting;
                    break;
                case DecalType.TargetSelector:
                    mActiveTargetSelector = decal as TargetSelector;
                    break;
                case DecalType.TargetIndicator:
                    mTargetIndicator = decal;
                    break;
                case DecalType.StrongTargetIndicator:
                    mStrongTargetIndicator = decal;
                    break;
            }
        }

        /// <summary>
        /// The area and selector paths are only known after ShowAreaOfEffect or ShowTargetSelector
        /// has stored them; the indicator paths are constants.
        /// </summary>
        private string GetDecalGOPathByType(DecalType type)
        {
            switch (type)
            {
                case DecalType.AreaOfTargeting:
                    return mActiveAreaOfTargetingPrefabPath;
                case DecalType.TargetSelector:
                    return mActiveTargetSelectorPrefabPath;
                case DecalType.TargetIndicator:
                    return Client.Constants.TargetIndicatorPath;
                case DecalType.StrongTargetIndicator:
                    return Client.Constants.StrongTargetIndicatorPath;
            }

            return string.Empty;
        }
    }
}
