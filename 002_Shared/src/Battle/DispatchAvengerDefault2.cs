/*
 * A cone attack that resolves OffsetTime after it starts, unless the caster dies first. The cone
 * is built at the caster's position when the attack resolves, and every enemy inside it is hit
 * once. A target carrying the dagger mark takes extra damage and loses the mark.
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
            protected class DispatchAvengerDefault2 : IDispatch
            {
                public const int OffsetTime = 200;
                const int Demage = 57;
                const int DemageMark = 138;
                public const float SectorRadius = 2.5f;
                public const float SectorAngleValue = 2.0943952f;
                public static readonly Vector2D SectorAngle = new Vector2D(SectorAngleValue*0.5f);
                public readonly int unitIndex;
                public readonly Vector2D direction;
                int age;

                public DispatchAvengerDefault2(int unitIndex, Vector2D direction, int age)
                {
                    this.unitIndex = unitIndex;
                    this.direction = direction;
                    this.age = age;
                }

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
                        // The sector uses radius SectorRadius and half of SectorAngleValue, and
                        // points along the direction fixed at creation.
                        var sector = new CircleSector(stateUnit.Position, SectorAngle, SectorRadius, direction);
                        var heroesStateUnitStartIdx = world.unitsIndexByType[(int) UnitType.Hero];
                        var monstersStateUnitStopIdx = world.unitsIndexByType[(int) UnitType.Neutral];
                        // Candidates are indices from the first Hero index up to the first Neutral
                        // index. Allies, untargetable units and dead units are skipped before the
                        // rough shape test, which takes each target's size into account.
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

                            int dmg = Demage;
                            // A marked target takes 57 + 138 = 195 before its damage reduction,
                            // and its mark is consumed, which also stops the mark's ticker.
                            if (targetState.StatusAvengerDaggerMark.lifeTillTime > state.time)
                            {
                                dmg += DemageMark;
                                targetState.StatusAvengerDaggerMark = default(StatusData);
                            }


                            var hpChange = targetState.Demage(dmg);
                            state.events.Push(new EventInterraction(unitIndex, i, -hpChange));
                        }
                        // Ends after this single pass, even when nothing was inside the cone.
                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchAvengerDefault2(unitIndex, direction, age);
                }
            }
        }
    }
}
