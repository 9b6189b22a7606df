/*
 * Keeps one pooled UnitBehaviour per battle unit and routes battle updates to it. Each unit is
 * spawned from its description's model path under a shared parent and registered by ID. It also
 * gets a UI entry whose role (Player, Ally or Enemy) comes from the controlled unit's team.
 * Refresh and FX methods look the behaviour up by unit ID and log an error when it is missing. The
 * module also answers anchor and raycast queries, builds start and end transforms for dispatches,
 * and forwards the camera's post-late-update; ConnectToBattle must precede AddUnit because
 * creation reads descriptions from the world view.
 */
using System.Collections.Generic;
using UnityEngine;
using Visual;
using Geom2d;
using Utils;
using Shared.Battle;
using Conversions;
using static Shared.Battle.Common;
using Shared.Constants;
using Shared.Battle.LogicMessages;
using Shared.Battle.Blueprints;
using Shared;
using Shared.Battle.Components;
using Shared.Pool;
using static Shared.Battle.BattleTopology;

namespace Client.Visual.Modules
{
	public class UnitsModule : IUnitAnchorProvider, IUnitRaycaster
	{
		#region Private Varialbes
		
		/// <summary>
		/// This is the UI window holding the per-unit UI entries. Entries are added in
		/// createUnitBehaviour, updated in ChangePlayerUnit and removed in RemoveUnit.
		/// </summary>
		private UnitsUIModule UnitsUI;
		private Transform unitBehavioursParentTransform;
	
	
	
		/// <summary>
		/// This shared parent is passed to every UnitBehaviour AddFX and UpdateFX call.
		/// </summary>
		private Transform fxBehavioursParentTransform;	
	
	
		/// <summary>
		/// Every lookup below goes through this map, so the anchor, raycast and dispatch helpers
		/// only see units that are registered here.
		/// </summary>
		private Dictionary<ID<IEntity>, UnitBehaviour> unitBehaviours = new Dictionary<ID<IEntity>, UnitBehaviour>();
		private IUnit controlledUnit;
		/// <summary>
		/// Set in ChangePlayerUnit; it becomes null when the controlled unit has no behaviour,
		/// because TryGetValue writes the default value on failure.
		/// </summary>
		private UnitBehaviour controlledUnitBehaviour;
		private IWorldView world;
		private Camera mainCamera;
		private Camera uiCamera;

		private GameObjectsPool pool;

		#endregion // Private Varialbes
			
		#region Public Properties
		
		/// <summary>
		/// Returns null until a controlled unit that has a behaviour is set.
		/// </summary>
		public IVisualObjectTransformProvider ControlledUnitTransform
		{
			get { return controlledUnitBehaviour; }
		}
		
		#endregion // Public Properties
		
		#region Constructor
		
		public UnitsModule(CameraModule2 cameraModule, Camera uiCamera)
		{
			unitBehavioursParentTransform = new GameObject("Units").transform;
			fxBehavioursParentTransform = new GameObject("FXs").transform;
			
			UnitsUI = new UnitsUIModule();
			
			// The subscription is never removed here. Each frame after the camera's late update,
			// every behaviour receives both the main and the UI camera.
			cameraModule.OnCameraPostLateUpdate += OnCameraPostLateUpdate;
			mainCamera = cameraModule.Camera;
			this.uiCamera = uiCamera;
			
			pool = GameObjectsPool.InstanceForScene(unitBehavioursParentTransform.gameObject.scene);
			
		}
		
		#endregion // Contructor
		
		#region Public Methods

		public void ConnectToBattle(IWorldView world)
		{
			this.world = world;
		}

		public void OnBattleEnter()
		{
			MonoSingleton<UISystem.WindowsPool>.Instance.ShowWindow(UnitsUI, UISystem.Constants.WindowsPriority.Low);
		}

		public void DisconnectFromBattle()
		{
			// Units are removed while the world is still set, and the controlled-unit references
			// are cleared afterwards.
			removeAllUnits();
			
			world = null;
			controlledUnit = null;
			controlledUnitBehaviour = null;
		}

		protected void OnCameraPostLateUpdate(Camera mainCamera)
		{
			foreach (UnitBehaviour unitBehaviour in unitBehaviours.Values)
			{
				unitBehaviour.OnCameraPostLateUpdate(mainCamera, uiCamera);
			}
		}
		
