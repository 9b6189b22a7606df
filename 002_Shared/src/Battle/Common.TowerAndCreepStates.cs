namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected static partial class StrategiesAIState
        {
#region Tower States

            public enum TowerState
            {
                Attacking,
                Idle,
                Dead
            }

            public partial class TowerAttacking : BaseState<StateContext, int>,
                IAIState
            {
                /// <summary>
                /// создаёт команду на проигрывание анимации аттаки
                /// </summary>
                private void StartChanneling(IUnit newTarget, IWorld world, ICommandSet commandSet)
                {
                    // With no target, no cast command is pushed this tick.
                    if(newTarget == null)
                        return;
                    // Towers attack only through active slot 1. A missing slot, or one that cannot
                    // cast at the current server time, skips the attack.
                    var slot = _context.Unit.AbilitySet.GetSlotInfo(AbilitySlotType.Active, 1);
                    if(slot == null || !slot.CanCast(world.ServerTime))
                        return;

                    // The target is referenced by entity id, not by its current position.
                    var norealTarget = UniversalTarget.CreateEntity(newTarget.Id);
                    // The command is stamped with the tick start, so it belongs to the tick being
                    // processed.
                    var castCommand = new UntrustedSideCommands.TryCastAbility(_context.Unit.Id, world.TickStart, slot.SlotType, slot.SlotTypeId, norealTarget, slot.AbilityId);
                    commandSet.Push(castCommand);
                } // StartChanneling()

                /// <summary>
                /// Проверяет корректна ли цель башни
                /// </summary>
                private bool IsValidTarget(IWorld world, IUnit target)
                {
                    // Range is measured to the target's body, and a target exactly at AttackRange
                    // is still valid.
                    if (target == null) return false;
                    if (!target.IsAlive) return false;
                    if (world.GeometryManager.DistanceToUnitBody(_context.Unit, target) > _context.AttackRange) return false;

                    return true;
                } // IsValidTarget()
            } // TowerAttacking

#endregion
            //------------------------------------------------
#region Creep States

            public enum CreepState
            {
                MoveByPath,
                MoveToTarget,
                Attacking,
                Stunned,
                Dead
            }

#endregion
        } // class StrategiesAIState
    } // class Common
} // namespace Shared.Battle
