/*
 * Pulls the controlled unit toward its controller each step, stopping mDistance short, while the
 * controller is targetable and visible to the owner. Otherwise it waits and stays active.
 */
using static Shared.Battle.BattleTopology;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected class CharmStrategy : ControllerSlaveStrategy
		{
			public CharmStrategy(PlayerRole owner, IUnit controller, float distance, bool ignoreUnitSize)
				: base(owner, controller, distance, ignoreUnitSize)
			{
			}

			protected override bool ProcessInternal(IWorld world, ICommandSet commandSet)
			{
				if (!base.ProcessInternal(world, commandSet))
				{
					return false;
				}

				if (IsControllerTargetable && IsControllerVisible)
				{
					MoveToTarget(world, commandSet);
				}

				return true;
			}
		}
	}
}
