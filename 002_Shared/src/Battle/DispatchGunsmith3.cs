/*
 * Fires RocetCount rockets one LaunchDelay apart at a point that is re-aimed at the target's
 * current position before each flight. Each rocket therefore lands where the target stood one
 * LaunchDelay earlier. Timing comes only from age: each time (age - OffsetTime) / LaunchDelay
 * steps up, the rocket in flight explodes at targetPoint and the next aim is taken.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchGunsmith3 : IDispatch
            {
                const int RocetCount = 3;
                const int OffsetTime = 600;

                const int LaunchDelay = 1000;
                public const float ExplosionRnge = 2.5f;
                const int Demage = 79;

                readonly int unitIndex;
                readonly int targetIndex;
                Vector2D targetPoint;
                int age;

                public DispatchGunsmith3(int unitIndex, int targetIndex, Vector2D targetPoint, int age)
                {
                    this.unitIndex = unitIndex;
                    this.targetIndex = targetIndex;
                    this.targetPoint = targetPoint;
                    this.age = age;
                }

                public Vector2D GetTargetPoint()
                {
                    return targetPoint;
                }

                public float GetTimeToHitProgres()
                {
                    // Fraction of the current LaunchDelay elapsed, clamped at 0 while age is below
                    // OffsetTime, where the remainder is negative.
                    return System.Math.Max(0, ((age - OffsetTime) % LaunchDelay) * 1.0f / LaunchDelay);
                }

                public int GetRocetCount()
                {
                    // Rockets left by this formula: age 2100 gives 3 - 1 = 2.
                    return RocetCount - (age - OffsetTime) / LaunchDelay;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    // Integer division truncates toward zero, so every age from -399 to 1599 gives
                    // 0; the first step to 1 happens at age 1600.
                    int prevNumRocet = (age - OffsetTime) / LaunchDelay;

                    age += dt;

                    int numRocet = (age - OffsetTime) / LaunchDelay;
                    if (numRocet > prevNumRocet)
                    {
                        // The step from 0 to 1 only takes aim. The steps to 2, 3 and 4 each
                        // explode, at ages 2600, 3600 and 4600 for a cast starting at age 0.
                        if (prevNumRocet > 0)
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

                                // Explosion reach is ExplosionRnge plus each hero's size, measured
                                // from the aimed point rather than the target's current position.
                                float distanceSquared = (targetPoint - targetStateUnit.Position).Magnitude2();

                                float radius = ExplosionRnge + targetUnit.states.size;
                                if (distanceSquared <= radius * radius)
                                {
                                    int realDemage = targetStateUnit.Demage(Demage);
                                    state.events.Push(new EventInterraction(unitIndex, i, -realDemage));
                                }
                            }
                        }
                        
                        // Aim is taken after the explosion, so it applies to the next rocket.
                        targetPoint = state.GetUnit(targetIndex).Position;
                    }

                    // The barrage ends after the crossing where numRocet reaches RocetCount + 1.
                    return numRocet <= RocetCount;
                }

                public IDispatch Copy()
                {
                    return new DispatchGunsmith3(unitIndex, targetIndex, targetPoint, age);
                }
            }
        }
    }
}
