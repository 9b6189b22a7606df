/*
 * Each step casts the controlled unit's special slot 0 ability at a point offset by (5, 5) from
 * the unit, if it can be cast at the current server time. The cast command is wrapped in a
 * server-side TryCastAbility before it is pushed. Attaching is overridden with an empty body.
 */
using System;
using static Shared.Battle.BattleTopology;
using Geom2d;
using FMath = System.Math;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected class DefeatStrategy : IStrategy
		{

			public DefeatStrategy(PlayerRole owner)
				: base(owner)
			{
			}

			protected override void Attaching(IUnit unit)
			{
			}

			public override void ProcessStep(IWorld world, ICommandSet commandSet)
			{
				IAbilitySlotInfo ai = mControlledUnit.AbilitySet.GetSlotInfo(AbilitySlotType.Special, 0);
				if (ai != null && ai.CanCast(world.ServerTime))
				{
					TryCastAbilityCommand command = new TryCastAbilityCommand(
						mControlledUnit.Id,
						world.TickStart,
						ai.SlotType,
						ai.SlotTypeId,
						UniversalTarget.CreatePosition(mControlledUnit.Position + new Vector(5f, 5f)),
						ai.AbilityId);
					ServerSideCommands.TryCastAbility serverCommand = new ServerSideCommands.TryCastAbility(command, true);
					commandSet.Push(serverCommand);
				}
			}
		}
	}
}
