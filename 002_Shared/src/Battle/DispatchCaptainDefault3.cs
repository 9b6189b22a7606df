/*
 * A cone attack of fixed damage that resolves OffsetTime after it starts, unless the caster dies
 * first. It hits every enemy in the cone once and records one negative event each. Unlike the
 * dagger attacks, it has no mark bonus.
 */
#region Using Directives

using Shared.Battle;

#endregion

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchCaptainDefault3 : IDispatch
            {
                public const int OffsetTime = 600;
                const int Demage = 60;
                public const float SectorRadius = 4f;
                public const float SectorAngleValue = 1.2217306f;
                public static readonly Vector2D SectorAngle = new Vector2D(SectorAngleValue*0.5f);
                public readonly int unitIndex;
                public readonly Vector2D direction;
                int age;

                public DispatchCaptainDefault3(int unitIndex, Vector2D direction, int age = 0)
                {
                    this.unitIndex = unitIndex;
                    this.direction = direction;
                    this.age = age;
                }

                /// <summary>
                /// Reaches 1 when the attack resolves. Because age grows in whole dt steps, the
                /// resolving tick can overshoot.
                /// </summary>
                public float GetProgress()
                {
                    return age*1f/OffsetTime;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    if (!state.GetUnit(unitIndex).IsAlive())
                    {
                        return false;
                    }

                    age += dt;
                    if (age >= OffsetTime)
                    {
                        var unit = world.GetUnit(unitIndex);
                        var stateUnit = state.GetUnit(unitIndex);
                        // Built at the caster's position when the attack resolves, not where it
                        // began, with radius SectorRadius and half of SectorAngleValue along the
                        // direction fixed at creation.
                        var sector = new CircleSector(stateUnit.Position, SectorAngle, SectorRadius, direction);
                        var heroesStateUnitStartIdx = world.unitsIndexByType[(int) UnitType.Hero];
                        var monstersStateUnitStopIdx = world.unitsIndexByType[(int) UnitType.Neutral];
                        // Scans indices from the first Hero index up to the first Neutral index,
                        // skipping allies, untargetable units and dead units. Each unit touching
                        // the cone takes 60 before its damage reduction.
                        for (int i = heroesStateUnitStartIdx; i < monstersStateUnitStopIdx; i++)
                        {
                            var target = world.GetUnit(i);
                            var targetState = state.GetUnit(i);
                            if (target.IsInTeam(unit) || targetState.Untargetable || !targetState.IsAlive())
                            {
                                continue;
                            }

                            if (!sector.IsRoughlyIntersect(targetState.Position, target.states.size))
                            {
                                continue;
                            }

                            var hpChange = targetState.Demage(Demage);
                            state.events.Push(new EventInterraction(unitIndex, i, -hpChange));
                        }
                        // Ends after one pass whether or not anything was hit.
                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchCaptainDefault3(unitIndex, direction, age);
                }
            }
        }
    }
}
