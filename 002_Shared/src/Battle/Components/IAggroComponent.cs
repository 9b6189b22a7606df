/*
 * Aggro state: a radius, the visible and possible targets as sets, and the chosen target.
 */
using System.Collections.Generic;

namespace Shared.Battle.Components
{
	public interface IAggroComponent
	{
		float Radius { get; }
		HashSet<ID<IEntity>> VisibleUnits { get; }
		HashSet<ID<IEntity>> PossibleTargets { get; }
		ID<IEntity> CurrentTarget { get; }
	}
}
