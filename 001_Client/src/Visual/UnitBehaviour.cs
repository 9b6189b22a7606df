/*
 * Shows one battle unit on screen. Each frame it copies an interpolated 2D position and direction
 * onto the transform, ticks the animation controller and, for units that are not buildings, ticks
 * a fly-off text emitter. OnAwake caches renderers, trails, bush material sets, tweens, anchors
 * and the emitter. Init then creates the HP bar controller and the animation controller, so SetHP,
 * SetInBush and SetupUnitRole need Init first. Three flags decide what is drawn: Visible, the HP
 * bar flag derived from ClassType, and a flag driven by die and revive animation events.
 * updateVisibility pushes their combination to renderers, trails, emitter, HP bar and every
 * attached effect.
 */
using System.Collections.Generic;
using Client;
using DG.Tweening;
using Geom2d;
using PigeonCoopToolkit.Effects.Trails;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using Shared.Constants;
using Shared.Pool;
using UnityEngine;
using Utils;
using Conversions;
using UObject = UnityEngine.Object;
using Constants = Client.Constants;
using Object = UnityEngine.Object;

namespace Visual
{
	[RequireComponent (typeof(AnchorsManager))]
	public class UnitBehaviour : VisualBehaviour, ISetVisibility
	{
		
		private const string ERROR_FX_PATH = "Assets/_DATA/FX/ErrorFx/ErrorFx.prefab";
		
		private UnitUIController unitUIController;

		/// <summary>
		/// Attached effects are keyed by visual id, with at most one per id. RemoveFX takes an
		/// entry out before the effect is destroyed.
		/// </summary>
		private readonly Dictionary<ID<IVisualObject>, FXBehaviour> fxBehaviours = new Dictionary<ID<IVisualObject>, FXBehaviour>();
		public Renderer ShadowRenderer;
		public AnimationController animationController;

		private TweenUndeground cachedTweenUndeground;
		private InSkyTween cachedInSkyTween;

		/// <summary>
		/// All three flags start false. Until ClassType is set, the HP bar stays hidden and the
		/// emitter is not ticked.
		/// </summary>
		private bool visible;
		private bool uiVisible;
		private bool shouldUpdateEmitter;

		private EmitterController emitter;

		private AnchorsManager anchorsManager;

		private Renderer[] cachedRenderers;
		private TrailRenderer_Base[] cachedTrails;
		private BushMaterialSet[] 	cachedBushMaterialSets;
		
		/// <summary>
		/// This is flipped on every damage number, so successive numbers drift to alternate sides.
		/// </summary>
		private bool flyToRightSide;
		
		public AnchorsManager AnchorsManager 
		{
			get
			{
				return anchorsManager;
			}
		}

		public UnitUIController UnitUIController
		{
			get
			{
				return unitUIController;
			}
		}
		
		#region Properties

		public IInterpolatedPosition InterpolatedTransform 
		{
			get; 
			set;
		}

		public ID<IEntity> ID
		{
			get;
			set;
		}

		public BattleTopology.PlayerRole DebugRole{
			get;
			set;
		}

		/// <summary>
		/// This is write-only. updateVisibility runs only when the value actually changes. It
		/// relies on OnAwake having filled the cached arrays.
		/// </summary>
		public bool Visible 
		{
			set 
			{
				if (visible != value)
				{
					visible = value;
					updateVisibility();
				}
			}
		}

		/// <summary>
		/// catch changes to unit class like changes led to removed dead mark
		/// </summary>
		public UnitClassValue ClassType
		{
			set
			{
				// Glyphs and supervisors (not units) never show the HP bar. Only units that are
				// not buildings advance their emitter each frame. Visibility is reapplied at once
				// so the change takes effect without waiting for another Visible change.
				uiVisible = !value.Matches(UnitClassMask.NotAUnit, false);
				shouldUpdateEmitter = value.Matches(UnitClassMask.UnitNotBuilding, false);
				
				updateVisibility();
			}
		}
		#endregion
		
		/// <summary>
		/// unitUIController exists only after Init, and WillBeDestroyedNow sets it to null again.
		/// </summary>
		public void SetHP(int currentHP, int maxHP)
		{
			unitUIController.SetHpProgress(currentHP, maxHP);
		}

		public void SetAnimation(string animation, float speed, Shared.Time animStartTime, Shared.Time worldTime)
		{
			if (animationController != null)
			{
				animationController.PlayAnimationByKey (animation, speed, animStartTime, worldTime); 
			}
		}
		
		public bool Freeze {
			set {
				if (animationController != null){
					animationController.Freeze (value);
				} 
			}
		}
		
		//move hero in the sky to the point and back
		public void FlyInSky(bool inTheSky, Shared.Time inTheSkyTillTime, Shared.Time worldTime)
		{
			if (animationController != null)
			{
				animationController.PlayInSky(inTheSkyTillTime, worldTime);
			}
		}

