/*
 * Runs one hook cast through three phases keyed on targetIndex. int.MinValue means the wind-up,
 * any other negative value means the hook is flying, and zero or more is the index of the hero
 * being pulled. During flight the hook point is recomputed each tick from the caster's current
 * position plus direction * Speed * age, so it follows the caster. Tick returns false to end the
 * dispatch. Copy carries age, hookAge and targetIndex into the new instance so it resumes in the
 * same phase.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected partial class DispatchCaptain1 : IDispatch
            {
                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit stateUnit = state.GetUnit(unitIndex);

                    // A dead caster ends the hook in every phase, including mid-pull, which leaves
                    // the target where it stands.
                    if (!stateUnit.IsAlive())
                        return false;

                    age += dt;

                    if (targetIndex == int.MinValue)
                    {
                        // The wind-up lasts OffsetTime. Reaching it resets age to 0 so flight
                        // time, and later hookAge, are measured from launch; -1 marks the flight
                        // phase.
                        if (age >= OffsetTime)
                        {
                            age = 0;
                            targetIndex = -1;
                        }

                        return true;
                    }

                    if (targetIndex < 0)
                    {
                        Unit unit = world.GetUnit(unitIndex);

                        Vector2D position = stateUnit.Position + direction * Speed * age;

                        // Flight stops as soon as the hook point leaves the map.
                        if (unit.map.NodeForPoint(position) == null)
                            return false;

                        int heroesBegin = world.unitsIndexByType[(int)UnitType.Hero];
                        int heroesEnd = world.unitsIndexByType[(int)UnitType.Hero + 1];
                        for (int i = heroesBegin; i < heroesEnd; i++)
                        {
                            Unit heroUnit = world.GetUnit(i);
                            StateUnit heroStateUnit = state.GetUnit(i);

                            if (heroUnit.IsInTeam(unit) || heroStateUnit.Untargetable || !heroStateUnit.IsAlive())
                                continue;

                            float distanceSquared = (position - heroStateUnit.Position).Magnitude2();
                            float radius = 1 + heroUnit.states.size;
                            // Hit when the centre distance is within 1 plus the hero's size,
                            // compared squared; only the first hero in index order is taken.
                            if (distanceSquared <= radius * radius)
                            {
                                targetIndex = i;
                                hookAge = age;
                                // The hero stays busy for the whole pull, hookAge * BackTimeScale
                                // ms, which is the same span the pull phase waits before ending;
                                // age then restarts at 0 to time the pull.
                                heroStateUnit.BusyToTime = System.Math.Max(heroStateUnit.BusyToTime, state.time + (int)(hookAge * BackTimeScale));
                                age = 0;

                                return true;
                            }
                        }

                        // With no hit, flight continues until ForwardLifeTime ms after launch.
                        return age < ForwardLifeTime;
                    }

                    Unit targetUnit = world.GetUnit(targetIndex);
                    StateUnit targetStateUnit = state.GetUnit(targetIndex);

                    if (!targetStateUnit.IsAlive())
                        return false;


                    // Each tick drags the target back by Speed * dt against direction. If that
                    // step would leave the map, the pull stops early without the final stun.
                    Vector2D targetPosition = targetStateUnit.Position - direction * Speed * dt;

                    if (targetUnit.map.NodeForPoint(targetPosition) == null)
                        return false;

                    targetStateUnit.Position = targetPosition;

                    // Pull length scales with flight time: a hook that flew hookAge ms pulls for
                    // hookAge * BackTimeScale ms, then stuns for StunTime.
                    if (age >= hookAge * BackTimeScale)
                    {
                        targetStateUnit.BusyToTime = System.Math.Max(targetStateUnit.BusyToTime, state.time + StunTime);
                        return false;
                    }

                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchCaptain1(unitIndex, direction, age, hookAge, targetIndex);
                }
            }
        }
    }
}