		#region IUnitAnchorProvider
		
		Transform IUnitAnchorProvider.AnchorForUnit(ID<IEntity> unitID, AnchorType anchor)
		{
			UnitBehaviour ub;
			// For an unknown ID the error is logged and the caller receives null.
			if (!unitBehaviours.TryGetValue(unitID, out ub))
			{
				Log.e("UnitBehaviour for unit {0} doesn't exist", unitID);
				return null;
			}
			
			return ub.AnchorsManager.GetAnchor(anchor);
		}
		
		#endregion // IUnitAnchorProvider
		
		#region IUnitRaycaster
		
		IUnit IUnitRaycaster.Raycast(Ray r)
		{
			RaycastHit hit;
			
			if(Physics.Raycast(r, out hit))
			{
				// The hit collider may sit on a child object, so the behaviour is searched on it
				// and its parents. Only the nearest hit is tested, so a non-unit object in front
				// of a unit yields null.
				UnitBehaviour hitUnitBehaviour = hit.collider.GetComponentInParent<UnitBehaviour>();
				
				if (hitUnitBehaviour != null)
				{
					IUnit hitUnit = world.FindUnit(hitUnitBehaviour.ID);
					
					return hitUnit;
				}
				else
					return null;
			}
			else
				return null;
		}

		#endregion // IUnitRaycaster		
		
		public void AddUnit(IUnit unit)
		{
			UnitBehaviour unitBehaviour;
		
			if (unitBehaviours.TryGetValue(unit.Id, out unitBehaviour))
			{
				Log.e("UnitBehaviour for unit {0} already exists", unit.Id);
				return;
			}

			unitBehaviour = createUnitBehaviour(unit);
			if (unitBehaviour == null)
			{
				Log.e("UnitBehaviour is null");
				return;
			}
			
			unitBehaviours[unit.Id] = unitBehaviour;

			// With no controlled unit, role setup is skipped here and done later for all units by
			// ChangePlayerUnit.
			if (controlledUnit != null)
			{
				UnitRole role = unitSideForUnit(controlledUnit, unit.Id);
				unitBehaviour.SetupUnitRole(role);
			}
		}
		
		public void RemoveUnit(ID<IEntity> id)
		{
			UnitBehaviour unitBehaviour;
		
			if (!unitBehaviours.TryGetValue(id, out unitBehaviour))
			{
				Log.e("UnitBehaviour for unit {0} doesn't exist", id);
				return;
			}
			
			// The UI entry is removed first, then the map entry, and then the object is despawned.
			UnitsUI.RemoveUnitUI(unitBehaviour.UnitUIController);
			unitBehaviours.Remove(id);
			if (unitBehaviour != null)
			{
				// The behaviour is notified before it goes back to the pool.
				unitBehaviour.WillBeDestroyedNow();
				GameObjectsPool.SafeDespawn(unitBehaviour.gameObject);
			}
		}

		private void removeAllUnits()
		{
			var keys = Lists<ID<IEntity>>.Allocate();
			// Keys are copied into a pooled list because RemoveUnit changes the dictionary while
			// it is being walked.
			keys.AddRange(unitBehaviours.Keys);

			foreach (ID<IEntity> key in keys)
				RemoveUnit(key);
				
			Lists<ID<IEntity>>.Free(ref keys);
		}

		//			FX Functions

		public void TEST_RemoveAllFXs()
		{
			foreach (var unitBehaviourData in unitBehaviours)
			{
				unitBehaviourData.Value.SafeRemoveAllFXs();
			}
		}

		public void AddFX(IUnit unit, IVisualObject visual)
		{
			// Only Fx visuals are handled; any other visual type is ignored without logging.
			if (visual.ObjectType == VisualType.Fx)
			{
				IFxObject fxObject = visual as IFxObject;
				UnitBehaviour unitBehaviour;
				
				if (!unitBehaviours.TryGetValue(unit.Id, out unitBehaviour))
				{
					Log.e("UnitBehaviour for unit {0} doesn't exist", unit.Id);
					return;
				}

				unitBehaviour.AddFX(fxObject, fxBehavioursParentTransform, mainCamera);
			}
		}

