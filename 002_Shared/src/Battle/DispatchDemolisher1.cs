/*
 * Deals one delayed blow around the caster. After OffsetTime ms, every living, targetable enemy
 * hero within Radius plus its own size of the caster takes Demage, and the dispatch ends on that
 * same tick. Each hit pushes an EventInterraction carrying the negative of the damage the target
 * reports taking.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchDemolisher1 : IDispatch
            {
                public const int OffsetTime = 300;
                public const float Radius = 3;

                const int Demage = 117;

                public readonly int unitIndex;
                /// <summary>
                /// Milliseconds since the cast; Copy passes it on so a copy lands on the same tick.
                /// </summary>
                int age;

                public DispatchDemolisher1(int unitIndex, int age = 0)
                {
                    this.unitIndex = unitIndex;
                    this.age = age;
                }

                public int GetAge()
                {
                    return age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit stateUnit = state.GetUnit(unitIndex);

                    if (!stateUnit.IsAlive())
                    {
                        // A dead caster cancels the blow before it lands; age is set to OffsetTime
                        // so GetAge reads it as finished.
                        age = OffsetTime;
                        return false;
                    }

                    age += dt;

                    if (age >= OffsetTime)
                    {
                        Unit unit = world.GetUnit(unitIndex);

                        int unitsBegin = world.unitsIndexByType[(int)UnitType.Hero];
                        int unitsEnd = world.unitsIndexByType[(int)UnitType.Hero + 1];
                        for (int i = unitsBegin; i < unitsEnd; i++)
                        {
                            Unit targetUnit = world.GetUnit(i);
                            StateUnit targetStateUnit = state.GetUnit(i);

                            if (targetUnit.IsInTeam(unit) || targetStateUnit.Untargetable || !targetStateUnit.IsAlive())
                                continue;

                            float radius = Radius + targetUnit.states.size;
                            // The area is centred on where the caster stands when the delay ends,
                            // not where it cast, and uses squared distances.
                            if ((targetStateUnit.Position - stateUnit.Position).Magnitude2() > radius * radius)
                                continue;

                            // Demage to hero.
                            int realDemage = targetStateUnit.Demage(Demage);
                            state.events.Push(new EventInterraction(unitIndex, i, -realDemage));
                        }

                        return false;
                    }

                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchDemolisher1(unitIndex, age);
                }
            }
        }
    }
}
