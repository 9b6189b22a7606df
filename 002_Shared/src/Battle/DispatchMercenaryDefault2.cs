/*
 * Waits OffsetTime ms, then strikes once in a half-circle of SectorRadius in front of the caster.
 * Every living, targetable enemy hero that roughly overlaps it is damaged, and the dispatch ends.
 * The sector is centred on the caster's position when the delay ends but faces the direction fixed
 * at cast time.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchMercenaryDefault2 : IDispatch
            {
                public const int OffsetTime = 450;

                /// <summary>
                /// Built from 90 degrees, half of SectorAngleValue's 180.
                /// </summary>
                public static readonly Vector2D SectorAngle = new Vector2D(90 * Global.DegToRad);


                const int Demage = 57;
                public const float SectorRadius = 2.5f;
                public const float SectorAngleValue = 180 * Global.DegToRad;


                public readonly int unitIndex;
                public readonly Vector2D direction;
                int age;

                public DispatchMercenaryDefault2(int unitIndex, Vector2D direction, int age)
                {
                    this.unitIndex = unitIndex;
                    this.direction = direction;
                    this.age = age;
                }

                public float GetProgress()
                {
                    // Share of the delay elapsed: age 225 reads 0.5. It can exceed 1 on the final
                    // tick when dt overshoots, e.g. 440 + 33 = 473 reads about 1.05.
                    return age * 1.0f / OffsetTime;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    if (!state.GetUnit(unitIndex).IsAlive())
                    {
                        // A dead caster cancels the strike, and age is set so GetProgress reads
                        // exactly 1.
                        age = OffsetTime;
                        return false;
                    }

                    age += dt;

                    if (age >= OffsetTime)
                    {
                        Unit unit = world.GetUnit(unitIndex);
                        StateUnit stateUnit = state.GetUnit(unitIndex);

                        CircleSector sector = new CircleSector(stateUnit.Position, SectorAngle, SectorRadius, direction);

                        int unitsBegin = world.unitsIndexByType[(int)UnitType.Hero];
                        int unitsEnd = world.unitsIndexByType[(int)UnitType.Hero + 1];
                        for (int i = unitsBegin; i < unitsEnd; i++)
                        {
                            Unit targetUnit = world.GetUnit(i);
                            StateUnit targetStateUnit = state.GetUnit(i);

                            if (targetUnit.IsInTeam(unit) || targetStateUnit.Untargetable || !targetStateUnit.IsAlive())
                                continue;

                            // The overlap test allows for each hero's size, so a hero whose centre
                            // is just outside the half-circle can still be hit.
                            if (!sector.IsRoughlyIntersect(targetStateUnit.Position, targetUnit.states.size))
                                continue;

                            // Demage to hero.
                            int realDemage = targetStateUnit.Demage(Demage);
                            // Each hit pushes an EventInterraction carrying the negative of the
                            // damage the target reports taking.
                            state.events.Push(new EventInterraction(unitIndex, i, -realDemage));
                        }

                        return false;
                    }

                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchMercenaryDefault2(unitIndex, direction, age);
                }
            }
        }
    }
}
