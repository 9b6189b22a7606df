/*
 * Moves the caster, and any grabbed hero, a step each tick. targetIndex holds int.MinValue while
 * no hero has been grabbed, a hero index while one is carried, and -1 once a carried hero has been
 * dropped at a wall, so no second grab happens. lifeTime counts down the ms left and doubles as
 * the stop signal: Tick returns false as soon as it is no longer positive.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            /// <summary>
            /// Charge: the caster moves forward for lifeTime ms and grabs the first targetable enemy
            /// hero in front of it, then pushes that hero along. Hitting a wall deals BigDemage and
            /// ends the charge; reaching the end of its time deals Demage.
            /// </summary>
            protected class DispatchDemolisher2 : IDispatch
            {
                /// <summary>
                /// Extent of the oriented rectangle in front of the caster used for the grab test.
                /// </summary>
                readonly Vector2D size = new Vector2D(0.5f, 0.75f);


                const int Demage = 75;
                const int StunTime = 500;
                const int BigDemage = 75;
                const float Speed = 0.014f;
                const float MaxRange = 6;
                /// <summary>
                /// At Speed 0.014 units per ms, a full 428 ms charge covers about 5.99 units.
                /// </summary>
                public const int MaxLifeTime = 428;

                readonly int unitIndex;
                readonly Vector2D direction;
                int targetIndex;
                int lifeTime;


                public DispatchDemolisher2(int unitIndex, Vector2D direction, int age) :
                    this(unitIndex, direction, age, int.MinValue)
                { }

                public DispatchDemolisher2(int unitIndex, Vector2D direction, int age, int targetIndex)
                {
                    this.unitIndex = unitIndex;
                    this.direction = direction;
                    // lifeTime is the time left. Copy passes the elapsed time back in as age, so
                    // MaxLifeTime - age restores the remaining time.
                    this.lifeTime = MaxLifeTime - age;
                    this.targetIndex = targetIndex;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit stateUnit = state.GetUnit(unitIndex);

                    if (!stateUnit.IsAlive())
                        return false;

                    Unit unit = world.GetUnit(unitIndex);

                    // The grab test runs every tick until a hero is caught, using the caster's
                    // position before this tick's step.
                    if (targetIndex == int.MinValue)
                    {
                        RectangleOriented rectangle = new RectangleOriented(stateUnit.Position, size, direction);

                        int unitsBegin = world.unitsIndexByType[(int)UnitType.Hero];
                        int unitsEnd = world.unitsIndexByType[(int)UnitType.Hero + 1];
                        for (int i = unitsBegin; i < unitsEnd; i++)
                        {
                            Unit targetUnit = world.GetUnit(i);
                            StateUnit targetStateUnit = state.GetUnit(i);

                            if (targetUnit.IsInTeam(unit) || targetStateUnit.Untargetable || !targetStateUnit.IsAlive())
                                continue;

                            if (rectangle.IsRoughlyIntersect(targetStateUnit.Position, targetUnit.states.size))
                            {
                                targetIndex = i;
                                // The caught hero is busy for the rest of the charge.
                                targetStateUnit.BusyToTime = System.Math.Max(targetStateUnit.BusyToTime, state.time + lifeTime);
                                break;
                            }
                        }
                    }

                    // Clamping dt keeps the last step from overshooting: with 10 ms left and dt
                    // 33, only 10 ms of movement is applied.
                    if (lifeTime < dt)
                        dt = lifeTime;

                    Vector2D delta = direction * Speed * dt;

                    // If the caster's next point is off the map, it stays put and lifeTime is
                    // forced to int.MinValue, which ends the charge this tick.
                    if (unit.map.NodeForPoint(stateUnit.Position + delta) == null)
                        lifeTime = int.MinValue;
                    else
                    {
                        stateUnit.Position += delta;
                        lifeTime -= dt;
                    }

                    // The carried hero is moved by the same delta as the caster.
                    if (targetIndex >= 0)
                    {
                        Unit targetUnit = world.GetUnit(targetIndex);
                        StateUnit targetStateUnit = state.GetUnit(targetIndex);

                        if (targetStateUnit.IsAlive())
                        {
                            // The hero's own next point is checked, so it can hit a wall while the
                            // caster keeps going. It then takes BigDemage and StunTime, is not
                            // moved, and is dropped.
                            if (targetUnit.map.NodeForPoint(targetStateUnit.Position + delta) == null)
                            {
                                int realDemage = targetStateUnit.Demage(BigDemage);
                                targetStateUnit.BusyToTime = System.Math.Max(targetStateUnit.BusyToTime, state.time + StunTime);
                                state.events.Push(new EventInterraction(unitIndex, targetIndex, -realDemage));

                                targetIndex = -1;
                            }
                            else
                            {
                                // When the charge's time has run out, including when the caster
                                // was blocked this tick, the hero takes Demage and StunTime on
                                // this final tick.
                                if (lifeTime <= 0)
                                {
                                    int realDemage = targetStateUnit.Demage(Demage);
                                    targetStateUnit.BusyToTime = System.Math.Max(targetStateUnit.BusyToTime, state.time + StunTime);
                                    state.events.Push(new EventInterraction(unitIndex, targetIndex, -realDemage));
                                }

                                targetStateUnit.Position += delta;
                            }
                        }
                    }

                    return lifeTime > 0;
                }

                public IDispatch Copy()
                {
                    // Copy passes the elapsed time into the age parameter, so the copy keeps the
                    // same time left.
                    return new DispatchDemolisher2(unitIndex, direction, MaxLifeTime - lifeTime, targetIndex);
                }
            }
        }
    }
}
