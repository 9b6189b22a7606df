/*
 * On attach, sets up a creep-style finite state machine with a single Attacking state, id 0, which
 * is also its start state. Its context pairs the unit with an enemy-side TargetFinder, a
 * SingleTargetSelector and a CreepPriorityFilter. Each attach replaces any earlier machine and
 * context with new ones.
 */
using System;
using static Shared.Battle.BattleTopology;
using Geom2d;
using FMath = System.Math;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected partial class StandAndShoot : IStrategy
		{
			private global::FiniteStateMachine<int> _stateMachine;
			private StrategiesAIState.CreepStateContext _context;

			public StandAndShoot(PlayerRole owner)
				: base(owner)
			{
			}

			protected override void Attaching(IUnit unit)
			{
				base.Attaching(unit);

				_stateMachine = new global::FiniteStateMachine<int>();
				TargetFinder targetFinder = new TargetFinder(unit, UnitSide.Enemy);
				TargetSelector targetSelector = new SingleTargetSelector(null);
				PriorityFilter priorityFilter = new CreepPriorityFilter();
				_context = new StrategiesAIState.CreepStateContext(unit, targetSelector, targetFinder, priorityFilter, null);
				_stateMachine.AddState(0, new StrategiesAIState.Attacking(_context, 0));
				_stateMachine.SetStartState(0);
			}

		}
	}
}