		/// <summary>
		/// The die animation event clears this flag and the revive event sets it. It hides the body
		/// and HP bar without changing Visible.
		/// </summary>
		private bool visibleByAnimation = true;
		
		/// <summary>
		/// Change visibility of unit body and unit HP bar.
		/// </summary>
		private void updateVisibility()
		{
		
			for (int i = 0; i < cachedRenderers.Length; i++)
			{
				// The body needs both Visible and the animation flag. The emitter below follows
				// Visible alone, so fly-off texts keep showing while the body is hidden by a death
				// animation.
				cachedRenderers[i].enabled = visible && visibleByAnimation;
			}

			for (int i = 0; i < cachedTrails.Length; i++)
				cachedTrails[i].enabled = visible && visibleByAnimation;
			
			emitter.Visible = visible;
			
			// After WillBeDestroyedNow the controller is null, so the HP bar step is skipped.
			if (unitUIController != null)
				unitUIController.SetShouldShow(uiVisible && visible && visibleByAnimation);
			
			foreach (var fx in fxBehaviours)
				fx.Value.Visible = visible && visibleByAnimation;
		}

		/// <summary>
		/// The bush indicator shows only when the unit is in a bush and hidden from enemies. With
		/// inBush true and isVisibleForEnemy false it is shown. With both true it is hidden.
		/// </summary>
		public void SetInBush(bool inBush, bool isVisibleForEnemy)
		{
			for (int i = 0; i < cachedBushMaterialSets.Length; i++)
			{
				if (inBush)
					cachedBushMaterialSets[i].SetBushMaterials();
				else
					cachedBushMaterialSets[i].RestoreOriginalMaterials();
			}
			
			unitUIController.SetInBushIndicatorVisible(inBush && !isVisibleForEnemy);
		}
		
		#region UnitBehaviour methods
		protected override void OnAwake()
		{
			base.OnAwake ();

			// Passing true includes inactive children, so renderers and trails that start disabled
			// are still toggled later.
			cachedRenderers = GetComponentsInChildren<Renderer>(true);
			cachedTrails = GetComponentsInChildren<TrailRenderer_Base>(true);
			cachedTweenUndeground = GetComponent<TweenUndeground>();
			cachedInSkyTween = GetComponent<InSkyTween>();
			cachedBushMaterialSets = GetComponentsInChildren<BushMaterialSet>(true);
			anchorsManager = this.GetOrAddComponent<AnchorsManager>();

			emitter = new EmitterController(GameObjectsPool.InstanceForScene(gameObject.scene));
			// If no shadow renderer was assigned, a child named ShadowBlob is looked up. If none
			// is found, the field stays null and Init skips the shadow.
			if (ShadowRenderer == null)
			{
				Transform tr = FindChild("ShadowBlob");
				if (tr != null)
				{
					ShadowRenderer = tr.GetComponent<Renderer>();
				} 
			}
		}

		/// <summary>
		/// A new HP bar controller is created on every call. The animation controller is built only
		/// while it is null and an Animator exists, so the die and revive handlers are subscribed
		/// once however often Init runs.
		/// </summary>
		public void Init(UnitClassValue classType, string name, string prefabPath, ID<IEntity> debugID, BattleTopology.PlayerRole debugRole)
		{
			ID = debugID;
			DebugRole = debugRole;
			unitUIController = new UnitUIController();
			unitUIController.Init(classType, name, debugID.ToString());
			if (animationController == null && CachedAnimator != null)
			{
				var animStorage = GetComponent<AnimationDataStorage>();
				animationController = new AnimationController(prefabPath, CachedAnimator, animStorage, 
					Constants.IdleAnimationName, cachedTweenUndeground, cachedInSkyTween);
				animationController.DieByAnimation += OnDieByAnimation;
				animationController.ReviveByAnimation += OnReviveByAnimation;
			}

			if(ShadowRenderer != null)
			{
				ShadowRenderer.enabled = true;
				// Clearing the property block removes any per-renderer overrides left on the
				// shadow.
				ShadowRenderer.SetPropertyBlock(null);
			}
			
			checkTouchCollider(classType);
		}

		private void OnDisable()
		{
			if (animationController != null)
				animationController.OnDisable();
		}