		public void UpdateFX(IUnit unit, IVisualObject visual)
		{
			if (visual.ObjectType == VisualType.Fx)
			{
				IFxObject fxObject = visual as IFxObject;
				UnitBehaviour unitBehaviour;
				
				if (!unitBehaviours.TryGetValue(unit.Id, out unitBehaviour))
				{
					Log.e("UnitBehaviour for unit {0} doesn't exist", unit.Id);
					return;
				}

				unitBehaviour.UpdateFX(fxObject, fxBehavioursParentTransform, mainCamera);

			}
		}

		public void RemoveFX(IUnit unit, ID<IVisualObject> id)
		{
			UnitBehaviour unitBehaviour;
			
			if (!unitBehaviours.TryGetValue(unit.Id, out unitBehaviour))
			{
				Log.e("UnitBehaviour for unit {0} doesn't exist", unit.Id);
				return;
			}
						
			unitBehaviour.RemoveFX(id,false);
		}

		public void RefreshPosition(IUnit unit)
		{
			UnitBehaviour unitBehaviour;
			
			if (!unitBehaviours.TryGetValue(unit.Id, out unitBehaviour))
			{
				Log.e("UnitBehaviour for unit {0} doesn't exist", unit.Id);
				return;
			}

			// The position refresh replaces the behaviour's interpolated transform with the unit's
			// current interpolation.
			unitBehaviour.InterpolatedTransform = unit.Interpolation;
		}

		public void RefreshHealth(IUnit unit, IUnitHealthComponent component)
		{
			UnitBehaviour unitBehaviour;
			
			if (!unitBehaviours.TryGetValue(unit.Id, out unitBehaviour))
			{
				Log.e("UnitBehaviour for unit {0} doesn't exist", unit.Id);
				return;
			}
 
			unitBehaviour.SetHP(component.Health, component.MaxHealth);
		}

		public void RefreshAnimationState(IUnit unit, IUnitAnimationStateComponent component)
		{
			UnitBehaviour unitBehaviour;
			
			if (!unitBehaviours.TryGetValue(unit.Id, out unitBehaviour))
			{
				Log.e("UnitBehaviour for unit {0} doesn't exist", unit.Id);
				return;
			}
 
			// The animation receives the world's tick start time along with the strong-animation
			// start time.
			unitBehaviour.SetAnimation(component.AnimationName, component.Speed, component.StrongAnimationStartTime, world.TickStart);
		}

		public void RefreshParamSet(IUnit unit, IUnitParamSetComponent component)
		{
			UnitBehaviour unitBehaviour;
			
			if (!unitBehaviours.TryGetValue(unit.Id, out unitBehaviour))
			{
				Log.e("UnitBehaviour for unit {0} doesn't exist", unit.Id);
				return;
			}
			
			// Depth testing defaults to on. Only the controlled unit's own behaviour takes its
			// value from IsVisibleExceptFor. Without a controlled unit, Visible is left as it was.
			bool depthTest = true;

			if (controlledUnit != null)
			{
				unitBehaviour.Visible = component.IsVisible(controlledUnit.Role);

				if (unit.Id == controlledUnit.Id)
				{
					depthTest = component.IsVisibleExceptFor(controlledUnit.Role);
				}
			}

			unitBehaviour.SetInBush(unit.UnitParams.IsInBush, depthTest);
			unitBehaviour.Freeze = unit.UnitParams.Freeze;

			// Sky flight is applied only when InTheSkyVisual is set, using the world's tick end
			// time.
			if (unit.UnitParams.InTheSkyVisual)
				unitBehaviour.FlyInSky(unit.UnitParams.InTheSky, unit.UnitParams.InTheSkyTillTime, world.TickEnd);
		}

		public void RefreshClassType(ID<IEntity> unitId, IUnitClassTypeComponent component)
		{
			UnitBehaviour unitBehaviour;
 
			if (!unitBehaviours.TryGetValue(unitId, out unitBehaviour))
			{
				Log.e("UnitBehaviour for unit {0} doesn't exist", unitId);
				return;
			}
 
			 unitBehaviour.ClassType = component.ClassType;
		}

		//			Additional Logic

