/*
 * Runs the Polygon scene as a core loop state: Enter loads the level and, once the load event
 * fires, finds the scene's Polygon object and hooks its return button to switch back to the main
 * menu; Exit removes both handlers.
 */
using System;
using UnityEngine;

namespace Client.CoreLoop
{
	public class PolygonState : BaseState<CoreLoopStateMachine, CoreLoopState>
	{
		private Polygon.Polygon _polygon;

		public PolygonState(CoreLoopStateMachine context) : base(context)
		{
		}

		public override void Enter()
		{
			ResourceSystem.Instance.LoadLevel("Polygon");
			CoreLoopStateMachine stateMachine = StateMachine as CoreLoopStateMachine;
			stateMachine.OnLevelWasLoadedEvent += OnLevelWasLoaded;
		}

		/// <summary>
		/// Runs on every level-load event while subscribed, whatever the scene name passed in.
		/// </summary>
		private void OnLevelWasLoaded(string newValue)
		{
			_polygon = UnityEngine.Object.FindObjectOfType<Polygon.Polygon>();
			_polygon.OnReturnClicked += BackToMainMenu;
		}

		private void BackToMainMenu()
		{
			_context.SwitchToMainMenu();
		}

		public override void Exit()
		{
			_polygon.OnReturnClicked -= BackToMainMenu;
			CoreLoopStateMachine stateMachine = StateMachine as CoreLoopStateMachine;
			stateMachine.OnLevelWasLoadedEvent -= OnLevelWasLoaded;
		}
	}
}
