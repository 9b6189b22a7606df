/*
 * Target selectors whose target is a direction relative to the caster rather than a world point.
 * DirectionTargetSelector stores the caster id plus the aim direction. The dynamic-offset family
 * also stores how far along that direction the aim reached, and its validator checks that this
 * offset is colinear with the direction, points the same way and is within attack range. The
 * remaining classes only inherit, and differ by the area type that picks them in the
 * TargetSelector factory.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        #region Direction

        protected class DirectionTargetSelector : TargetSelector
        {
            public DirectionTargetSelector(ITargetSelectorData data)
                : base(data)
            { }

            public override void AimFromJoystickData(IWorld world, IUnit controlledUnit, float power, Geom2d.Vector direction)
            {
                // A centred stick falls back to the unit's facing, so the stored direction is not
                // zero, which IsTargetValid requires.
                if (direction.NearZero())
                    direction = controlledUnit.Direction;

                base.AimFromJoystickData(world, controlledUnit, power, direction);
                // The target is expressed relative to the caster's id, not as a world position.
                mTarget = UniversalTarget.CreateEntityDirection(mControlledUnit.Id, mDirection);
            }

            public new static bool IsTargetValid(UniversalTarget target)
            {
                return target.Type == UniversalTarget.UniversalTargetType.EntityDirection 
                    && target.TargetAsEntity.IsValid
                    && target.RawDirection != Geom2d.Vector.Zero;
            }
        }

        protected class DirectionAOETargetSelector : DirectionTargetSelector
        {
            public DirectionAOETargetSelector(ITargetSelectorData data)
                : base(data)
            { }

            public override Geom2d.Vector Position
			{
                get 
                { 
                    // Places the area centre ahead of the caster along the aim. For RadialOffset 2
                    // and direction (0,1), a caster at (5,5) gives (5,7); power is not used.
                    return mControlledUnit.Position + mDirection * Data.GeomData.RadialOffset; 
                }
            }
        }

        #endregion
        //---------------------------------------------------

        #region Direction Dynamic Offset

        protected class DirectionAOEDynamicOffsetTargetSelector : TargetSelector
        {
            public DirectionAOEDynamicOffsetTargetSelector(ITargetSelectorData data)
                : base(data)
            { }

            public override void AimFromJoystickData(IWorld world, IUnit controlledUnit, float power, Geom2d.Vector direction)
            {
                base.AimFromJoystickData(world, controlledUnit, power, direction);

                // The offset length equals the length of mLocalPosition: with AreaOfTargetRadius
                // 5, a unit-length direction and power 0.4 it is 2. A zero direction is not
                // replaced here, so it yields a zero offset, which IsTargetValid rejects.
                mTarget = UniversalTarget.CreateEntityDirectionOffset(mControlledUnit.Id, mDirection, (mPosition - mControlledUnit.Position).Magnitude());
            }

            public new static bool IsTargetValid(ITargetSelectorData data, UniversalTarget target, bool silence)
            {
                var targetIsValid = target.Type == UniversalTarget.UniversalTargetType.EntityDirectionOffset
                    && target.TargetAsEntity.IsValid
                    && target.OffsetVector != Geom2d.Vector.Zero
                    && target.RawDirection != Geom2d.Vector.Zero;

                if (!targetIsValid)
                    return false;

                var offset = target.OffsetVector;
                var direction = target.RawDirection;

                // A 2D cross product near zero means the two vectors lie on one line; the small
                // tolerance absorbs float error.
                var cross = Geom2d.Vector.Cross(offset, direction);
                if (System.Math.Abs(cross) > 0.00001f) // Check if vectors are colinear
                {
                    if (!silence) Log.e("Offset vector is non-colinear to direction vector");
                    return false;
                }

                // On a shared line, a positive dot product means the same sense. Offset (3,0) with
                // direction (1,0) gives 3 and passes, while offset (-3,0) gives -3 and fails.
                var dot = Geom2d.Vector.Dot(offset, direction);
                if (dot <= 0) // Check if vectors are codirected
                {
                    if (!silence) Log.e("Offset vector is no co-directed with direction vector ");
                    return false;
                }

                var offsetMagnitude = offset.Magnitude();
                // The epsilon lets an offset exactly at AttackRange pass despite rounding; with
                // range 5, a length of 5.000001 still passes.
                if (offsetMagnitude > data.GeomData.AttackRange + 0.00001f) 
                {
                    if (!silence) Log.e("Offset is too much. Range: {0}, offset: {1}", data.GeomData.AttackRange, offsetMagnitude);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Behaves exactly like the direction dynamic-offset selector; the factory maps
        /// CircleSectorAOEDynamicOffset here.
        /// </summary>
        protected class CircleSectorAOEDynamicOffsetTargetSelector : DirectionAOEDynamicOffsetTargetSelector
        {
            public CircleSectorAOEDynamicOffsetTargetSelector(ITargetSelectorData data)
                : base(data)
            { }
        }

        protected class WallAOEDynamicOffsetTargetSelector : DirectionAOEDynamicOffsetTargetSelector
        {
            public WallAOEDynamicOffsetTargetSelector(ITargetSelectorData data)
                : base(data)
            { }
        }
        #endregion

        //---------------------------------------------------
        #region Direction CircleSectorAOE

        protected class CircleSectorAOETargetSelector : DirectionTargetSelector
        {
            /// <summary>
            /// Adds nothing to DirectionTargetSelector, so the target is the caster id plus the aim
            /// direction.
            /// </summary>
            public CircleSectorAOETargetSelector(ITargetSelectorData data)
                : base(data)
            { }
        }

        #endregion
    }
}
