/*
 * Models a taunt that lands at a fixed point after a wind-up and a flight, then keeps every enemy
 * hero near that point busy for TauntTime ms. All timing comes from age: OffsetTime of wind-up,
 * then flyTime of flight, then the taunt window. Copy carries flyTime, so once the flight length
 * has been computed a copy keeps it.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchCaptain3 : IDispatch
            {
                public const int OffsetTime = 250;
                public const float Speed = 0.02f;
                public const float TauntRadius = 3;
                public const int LifeTime = 5000;

                const int TauntTime = 2700;


                public readonly int unitIndex;
                public readonly Vector2D position;
                public int flyTime;
                public int age;

                public DispatchCaptain3(int unitIndex, Vector2D position, int flyTime, int age = 0)
                {
                    this.unitIndex = unitIndex;
                    this.position = position;
                    this.flyTime = flyTime;
                    this.age = age;
                }

                public int GetAge()
                {
                    return age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit stateUnit = state.GetUnit(unitIndex);

                    // The spell will be completed even if the unit is dead
                    age += dt;

                    // Only the wind-up is cancelled by the caster dying; after OffsetTime the cast
                    // ignores the caster's health.
                    if (age < OffsetTime)
                        return stateUnit.IsAlive();
                    
                    // A negative flyTime means not yet known. It is computed once, from the
                    // caster's position at the end of the wind-up, at Speed units per ms. Example:
                    // 6 units away gives 300 ms, so the taunt runs from age 550 to 3250.
                    if (flyTime < 0)
                        flyTime = (int)((position - stateUnit.Position).Magnitude() / Speed);

                    if (age < OffsetTime + flyTime)
                        return true;

                    // Past the taunt window the dispatch ends.
                    if (age > OffsetTime + flyTime + TauntTime)
                        return false;

                    Unit unit = world.GetUnit(unitIndex);


                    int heroesBegin = world.unitsIndexByType[(int)UnitType.Hero];
                    int heroesEnd = world.unitsIndexByType[(int)UnitType.Hero + 1];
                    for (int i = heroesBegin; i < heroesEnd; i++)
                    {
                        Unit heroUnit = world.GetUnit(i);
                        StateUnit heroStateUnit = state.GetUnit(i);

                        if (heroUnit.IsInTeam(unit) || heroStateUnit.Untargetable || !heroStateUnit.IsAlive())
                            continue;

                        float radius = TauntRadius + heroUnit.states.size;
                        // Heroes inside TauntRadius plus their size have BusyToTime pushed to 2 *
                        // dt ahead, and this is refreshed every tick. The effect therefore lapses
                        // shortly after a hero leaves the area or the window closes.
                        if ((heroStateUnit.Position - position).Magnitude2() > radius * radius)
                            continue;

                        // Taunt to hero.
                        heroStateUnit.BusyToTime = System.Math.Max(heroStateUnit.BusyToTime, state.time + dt * 2);
                    }

                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchCaptain3(unitIndex, position, flyTime, age);
                }
            }
        }
    }
}
