/*
 * Forces the unit to attack its controller. While the controller is targetable and visible, the
 * unit tries to cast its active ability at it, and walks toward the controller's edge only when no
 * cast happened and it is out of reach.
 */
using Geom2d;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected class TauntStrategy : ControllerSlaveStrategy
		{
			public TauntStrategy(BattleTopology.PlayerRole owner, IUnit controller)
				: base(owner, controller, 0.0f, false)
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
					bool needCloser = false;
					if (Attack(world, commandSet, out needCloser))
					{
						return true;
					}

					if (needCloser)
					{
						MoveToTarget(world, commandSet);
					}
				}
				
				return true;
			}
		}
	}
}
