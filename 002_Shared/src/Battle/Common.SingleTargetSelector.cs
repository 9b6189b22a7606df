/*
 * Picks one unit as the target. Joystick aim ignores power and direction and takes the closest
 * unit allowed by the selector's class and side data within attack range. Aiming at a given unit
 * checks it and targets it directly by id.
 */
namespace Shared.Battle
{
    using System.Collections.Generic;

    public abstract partial class Common
    {
		#region Single Target

        /// <summary>
		/// Selects single target, a unit
        /// </summary>
        protected class SingleTargetSelector : TargetSelector
        {
			/// <summary>
			/// Holds the unit found by the last joystick aim, or null when that aim found none.
			/// </summary>
			private IUnit[] mLastUnitTargets = new IUnit[1];

			public SingleTargetSelector(ITargetSelectorData data)
				: base(data)
			{ }

			public override void AimFromJoystickData(IWorld world, IUnit controlledUnit, float power, Geom2d.Vector direction)
			{
                // The target is reset first, so a null Data or no unit in range leaves it None.
                mTarget = UniversalTarget.None;
                if (Data != null)
                {
                    var filteredUnits = FilterByUnitData(world, controlledUnit, Data.UnitData);
                    mLastUnitTargets[0] = FindBestTarget(world, controlledUnit, filteredUnits, Data.GeomData.AttackRange);
                    if(mLastUnitTargets[0] != null)
                    {
                        mTarget = UniversalTarget.CreateEntity(mLastUnitTargets[0].Id);
                    }
				}
			}

            public override void AimToUnit(IWorld world, IUnit controlledUnit, IUnit targetUnit)
            {
                mWorld = world;
                mControlledUnit = controlledUnit;
                mTarget = UniversalTarget.None;

                // Unlike the base version, which converts the unit into a joystick aim, this keeps
                // the unit itself as the target.
                if(IsValidTarget(targetUnit))
                {
                    mTarget = UniversalTarget.CreateEntity(targetUnit.Id);
                }
            }

			protected IUnit FindBestTarget(IWorld world, IUnit controlledUnit, IEnumerable<IUnit> units, float dist)
			{
                // A minimum distance of 0 means only the upper bound matters; body distance is
                // measured from the caster.
                var nearest = FindNearest(world, controlledUnit, units, 0, dist);

                return nearest;
			}

            public new static bool IsTargetValid(UniversalTarget target)
            {
                return target.Type == UniversalTarget.UniversalTargetType.Entity && 
                       target.TargetAsEntity.IsValid;
            }
		}
        #endregion
    } // class Common
} // namespace Shared.Battle