		/// <summary>
		/// Healing (damage &gt; 0) is shown in green without sideways drift. Anything else is shown
		/// in red with a random sideways speed between 0.4 and 0.6, whose sign alternates on each
		/// hit. For example, after a false flag, -25 flips the flag to true and keeps a positive
		/// speed. The next hit flips it back and negates the speed. In both cases the text shows
		/// the absolute value, "25".
		/// </summary>
		public void FlyOffHPChange(int damage, Transform parentTransform)
		{
			Color flyOffColor;
			float xSpeed = 0;
			if (damage > 0)
			{
				flyOffColor = Color.green;
			}
			else
			{
				flyOffColor = Color.red;
				xSpeed = UnityEngine.Random.Range(0.4f, 0.6f);
				flyToRightSide = !flyToRightSide;
				if (!flyToRightSide)
					xSpeed = -xSpeed;
			}
			
			damage = Mathf.Abs(damage);
			// The callback runs on the spawned text object and sets its parent, text, colour and
			// drift.
			emitter.AddEmitter("Assets/_DATA/GUI/ingame/hero_indicators/FlyOffText.prefab", anchorsManager.GetAnchor(AnchorType.FlyOffText), 1.5f, 0f, 0f, ( flyOff ) => 
			                   {
				var myFlyOff = flyOff.GetComponent<FlyOffText>();
				myFlyOff.SetParent(parentTransform);
				myFlyOff.Init(damage.ToString(), 2, flyOffColor, xSpeed);
			} );
		}

		/// <summary>
		/// If an effect with the same id exists, an error is logged and the existing one is kept.
		/// If creation fails, nothing is stored.
		/// </summary>
		public void AddFX(IFxObject fxObject, Transform parentTransform, Camera camera)
		{
			FXBehaviour fx;
			if (fxBehaviours.TryGetValue(fxObject.Id, out fx))
			{
				Log.e("FXBehaviour for unit {0} already exists", fxObject.Id);
				return;
			}

			fx = createFXBehaviour(fxObject, camera);
			if (fx == null)
			{
				Log.e("FXBehaviour is null");
				return;
			}
			fx.SetParent(parentTransform);
			fxBehaviours.Add(fxObject.Id, fx);
		}
		
		public void UpdateFX(IFxObject fxObject, Transform parentTransform, Camera camera)
		{
			FXBehaviour fx;
			if (!fxBehaviours.TryGetValue(fxObject.Id, out fx))
			{
				Log.e("FX {0} doesn't exist", fxObject.Id);
			}
			
		}
		
		/// <summary>
		/// The effect is stopped and unlisted first. It is then destroyed at once when immediate is
		/// set or it has no fade-out; otherwise it destroys itself after a delay. An unknown id is
		/// only logged.
		/// </summary>
		public void RemoveFX(ID<IVisualObject> id, bool immediate = false)
		{
			FXBehaviour fx;
			if (fxBehaviours.TryGetValue(id, out fx))
			{
				fx.Stop();
				fxBehaviours.Remove(id);
				if (immediate || fx.FadeOutDuration == 0f)
				{
					fx.SelfDestroy();
				}
				else
				{
					fx.DelayedSelfDestroy();
				}
			}
			else
			{
				Log.e("FX {0} doesn't exist", id);
			}
		}

		protected override void OnUpdate()
		{
			base.OnUpdate();

			// Nothing moves or animates until InterpolatedTransform is assigned.
			if (InterpolatedTransform == null) return;
			
			if (shouldUpdateEmitter)
				emitter.Update(UnityEngine.Time.deltaTime);
			
			Geom2d.Vector pos = InterpolatedTransform.InterpolatedPosition;
			Geom2d.Vector dir = InterpolatedTransform.InterpolatedDirection;
			// Simulation x maps to world x and simulation y maps to world z. The current world
			// height is kept.
			Position = new Vector3(pos.x, Position.y, pos.y);
			Rotation = Quaternion.LookRotation((Vector3)dir);

			if (animationController != null)
				animationController.Update();
		}

		public void OnCameraPostLateUpdate(Camera mainCamera, Camera uiCamera)
		{
			// The HP bar is placed on the HPBar anchor using both cameras, only for units whose
			// class shows the bar.
			if (uiVisible)
			{			
				unitUIController.UpdatePosition(anchorsManager.GetAnchor(AnchorType.HPBar), mainCamera, uiCamera);	
			}
		}

		/// <summary>
		/// Assets will be removed later, jobs is done on client co far.
		/// </summary>
		public void WillBeDestroyedNow()
		{
			// After this, SetHP, SetInBush and SetupUnitRole would fail, since they call the
			// controller without a null check.
			unitUIController = null;

			if (fxBehaviours.Count > 0)
			{
				// this unit will be destroyed soon, no reason to destroy attached FX gracefully
				Log.e("Unit {0} with active FXs is removed! See https://issues.example/browse/BUG-3000", ID);
				SafeRemoveAllFXs();
			}
		}

		public void SafeRemoveAllFXs()
		{
			if (fxBehaviours.Count == 0) return;
			
			// The ids are copied into a pooled list first, because RemoveFX removes entries from
			// the dictionary, and changing a Dictionary while enumerating it throws.
			var idList = Lists<ID<IVisualObject>>.Allocate();
			idList.AddRange(fxBehaviours.Keys);
			for (int i = 0, c = idList.Count; i < c; i++)
			{
				RemoveFX(idList[i], true);
			}
			Lists<ID<IVisualObject>>.Free(ref idList);
		}

