/*
 * Turns a joystick aim into a ground-point target at the aimed position. When the data asks for
 * collision correction, GetTarget moves that point to the nearest passable spot at the moment it
 * is read. A target is valid as long as it is a position.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
#region Circle AOE

        protected class CircleAOETargetSelector : TargetSelector
        {
            public CircleAOETargetSelector(ITargetSelectorData data)
                : base(data)
            { }

            public override void AimFromJoystickData(IWorld world, IUnit controlledUnit, float power, Geom2d.Vector direction)
            {
                base.AimFromJoystickData(world, controlledUnit, power, direction);
                
                // mPosition was just set by the base call, so the target is the aimed world point.
                mTarget   = UniversalTarget.CreatePosition(mPosition);
            } // AimFromJoystickData()

            public override UniversalTarget GetTarget()
            {
                if(Data.CollisionCorrection)
                {
                    // Registers a temporary movement user with the caster's team, size and
                    // position so the passable-point search runs from the caster's footprint. It
                    // is removed again before the corrected point is returned.
                    var user      = mWorld.Movement.AddUser(mControlledUnit.Role.TeamId,  mControlledUnit.Size, mControlledUnit.Position);
                    var point     = mWorld.Movement.ClosestPassablePointToPointNearUser(user, mTarget.Position(mWorld), Data.GeomData.AttackRange);
    
                    mWorld.Movement.RemoveUser(user);
                    return UniversalTarget.CreatePosition(point);
                }

                return mTarget;
            }

            public new static bool IsTargetValid(UniversalTarget target)
            {
                return target.Type == UniversalTarget.UniversalTargetType.Position;
            }
        }
#endregion

    } // class Common
} // namespace Shared.Battle
