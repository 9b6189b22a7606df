/*
 * Makes the unit flee directly away from its controller while the controller is targetable and
 * visible. Unit size is ignored, and with distance 0 each step covers as far as speed and the idle
 * period allow.
 */
using Geom2d;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected class FearStrategy : ControllerSlaveStrategy
		{
			public FearStrategy(BattleTopology.PlayerRole owner, IUnit controller)
				: base(owner, controller, 0.0f, true)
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
					MoveFromTarget(world, commandSet);
				}

				return true;
			}
		}
	}
}
