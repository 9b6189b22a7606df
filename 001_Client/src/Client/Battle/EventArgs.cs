/*
 * Declares the battle client's event plumbing types: a listener that ignores every battle event, a
 * small value type describing whether an ability can and would be used, and two read-only event
 * argument classes for joystick and default attack button input. None of these types hold shared
 * state or call one another; each is filled once by its constructor and then only read.
 */
using System;
using System.Collections.Generic;
using Geom2d;

namespace Client.Battle {

	#region VoidBattleEventListener

	/// <summary>
	/// Implements every IBattleEventListener callback explicitly with an empty body, so an instance
	/// accepts any event and discards it. The methods are reachable only through an
	/// IBattleEventListener reference, not through a variable of this class type.
	/// </summary>
	public class VoidBattleEventListener : IBattleEventListener { 
		public VoidBattleEventListener() {}

		void IBattleEventListener.ConnectToBattle(IUntrustedWorldCtl world) {}

		void IBattleEventListener.OnUpdateStatistics(Shared.Battle.Common.StatisticsSummary statistics) {}

		void IBattleEventListener.UpdateControlledUnitSet(List<Shared.ID<Shared.Battle.IEntity>> unitSet) {}

		void IBattleEventListener.ChangeControlledUnit(Shared.ID<Shared.Battle.IEntity> controlledUnit) {}

		void IBattleEventListener.UpdateUserInputHandler(IUserInputHandler handler) {}

		void IBattleEventListener.AddUnit(Shared.Battle.IUnit unit) {}

		void IBattleEventListener.RemoveUnit(Shared.ID<Shared.Battle.IEntity> id) {}

		void IBattleEventListener.AddFX(Shared.Battle.IUnit unit, Shared.Battle.IVisualObject visual) {}

		void IBattleEventListener.UpdateFX(Shared.Battle.IUnit unit, Shared.Battle.IVisualObject visual) {}

		void IBattleEventListener.RemoveFX(Shared.Battle.IUnit unit, Shared.ID<Shared.Battle.IVisualObject> id) {}

		void IBattleEventListener.AddDispatch(Shared.Battle.IDispatch dispatch) {}

		void IBattleEventListener.RemoveDispatch(Shared.ID<Shared.Battle.IEntity> id) {}

		/// <summary>
		/// The generic callback accepts a blueprint message of any TBlueprint and ignores it, like
		/// the other callbacks.
		/// </summary>
		void IBattleEventListener.ExecuteBlueprint<TBlueprint>(Untrusted.BlueprintMessage<TBlueprint> blueprint) {}

		void IBattleEventListener.RefreshAbilitySet(Shared.Battle.IUnit unit, Shared.Battle.Components.IAbilitySetComponent component) {}

		void IBattleEventListener.RefreshDispatchProgress(Shared.Battle.IDispatch dispatch, Shared.Battle.Components.IDispatchProgressComponent component) {}

		void IBattleEventListener.RefreshPosition(Shared.Battle.IEntity entity, Shared.Battle.Components.IPositionComponent component) {}

		void IBattleEventListener.RefreshHealth(Shared.Battle.IUnit unit, Shared.Battle.Components.IUnitHealthComponent component) {}

		void IBattleEventListener.RefreshSpeed(Shared.Battle.IUnit unit, Shared.Battle.Components.IUnitSpeedComponent component) {}

		void IBattleEventListener.RefreshModel(Shared.Battle.IUnit unit, Shared.Battle.Components.IUnitModelComponent component) {}

		void IBattleEventListener.RefreshAnimationState(Shared.Battle.IUnit unit, Shared.Battle.Components.IUnitAnimationStateComponent component) {}

		void IBattleEventListener.RefreshParamSet(Shared.Battle.IUnit unit, Shared.Battle.Components.IUnitParamSetComponent component) {}

		void IBattleEventListener.RefreshClassType(Shared.Battle.IUnit unit, Shared.Battle.Components.IUnitClassTypeComponent component) {}

		void IBattleEventListener.RefreshTower(Shared.Battle.IUnit tower, Shared.Battle.Components.IAggroComponent component) {}

		void IBattleEventListener.RefreshAutoAim(Shared.Battle.IUnit unit, Shared.Battle.Components.IAutoattackAimComponent component) {}

		void IBattleEventListener.OnPreparedForBattle(Shared.Protocol.BattleDescription description) {}
	}

	#endregion

	#region AbilityActionResult

	/// <summary>
	/// As a struct, copies are independent values, and default(AbilityActionResult) has the same
	/// field values as None: both flags false and both references null.
	/// </summary>
	public struct AbilityActionResult {
		public bool WouldUse;
		public bool CanUse;
		public Shared.Battle.ITargetSelector TargetSelector;
		public Shared.Battle.IUnit MicroAITarget;

		/// <summary>
		/// Builds a new instance on each read rather than returning a cached one.
		/// </summary>
		public static AbilityActionResult None {
			get { return new AbilityActionResult(false, false, null, null); }
		}

		/// <summary>
		/// Argument order is canUse then wouldUse, the reverse of the field order. For example, new
		/// AbilityActionResult(true, false, ts, null) gives CanUse true and WouldUse false.
		/// </summary>
		public AbilityActionResult (bool canUse, bool woudUse, Shared.Battle.ITargetSelector ts, Shared.Battle.IUnit MicroAITarget) {
			WouldUse = woudUse;
			TargetSelector = ts;
			CanUse = canUse;
			this.MicroAITarget = MicroAITarget;
		}
	}
		

	#endregion

	#region JoystickButtonEventArgs

	/// <summary>
	/// All four properties have private setters, so the values passed to the constructor cannot be
	/// changed afterwards.
	/// </summary>
	public class JoystickButtonEventArgs : EventArgs
	{
		/// <summary>
		/// Values take their numbers from declaration order, from Changed as 0 through LongTap as
		/// 4.
		/// </summary>
		public enum EventType {
			Changed,
			ChangedCanCancel,
			CancelPressed,
			ShortTap,
			LongTap
		}
		public JoystickButtonEventArgs(EventType eventType, JoystickButtonType buttonType, Vector direction, float power) {
			Event = eventType;
			ButtonType = buttonType;
			Direction = direction;
			Power = power;
		}

		public EventType Event { get; private set; }

		public JoystickButtonType ButtonType { get; private set;}

		public float Power { get; private set; }
		public Vector Direction { get ; private set; }

	}

	#endregion

	#region DefaultAttackButtonEventArgs

	/// <summary>
	/// Carries only the button state, which has a private setter and so stays fixed after
	/// construction.
	/// </summary>
	public class DefaultAttackButtonEventArgs : EventArgs
	{
		public enum AttackButtonState {
			Start,
			Continue,
			Cancel
		}

		public DefaultAttackButtonEventArgs(AttackButtonState state)
		{
			State = state;
		}

		public AttackButtonState State {get;private set;}
	}

	#endregion
}
