/*
 * Advances a net point from its start along direction each tick after the delay. The net ends at
 * the first enemy hero it hits, at the map edge, or when OffsetTime + NetLifeTime ms have passed.
 * Only the wind-up depends on the caster being alive. GetNetPosition exposes the moving point, and
 * Copy carries it with age so a copy continues from the same spot.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            /// <summary>
            /// Net: after a delay it moves forward, and the first targetable enemy hero it touches
            /// is damaged and rooted for NetTime.
            /// </summary>
            protected class DispatchGunsmith2 : IDispatch
            {
                public const int OffsetTime = 200;

                /// <summary>
                /// Over NetLifeTime at Speed the net covers 249 * 0.016 = 3.984 units, just under
                /// MaxRange.
                /// </summary>
                const float MaxRange = 4;
                const float Speed = 0.016f;
                const int NetLifeTime = 249;
                public const float NetRadius = 1;

                const int Demage = 50;
                public const int NetTime = 2000;

                readonly int unitIndex;
                readonly Vector2D direction;
                Vector2D netPosition;
                int age;

                public DispatchGunsmith2(int unitIndex, Vector2D netPosition, Vector2D direction, int age)
                {
                    this.unitIndex = unitIndex;
                    this.netPosition = netPosition;
                    this.direction = direction;
                    this.age = age;
                }

                public Vector2D GetNetPosition()
                {
                    return netPosition;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit stateUnit = state.GetUnit(unitIndex);

                    // A dead caster cancels the net only during the delay.
                    if (age < OffsetTime && !stateUnit.IsAlive())
                        return false;

                    age += dt;

                    // The lifetime check comes before moving, so the net ends at age 449 without a
                    // step on that tick.
                    if (age >= OffsetTime + NetLifeTime)
                        return false;

                    // Example for the first active tick: age goes from 180 to 213 with dt 33, so
                    // the net moves for 13 ms, 0.208 units.
                    if (age >= OffsetTime)
                    {
                        Unit unit = world.GetUnit(unitIndex);
                        // Each step moves by the time elapsed this tick after the delay, so the
                        // net travels at a constant speed.
                        netPosition += direction * System.Math.Min(dt, age - OffsetTime) * Speed;

                        // A net that leaves the map is removed.
                        if (unit.map.NodeForPoint(netPosition) == null)
                            return false;

                        int unitsBegin = world.unitsIndexByType[(int)UnitType.Hero];
                        int unitsEnd = world.unitsIndexByType[(int)UnitType.Hero + 1];
                        for (int i = unitsBegin; i < unitsEnd; i++)
                        {
                            Unit targetUnit = world.GetUnit(i);
                            StateUnit targetStateUnit = state.GetUnit(i);

                            if (targetUnit.IsInTeam(unit) || targetStateUnit.Untargetable || !targetStateUnit.IsAlive())
                                continue;

                            float distanceSquared = (netPosition - targetStateUnit.Position).Magnitude2();

                            float radius = NetRadius + targetUnit.states.size;
                            // Hit when the centre distance is within NetRadius plus the hero's
                            // size. Only the first hero in index order is affected, since the
                            // dispatch ends right after.
                            if (distanceSquared <= radius * radius)
                            {
                                // Demage to hero.
                                int realDemage = targetStateUnit.Demage(Demage);
                                // NoMoveTime only grows, so a longer root already on the hero is
                                // kept.
                                targetStateUnit.NoMoveTime = System.Math.Max(targetStateUnit.NoMoveTime, state.time + NetTime);
                                state.events.Push(new EventInterraction(unitIndex, i, -realDemage));
                                return false;
                            }
                        }
                    }

                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchGunsmith2(unitIndex, netPosition, direction, age);
                }
            }
        }
    }
}