		public void ChangePlayerUnit(IUnit controlledUnit)
		{
			this.controlledUnit = controlledUnit;
			
			if (controlledUnit != null)
			{
				// If this lookup fails, controlledUnitBehaviour becomes null and no roles are
				// updated, but controlledUnit stays assigned.
				if (!unitBehaviours.TryGetValue(controlledUnit.Id, out controlledUnitBehaviour))
				{
					Log.e("UnitBehaviour for unit {0} doesn't exist", controlledUnit.Id);
					return;
				}

				foreach (var unitBehaviourData in unitBehaviours)
				{
					var unitId = unitBehaviourData.Key;
					var unitBehaviour = unitBehaviourData.Value;

					// Behaviours without a UI controller get neither a role nor a UI update.
					if (unitBehaviour.UnitUIController != null)
					{
						UnitRole role = unitSideForUnit(controlledUnit, unitId);
						unitBehaviour.SetupUnitRole(role);

						var unit = world.FindUnit(unitBehaviourData.Key);
						var unitClassType = UnitClassType.Unknown;
						// A unit missing from the world is shown as Unknown rather than failing.
						if (unit != null)
								unitClassType = unit.ClassType.Value;

						UnitsUI.UpdateUnitUI(unitBehaviour.UnitUIController, unitClassType, role);
					}
				}
			}
			else
			{
				controlledUnitBehaviour = null;
			}
		}
		
		/// <summary>
		/// Gives the role of unitID relative to the controlled unit: the same ID is Player, the
		/// same TeamId is Ally, and anything else is Enemy. For example, with the controlled unit
		/// on team 1, a team-1 unit is Ally and a team-2 unit is Enemy.
		/// </summary>
		private UnitRole unitSideForUnit(IUnit controlledUnit, ID<IEntity> unitID)
		{
			if (unitID == controlledUnit.Id)
				return UnitRole.Player;
				
			// A unit missing from the world is not on the team, so it counts as an Enemy.
			IUnit unit = world.FindUnit(unitID);
			if (unit == null)
				return UnitRole.Enemy;
			PlayerRole unitRole = unit.Role;
				
			if (unitRole.TeamId == controlledUnit.Role.TeamId)
			{
				return UnitRole.Ally;
			}
			else
			{
				return UnitRole.Enemy;
			}
		}

		#region Logic Messages

		public void ExecuteBlueprint(HPChange hpChange)
		{
			// Fly-off numbers are shown only for HP changes the controlled unit dealt or took, and
			// always over the target. For example, the player hitting an enemy shows the number
			// over that enemy.
			if (controlledUnit != null)
			{
				if (hpChange.Target == controlledUnit.Id || hpChange.Caster == controlledUnit.Id)
				{
					UnitBehaviour unitBehaviour;
				
					if (!unitBehaviours.TryGetValue(hpChange.Target, out unitBehaviour))
					{
						Log.e("UnitBehaviour for unit {0} doesn't exist", hpChange.Target);
						return;
					}
						
					unitBehaviour.FlyOffHPChange(hpChange.HPDelta, unitBehavioursParentTransform);
				}
			}
		}
		
		/// <summary>
		/// Fills both ends of a dispatch. Each end gets an anchor transform and a unit transform,
		/// and the unit transform falls back to the anchor's position when the target has no
		/// behaviour. It returns null and leaves both ends untouched when the dispatch has no
		/// effect data.
		/// </summary>
		public IDispatchResData FillTransformLikesForDispatch(IDispatch dispatch, ref AnchorUnitTransformLike from, ref AnchorUnitTransformLike to)
		{
			IDispatchResData dispatchResData = dispatch.EffectData;
			if (dispatchResData != null)
			{
				from.AnchorTransform = transformFromAnchor(dispatch.From, dispatchResData.FromAnchor);
				from.UnitTransform = transformFrom(dispatch.From, (Vector)from.AnchorTransform.Position);
				
				// Here the end anchor is the target's ground point, lifted by the start anchor's
				// height above it. For example, a start y of 2.5 and a ground y of 0.5 give an
				// offset of 2.0.
				if (dispatchResData.EndHeigtSameAsStartHeigt)
				{
					TransformLike transform = transformFromAnchor(dispatch.To, AnchorType.UtilsPointGround);
					float offsetY = from.AnchorTransform.Position.y - transform.Position.y;
					transform.SetOffset(new Vector3(0, offsetY, 0));
					to.AnchorTransform = transform;
				}
				else
				{
					to.AnchorTransform = transformFromAnchor(dispatch.To, dispatchResData.ToAnchor);
				}
				
				to.UnitTransform = transformFrom(dispatch.To, (Vector)to.AnchorTransform.Position);

				return dispatchResData;
			}
			else
			{
				Log.e("Can't find DispatchResData for dispatch {0}", dispatch);
				return null;
			}
		}
		