		public void SetupUnitRole(UnitRole role)
		{
			this.UnitUIController.SetupUnitRole(role);
			// This takes the first collider under the unit, which may be the TouchCollider added
			// by Init. Only enemies can then be touched.
			var collider = gameObject.GetComponentInChildren<Collider>();
			if (collider != null)
			{
				collider.enabled = role == UnitRole.Enemy;
			}
		}

		private void OnReviveByAnimation()
		{
			visibleByAnimation = true;
			updateVisibility();
		}

		private void OnDieByAnimation()
		{
			visibleByAnimation = false;
			updateVisibility();
		}

		/// <summary>
		/// The effect prefab path is resolved, falling back to the error prefab when it is missing.
		/// The effect is spawned from the scene pool and initialised. Its guide is then attached to
		/// the configured anchor, or to ShowTransform() when the unit lacks that anchor.
		/// </summary>
		private FXBehaviour createFXBehaviour(IFxObject fxObject, Camera camera)
		{
			var startupFxData = fxObject.EffectData;
			string fxPath = ResourcesHelper.GetResource(startupFxData.PrefabId);
			if (string.IsNullOrEmpty(fxPath))
			{
				fxPath = ERROR_FX_PATH;
				Log.e("FX path is null, check fx with prefab id {0}", fxObject.EffectData.PrefabId);
			}

			var fx = GameObjectsPool.InstanceForScene(gameObject.scene).SpawnAndReturnComponent<FXBehaviour>(fxPath, true);
			if (fx == null)
			{
				Log.e("Can't create FXBehaviour {0}", fxObject.EffectData.PrefabId);
				return null;
			}

			var dispatch = fx.gameObject.GetComponent<DispatchBehaviour>();
			if (dispatch != null)
			{
				Log.e("Wrong usage of prefab {0} as dispatch and FX simultaneously. Check Ability!",
				          ResourcesHelper.GetResource(startupFxData.PrefabId));
				// Removing the dispatch component leaves the spawned object acting only as an
				// effect.
				Destroy(dispatch);
			}
			
			fx.Init(fxObject, startupFxData);

			AnchorType anchorType = startupFxData.Anchor;
			Transform myAnchor;
			if (AnchorsManager.HasAnchor(anchorType))
			{
				myAnchor = AnchorsManager.GetAnchor(anchorType);
			}
			else
			{
				Log.e("Unit {0} doesn't have anchor {1}", gameObject.name, anchorType);
				myAnchor = ShowTransform();
			}

			var guide = fx.Guide;
			guide.Camera = camera;
			guide.Target = myAnchor;
			guide.FollowTarget = startupFxData.FollowAnchor;
			guide.LocalPosition = startupFxData.LocalPosition.ToUnity();
			guide.IgnoreRotationX = startupFxData.IgnoreRotationX;
			guide.IgnoreRotationY = startupFxData.IgnoreRotationY;
			guide.IgnoreRotationZ = startupFxData.IgnoreRotationZ;
			guide.LocalRotation = Quaternion.Euler(startupFxData.LocalRotation.ToUnity());
			guide.LookDirection = startupFxData.LookDirection;
			guide.DirectionToCaster = fxObject.DirectionToCaster;
			guide.LocalScale = startupFxData.LocalScale.ToUnity();
			guide.CameraZOffset = startupFxData.CameraZOffset;
			// The guide is initialised only after all of its settings are assigned.
			guide.Init();

			// The new effect starts with the unit's Visible flag.
			fx.Visible = visible;
			return fx;
		}

		private void checkTouchCollider(UnitClassValue value)
		{
			// Only units that are not buildings get a touch area. A 1.5 unit box centred 1 unit up is added only
			// when no collider exists anywhere below the unit.
			if (value.Matches(UnitClassMask.UnitNotBuilding, false))
			{
				Collider collider = GetComponentInChildren<Collider>();
				if (collider == null)
				{
					BoxCollider boxCollider = new GameObject("TouchCollider").AddComponent<BoxCollider>();
					AddChild(boxCollider.transform);
					MeshFilter[] mf = GetComponentsInChildren<MeshFilter>(true);
					boxCollider.size = new Vector3(1.5f, 1.5f, 1.5f);
					boxCollider.center = new Vector3(0, 1, 0);
				}
			}
		}
		#endregion
		
		/// <summary>
		/// Show and Hide do nothing for units without an animation controller.
		/// </summary>
		public void Show(string arg)
		{
			if (animationController != null)
			{
				animationController.Show(arg);
			}
		}

		public void Hide(string arg)
		{
			if (animationController != null)
			{
				animationController.Hide(arg);
			}
		}
	}
}
