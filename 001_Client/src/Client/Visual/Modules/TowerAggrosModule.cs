/*
 * Draws an aggro indicator for each tower unit that shows how that tower relates to the local
 * player's unit. AddUnit spawns a pooled indicator for towers only. RefreshTower and
 * ChangePlayerUnit recompute the indicator from the tower's aggro component, and RemoveUnit or
 * DisconnectFromBattle despawn it. ConnectToBattle must come before ChangePlayerUnit, because that
 * method looks towers up in the stored world view.
 */
using System.Collections.Generic;
using UnityEngine;
using Visual;
using Shared.Constants;
using Shared;
using Shared.Battle;
using Shared.Battle.Components;

namespace Client.Visual.Modules
{
	public class TowerAggrosModule
	{
		public const string PATH_TO_TOWER_AGGRO_PREFAB = "Assets/_DATA/Decals/TowerAggro.prefab";
	
		#region Pivate Variables
		
		/// <summary>
		/// Holds one indicator per tower ID; only units that pass the Tower class check in AddUnit
		/// get an entry.
		/// </summary>
		Dictionary<ID<IEntity>, TowerAggroBehaviour> towerAggroBehaviours = new Dictionary<ID<IEntity>, TowerAggroBehaviour>();
		IUnitAnchorProvider anchorProvider;
		GameObjectsPool pool;
		IWorldView world;
		/// <summary>
		/// This is the unit compared against each tower's aggro. It is Invalid when no unit is
		/// controlled, which puts every indicator in the None state.
		/// </summary>
		ID<IEntity> playerUnitID;
		
		#endregion // Private Variables

		#region Constructor

		public TowerAggrosModule(GameObjectsPool pool, IUnitAnchorProvider anchorProvider)
		{
			this.pool = pool;
			this.anchorProvider = anchorProvider;
		}
		
		#endregion // Constructor
		#region Public Methods

		public void ChangePlayerUnit(IUnit playerUnit)
		{
			if (playerUnit != null)
				playerUnitID = playerUnit.Id;
			else
				playerUnitID = ID<IEntity>.Invalid;
		
			// Every indicator is recomputed, since each tower's state depends on which unit is the
			// player.
			foreach (var towerAggroBehaviour in towerAggroBehaviours)
			{
				IUnit tower = world.FindUnit(towerAggroBehaviour.Key);
				updateTowerAggro(towerAggroBehaviour.Value, tower.Aggro, playerUnitID);
			}
		}

		public void AddUnit(IUnit unit)
		{
			if (unit.ClassType.Matches(UnitClassType.Tower))
			{
				if (!towerAggroBehaviours.ContainsKey(unit.Id))
				{
					towerAggroBehaviours[unit.Id] = createTowerAggroBehaviour(unit);
				}
				else
					Log.e("Tower Aggro {0} already exists", unit.Id);
			}
		}
		
		public void RemoveUnit(ID<IEntity> unitID)
		{
			TowerAggroBehaviour tab;
			
			if (towerAggroBehaviours.TryGetValue(unitID, out tab))
			{
				towerAggroBehaviours.Remove(unitID);
				GameObjectsPool.SafeDespawn(tab.gameObject);
			}
		}

		public void RefreshTower(IUnit tower, IAggroComponent component)
		{
			if (tower.ClassType.Matches(UnitClassType.Tower))
			{
				TowerAggroBehaviour tab;
				
				if (towerAggroBehaviours.TryGetValue(tower.Id, out tab))
				{
					updateTowerAggro(tab, tower.Aggro, playerUnitID);
				}
				else
					Log.e("Tower Aggro {0} doesn't exist", tower.Id);
			}
		}

		public void RemoveAllTowers()
		{
			// Keys are copied into a pooled list first, because RemoveUnit removes entries from
			// the dictionary being walked.
			var keys = Shared.Pool.Lists<ID<IEntity>>.Allocate();
			keys.AddRange(towerAggroBehaviours.Keys);

			foreach (ID<IEntity> key in keys)
				RemoveUnit(key);
				
			Shared.Pool.Lists<ID<IEntity>>.Free(ref keys);
		}
		
		public void ConnectToBattle(IWorldView world)
		{
			this.world = world;
		}
		
		public void DisconnectFromBattle()
		{
			// The player and the world are reset first, then all indicators are despawned, leaving
			// the dictionary empty.
			playerUnitID = ID<IEntity>.Invalid;
		
			world = null;
			
			RemoveAllTowers();
		}

		
		#endregion// Public Methods

		#region Private Methods

		private TowerAggroBehaviour createTowerAggroBehaviour(IUnit tower)
		{
			TowerAggroBehaviour tab = pool.SpawnAndReturnComponent<TowerAggroBehaviour>(PATH_TO_TOWER_AGGRO_PREFAB, false);
			
			tab.TowerID = tower.Id;
			tab.name = "TowerAggro_" + tab.TowerID;
			// The cast and ground anchors are looked up once at creation and kept on the
			// indicator.
			tab.CastAnchor = anchorProvider.AnchorForUnit(tower.Id, AnchorType.UtilsPointCast);
			tab.GroundAnchor = anchorProvider.AnchorForUnit(tower.Id, AnchorType.UtilsPointGround);
			
			return tab;
		}
		
		private void updateTowerAggro(
			TowerAggroBehaviour tab,
			IAggroComponent aggro,
			ID<IEntity> playerUnitID)
		{
			// The priority is CurrentTarget, then PossibleTarget, then Visible. For example, a
			// player who is both a possible target and visible gets PossibleTarget. With no valid
			// player the state stays None.
			TowerAggroBehaviour.AggroState state = TowerAggroBehaviour.AggroState.None;
		
			if (playerUnitID.IsValid)
			{
				if (aggro.CurrentTarget == playerUnitID)
				{
					state = TowerAggroBehaviour.AggroState.CurrentTarget;
				}
				else if (aggro.PossibleTargets.Contains(playerUnitID))
				{
					state = TowerAggroBehaviour.AggroState.PossibleTarget;
				}
				else if (aggro.VisibleUnits.Contains(playerUnitID))
				{
					state = TowerAggroBehaviour.AggroState.Visible;
				}
			}
			
			Transform currentTargetAnchor = null;

			// The target anchor is passed whenever the tower has any valid target, even when that
			// target is not the player; otherwise it is null.
			if (aggro.CurrentTarget.IsValid)
			{
				currentTargetAnchor = anchorProvider.AnchorForUnit(aggro.CurrentTarget, AnchorType.UtilsPointMid);
			}

			tab.UpdateState(state, aggro.Radius, currentTargetAnchor);
		}
		#endregion// Private Methods
	}
}