		/// <summary>
		/// Builds the unit transform for a target. It uses defaultPosition when the target has no
		/// entity or that entity has no behaviour.
		/// </summary>
		private TransformLike transformFrom(UniversalTarget target, Vector defaultPosition)
		{
			
			if (target.HasEntity)
			{
				UnitBehaviour targetUnitBehaviour;

				if (!unitBehaviours.TryGetValue(target.TargetAsEntity, out targetUnitBehaviour))
				{
					return new TransformLike((Vector3)defaultPosition);
				}


				// Entity targets follow the live behaviour; any other type takes a snapshot of
				// position and rotation.
				if (target.Type == UniversalTarget.UniversalTargetType.Entity)
				{
					return new TransformLike(targetUnitBehaviour);
				}
				else
				{
					return new TransformLike(targetUnitBehaviour.Position, targetUnitBehaviour.Rotation);
				}
			}
			else
			{
				return new TransformLike((Vector3)defaultPosition);
			}
		}
		
		private TransformLike transformFromAnchor(UniversalTarget target, AnchorType anchorType)
		{
			// The world position is read first so it can serve as the fallback for targets without
			// a behaviour.
			Vector targetPosition = target.Position(world);

			if (target.HasEntity)
			{
				UnitBehaviour targetUnitBehaviour;

				if (!unitBehaviours.TryGetValue(target.TargetAsEntity, out targetUnitBehaviour))
				{
					return new TransformLike((Vector3)targetPosition);
				}

				Transform anchor = targetUnitBehaviour.AnchorsManager.GetAnchor(anchorType);

				// Same rule as in transformFrom: Entity targets track the anchor Transform, while
				// other types copy its current position and rotation.
				if (target.Type == UniversalTarget.UniversalTargetType.Entity)
				{
					return new TransformLike(anchor);
				}
				else
				{
					return new TransformLike(anchor.position, anchor.rotation);
				}
			}
			else
			{
				return new TransformLike((Vector3)targetPosition);
			}
		}
		#endregion // Logic Messages

		private UnitBehaviour createUnitBehaviour(IUnit unit)
		{
			UnitBehaviour behaviour = null;

			// A missing description aborts creation, and AddUnit then logs the null behaviour as
			// well.
			UnitDescription unitDescription = world.Descriptions.GetUnitDescription(unit.DescriptionId);

			if (unitDescription == null)
			{
				Log.e("UnitManager.InstantiateUnitPrefab: description is null");
				return null;
			}

			// The model path comes from skin data index 0; it is used for spawning and also passed
			// to Init.
			string path = unitDescription.GetSkinData(UnitSkinDataKind.Model, 0);
			behaviour = pool.SpawnAndReturnComponent<UnitBehaviour>(path, true);

			if (behaviour != null)
			{
				behaviour.Position = (Vector3)unit.Position;
				// The unit faces along its direction vector.
				behaviour.Rotation = Quaternion.LookRotation((Vector3)unit.Direction);
				behaviour.name = string.Format("{0}_{1}", unitDescription.Name, unit.Id);

				behaviour.SetParent(unitBehavioursParentTransform);
				behaviour.Init(unit.ClassType, unitDescription.DisplayName, path, unit.Id, unit.Role);
				
				// With no controlled unit, the UI entry is created as Ally until ChangePlayerUnit
				// recomputes the roles.
				UnitRole unitRole = UnitRole.Ally;
				if (controlledUnit != null)
				{
					unitRole = unitSideForUnit(controlledUnit, unit.Id);
				}
				UnitsUI.AddUnitUI(behaviour.UnitUIController, unit.ClassType.Value, unitRole);
			}
			else
			{
				Log.e("Can't instantiate prefab with path {0} | Unit Description ID {1} Name {2}", path, unit.DescriptionId, unitDescription.Name);
			}

			return behaviour;
		}
	
		#endregion // Public Methods	
		
		#region Private Methods
		
		#endregion // Private Methods

	}
}
