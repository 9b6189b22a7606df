/*
 * Implements timed hero ability effects for the battle simulation as IDispatch objects; each is
 * advanced by Tick(state, world, dt) and kept while Tick returns true. Ability dispatches count
 * age in dt units through a wind-up and often a flight phase. They then deal damage through
 * StateUnit.Demage and push an EventInterraction carrying the negated returned amount. Some
 * effects start statuses through a static Apply, which records a StatusData on the unit, scales
 * its Speed and pushes a status dispatch onto state.dispatches. That dispatch's Tick undoes the
 * scaling once the recorded expiry passes or the unit dies.
 */
using System;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            #region Mercenary
            /// <summary>
            /// Dash-and-strike: waits OffsetTime, moves the caster toward the target for MoveTime,
            /// then damages the target and slows enemies around the caster's landing point, and
            /// finally calls SetSlotSynonim on slot ToSlot.
            /// </summary>
            protected class DispatchMercenaryDefault11: IDispatch
            {
                public const int ToSlot = 0;
                public const int OffsetTime = 300;
                public const int MoveTime = 170;
                const int Demage = 100;
                const float SlowAOERadius = 3;
                /// <summary>
                /// targetIndex is read from state again on every tick, so the dash heads for where
                /// the target was when movement began, not where it is later.
                /// </summary>
                public readonly int unitIndex, targetIndex;
                /// <summary>
                /// Per-time-unit displacement, fixed on the first movement tick and passed through
                /// Copy so a duplicate keeps the same heading and pace.
                /// </summary>
                Vector2D speed;
                int age;

                public DispatchMercenaryDefault11(int unitIndex, int targetIndex, Vector2D speed, int age)
                {
                    this.unitIndex = unitIndex;
                    this.targetIndex = targetIndex;
                    this.speed = speed;
                    this.age = age;
                }

                public int GetAge()
                {
                    return age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(!unit.IsAlive()) return false;
                    // Sampled before age advances, so it is false only on the tick that first
                    // crosses OffsetTime; that tick computes speed, and later ticks reuse it.
                    bool offset = age >= OffsetTime;
                    age += dt;
                    // During the wind-up the dispatch stays alive and nothing moves.
                    if(age < OffsetTime) return true;
                    StateUnit target = state.GetUnit(targetIndex);
                    // The bound is inclusive, and each tick moves by the full dt, so the last
                    // movement tick may carry the caster slightly past the planned distance.
                    if(age <= OffsetTime + MoveTime)
                    {
                        // The 0.3 / MoveTime factor spreads 30% of the current gap over MoveTime.
                        // Example: a gap of 10 units gives about 0.0176 units per time unit, so
                        // about 3 units are covered after 170.
                        if(!offset) speed = (target.Position - unit.Position) * (0.3f / MoveTime);
                        unit.Position += speed * dt;
                        return true;
                    }
                    // If the target died or became untargetable during the dash, the hit and the
                    // slow are skipped, but the slot is still reset below.
                    if(target.IsAlive() && !target.Untargetable)
                    {
                        int toDemage = target.Demage(Demage);
                        state.events.Push(new EventInterraction(unitIndex, targetIndex, -toDemage));
                        Unit unitV = world.GetUnit(unitIndex);
                        // The scan covers the index range from the Hero entry up to the Neutral
                        // entry of unitsIndexByType. The same range is used by every area effect
                        // in this file.
                        int endCommon = world.unitsIndexByType[(int)UnitType.Hero], idCommon = world.unitsIndexByType[(int)UnitType.Neutral];
                        // The slow is centred on the caster's position after the dash, not on the
                        // target.
                        if(SlowAOERadius> 0) for(int aoeIndex = endCommon; aoeIndex < idCommon; aoeIndex++)
                        {
                            Unit unitA = world.GetUnit(aoeIndex);
                            StateUnit aoeU = state.GetUnit(aoeIndex);
                            if(unitA.IsInTeam(unitV) || aoeU.Untargetable || !aoeU.IsAlive()) continue;
                            // Squared distances are compared, so no square root is needed.
                            // Example: an enemy of size 1 gives fullRange 4 and is slowed when the
                            // squared distance is at most 16.
                            float distance = (aoeU.Position - unit.Position).Magnitude2();
                            float fullRange = unitA.states.size + SlowAOERadius;
                            if(distance > fullRange * fullRange) continue;
                            // Apply does nothing if this slow is already running on the unit, so
                            // repeated hits refresh nothing and never stack.
                            DispatchStatusMercenary1Slow.Apply(aoeIndex, unitIndex, state);
                        }
                    }
                    // Reached on every path that gets past the wind-up and movement, hit or no
                    // hit, but not when the caster has died.
                    unit.SetSlotSynonim(ToSlot, 0, state.time);
                    return false;
                }

                /// <summary>
                /// Copies every mutable field, including the cached speed, so the clone continues
                /// mid-dash instead of recomputing the heading.
                /// </summary>
                public IDispatch Copy()
                {
                    return new DispatchMercenaryDefault11(unitIndex, targetIndex, speed, age);
                }
            }

            /// <summary>
            /// Slow status for the mercenary strike: Apply scales the unit's Speed by SlowMultiply,
            /// and this dispatch's Tick divides it back once StatusMercenarySlow expires or the
            /// unit dies.
            /// </summary>
            protected class DispatchStatusMercenary1Slow: IDispatch
            {
                public const int SlowTime = 2000;
                const float SlowMultiply = 0.6f;
                public readonly int unitIndex;
                public DispatchStatusMercenary1Slow(int unitIndex)
                {
                    this.unitIndex = unitIndex;
                }

                /// <summary>
                /// Returns false without side effects while a slow is active, so the multiply and
                /// the divide in Tick always come in pairs. Example: Speed 5 becomes 3 here and
                /// returns to 5 when the status ends.
                /// </summary>
                public static bool Apply(int unitIndex, int casterIndex, StateWorld state)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(unit.StatusMercenarySlow.lifeTillTime > state.time) return false;
                    // The StatusData carries a stack of 1, the caster and the absolute expiry
                    // time; the dispatch itself keeps no timer.
                    unit.StatusMercenarySlow = new StatusData(1, casterIndex, state.time + SlowTime);
                    unit.Speed *= SlowMultiply;
                    state.dispatches.Push(new DispatchStatusMercenary1Slow(unitIndex));
                    return true;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    // Expiry is read from the unit's status field, so anything that rewrites
                    // StatusMercenarySlow also changes when this dispatch ends.
                    if(unit.StatusMercenarySlow.lifeTillTime <= state.time || !unit.IsAlive())
                    {
                        // Division restores the pre-slow speed, and other multiplicative modifiers
                        // applied in between survive. Example: 10 × 0.6 × 0.5 = 3; removing this
                        // slow gives 5, and removing the other gives 10 in either order.
                        unit.Speed /= SlowMultiply;
                        unit.StatusMercenarySlow = new StatusData();
                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchStatusMercenary1Slow(unitIndex);
                }
            }

            /// <summary>
            /// Sweeping charge: after OffsetTime the caster moves along direction for MaxLifeTime,
            /// and each enemy is damaged as the Radius circle around the caster reaches it.
            /// </summary>
            protected class DispatchMercenary2: IDispatch
            {
                public const int OffsetTime = 100;
                const int Demage = 100;
                const float Speed = 0.01f;
                const float MaxRange = 5;
                public const float Radius = 2.5f;
                public const int MaxLifeTime = 500;
                public readonly int unitIndex;
                /// <summary>
                /// Per-tick displacement is direction × Speed × dt, so the length of direction
                /// scales the travel speed.
                /// </summary>
                readonly Vector2D direction;
                int age;

                public DispatchMercenary2(int unitIndex, Vector2D direction, int age)
                {
                    this.unitIndex = unitIndex;
                    this.direction = direction;
                    this.age = age;
                }

                public int GetAge()
                {
                    return age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(!unit.IsAlive()) return false;
                    // True only when the wind-up was still running at the start of this tick,
                    // which marks the first active tick.
                    bool offset = age < OffsetTime;
                    age += dt;
                    if(age >= OffsetTime)
                    {
                        Unit unitV = world.GetUnit(unitIndex);
                        Vector2D oldPos = unit.Position;
                        Vector2D offsset = direction * Speed * dt;
                        // The move is skipped whenever the new point has no map node, so the
                        // caster stops at that edge while the damage sweep continues.
                        if(unitV.map.NodeForPoint(unit.Position + offsset) != null) unit.Position += offsset;

                        int endCommon = world.unitsIndexByType[(int)UnitType.Hero], idCommon = world.unitsIndexByType[(int)UnitType.Neutral];
                        for(int aoeIndex = endCommon; aoeIndex < idCommon; aoeIndex++)
                        {
                            Unit unitA = world.GetUnit(aoeIndex);
                            StateUnit aoeU = state.GetUnit(aoeIndex);
                            if(unitA.IsInTeam(unitV) || aoeU.Untargetable || !aoeU.IsAlive()) continue;
                            // Example: an enemy of size 0.5 gives fullRange 3, which is compared
                            // as 9 against squared distances.
                            float fullRange = Radius + unitA.states.size;
                            fullRange *= fullRange;
                            // On the first active tick every enemy in range is hit. On later ticks
                            // only enemies that were outside the range around the previous
                            // position are hit, so an enemy that keeps within the moving circle
                            // takes damage only once.
                            if((aoeU.Position - unit.Position).Magnitude2() > fullRange ||
                                !offset && (aoeU.Position - oldPos).Magnitude2() <= fullRange) continue;
                            int toDemage = aoeU.Demage(Demage);
                            state.events.Push(new EventInterraction(unitIndex, aoeIndex, -toDemage));
                        }
                    }
                    // Stays alive through the wind-up and ends once age reaches OffsetTime +
                    // MaxLifeTime (600). With unit direction and no blocking, the caster travels
                    // 0.01 × 500 = 5 units.
                    return age < OffsetTime + MaxLifeTime;
                }

                public IDispatch Copy()
                {
                    return new DispatchMercenary2(unitIndex, direction, age);
                }
            }

            /// <summary>
            /// Three-shot volley: at each ShootTime threshold it hits one enemy inside a circle
            /// sector in front of the caster, preferring enemies not shot yet, and remembers up to
            /// two earlier targets.
            /// </summary>
            protected class DispatchMercenary3: IDispatch
            {
                /// <summary>
                /// Thresholds are cumulative ages; the last one also ends the dispatch.
                /// </summary>
                public static readonly int[] ShootTime = new int[]{ 300, 500, 700 };
                const int Demage = 84;
                public const float SectorRadius = 5;
                public const float SectorAngleValue = (float)(Math.PI / 2);
                public static readonly Vector2D SectorAngle = new Vector2D(SectorAngleValue / 2);
                public readonly int unitIndex;
                public readonly Vector2D direction;
                /// <summary>
                /// A negative value means the slot is still empty; Tick fills it with the first new
                /// targets it shoots.
                /// </summary>
                int firstTargetIndex, secondTargetIndex;
                int age;

                public DispatchMercenary3(int unitIndex, Vector2D direction, int firstTargetIndex, int secondTargetIndex, int age)
                {
                    this.unitIndex = unitIndex;
                    this.direction = direction;
                    this.firstTargetIndex = firstTargetIndex;
                    this.secondTargetIndex = secondTargetIndex;
                    this.age = age;
                }

                /// <summary>
                /// Counts the thresholds already reached: age 0–299 gives 0, 300–499 gives 1,
                /// 500–699 gives 2, and 700 or more gives 3.
                /// </summary>
                public int GetStep()
                {
                    for(int i = 0; i < ShootTime.Length; i++)
                        if(age < ShootTime[i]) return i;
                    return ShootTime.Length;
                }

                /// <summary>
                /// Fraction of the current interval between thresholds. Example: age 400 lies
                /// between 300 and 500, giving (400 − 300) / 200 = 0.5; age 150 gives 150 / 300 =
                /// 0.5; from 700 on, the result is 1.
                /// </summary>
                public float GetProgress()
                {
                    int prev = 0;
                    for(int i = 0; i < ShootTime.Length; i++)
                        if(age < ShootTime[i]) return (age - prev) * 1f / (ShootTime[i] - prev);
                            else prev = ShootTime[i];
                    return 1;
                }

                public int GetFirstTargetIdex()
                {
                    return firstTargetIndex;
                }

                public int GetSecondTargetIdex()
                {
                    return secondTargetIndex;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    Unit unit = world.GetUnit(unitIndex);
                    StateUnit unitS = state.GetUnit(unitIndex);
                    if(!unitS.IsAlive()) return false;
                    // A shot fires only when the step count grows during this tick. If one large
                    // dt crosses two thresholds, only one shot fires, yet the step still advances
                    // by two.
                    int prevStep = GetStep();
                    age += dt;
                    int range = GetStep();
                    if(prevStep < range)
                    {
                        // The sector is anchored at the caster's current position but keeps the
                        // direction fixed at creation.
                        CircleSector sector = new CircleSector(unitS.Position, SectorAngle, SectorRadius, direction);
                        float minFirstDistance = float.MaxValue, minSecondDistance = float.MaxValue;
                        int minFirstTarget = -1, minSecondTarget = -1;
                        int endCommon = world.unitsIndexByType[(int)UnitType.Hero], idCommon = world.unitsIndexByType[(int)UnitType.Neutral];
                        for(int aoeIndex = endCommon; aoeIndex < idCommon; aoeIndex++)
                        {
                            Unit unitA = world.GetUnit(aoeIndex);
                            StateUnit aoeU = state.GetUnit(aoeIndex);
                            if(unitA.IsInTeam(unit) || aoeU.Untargetable || !aoeU.IsAlive() ||
                                !sector.IsRoughlyIntersect(aoeU.Position, unitA.states.size)) continue;
                            float sqrMagnitude = (aoeU.Position - unitS.Position).Magnitude2();
                            // Enemies already remembered compete in the second minimum, and all
                            // others in the first, so a fresh enemy can be preferred over a nearer
                            // one already hit.
                            if(aoeIndex == firstTargetIndex || aoeIndex == secondTargetIndex)
                            {
                                if(sqrMagnitude < minSecondDistance)
                                {
                                    minSecondDistance = sqrMagnitude;
                                    minSecondTarget = aoeIndex;
                                }
                            }
                            else
                            {
                                if(sqrMagnitude < minFirstDistance)
                                {
                                    minFirstDistance = sqrMagnitude;
                                    minFirstTarget = aoeIndex;
                                }
                            }
                        }
                        // A fresh target overrides any remembered one and is stored in the first
                        // free slot. Example: shot 1 hits A (stored first), shot 2 prefers new B
                        // (stored second), and shot 3 prefers new C, which is shot but not stored
                        // because both slots are full.
                        if(minFirstTarget >= 0)
                        {
                            if(firstTargetIndex < 0) firstTargetIndex = minFirstTarget;
                            else if(secondTargetIndex < 0) secondTargetIndex = minFirstTarget;
                            minSecondTarget = minFirstTarget;
                        }
                        // When no fresh enemy is in the sector, the nearest remembered target is
                        // shot again; with neither, the shot is wasted.
                        if(minSecondTarget >= 0)
                        {
                            StateUnit target = state.GetUnit(minSecondTarget);
                            int demage = target.Demage(Demage);
                            state.events.Push(new EventInterraction(unitIndex, minSecondTarget, -demage));
                        }
                        // Ends after the shot that reaches the last threshold.
                        return range < ShootTime.Length;
                    }
                    // Ticks that cross no threshold only advance age.
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchMercenary3(unitIndex, direction, firstTargetIndex, secondTargetIndex, age);
                }
            }
            #endregion
            #region Psycho
            /// <summary>
            /// Harpoon projectile: after the offsetTime wind-up it flies for a time computed from
            /// the distance, then damages the target and adds a stack of the harpoon status.
            /// </summary>
            protected class DispatchPsychoHarpoon: IDispatch
            {
                public const float Speed = 0.02f;
                public readonly int offsetTime, demage, unitIndex, targetIndex;
                /// <summary>
                /// A negative flyTime means the flight time is not computed yet; it is filled in
                /// once, on the first tick after the wind-up.
                /// </summary>
                int flyTime, age;

                public DispatchPsychoHarpoon(int unitIndex, int targetIndex, int offsetTime, int demage, int flyTime, int age)
                {
                    this.offsetTime = offsetTime;
                    this.demage = demage;
                    this.unitIndex = unitIndex;
                    this.targetIndex = targetIndex;
                    this.flyTime = flyTime;
                    this.age = age;
                }

                public float GetProgress()
                {
                    // Before flyTime is known, the denominator is offsetTime alone.
                    return age * 1f / (offsetTime + (flyTime >= 0 ? flyTime : 0));
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    age += dt;
                    // Only during the wind-up does the caster's death cancel the harpoon; once
                    // launched, it lands whether or not the caster or target still lives.
                    if(age < offsetTime) return unit.IsAlive();
                    StateUnit target = state.GetUnit(targetIndex);
                    // Uses the distance at launch and Speed 0.02. Example: 6 units gives a flight
                    // time of 300; the target's later movement does not change it.
                    if(flyTime < 0) flyTime = (int)((target.Position - unit.Position).Magnitude() / Speed);
                    if(age < offsetTime + flyTime) return true;
                    int toDemage = target.Demage(demage);
                    state.events.Push(new EventInterraction(unitIndex, targetIndex, -toDemage));
                    DispatchStatusPsychoHarpoon.Apply(targetIndex, unitIndex, state);
                    return false;
                }

                public IDispatch Copy()
                {
                    return new DispatchPsychoHarpoon(unitIndex, targetIndex, offsetTime, demage, flyTime, age);
                }
            }

            /// <summary>
            /// Stacking damage-over-time on the harpoon target. Only the first Apply creates a
            /// dispatch; later Apply calls while the status is active add a stack, up to MaxStack,
            /// and refresh the expiry.
            /// </summary>
            protected class DispatchStatusPsychoHarpoon: IDispatch
            {
                public const int LifeTime = 4000;
                public const int MaxStack = 5, Period = 1000;
                public const float Demage = 2.56f;
                /// <summary>
                /// startTime anchors the Period grid, so damage ticks fall at whole Periods after
                /// the first application, even after refreshes.
                /// </summary>
                public readonly int unitIndex, startTime;

                public DispatchStatusPsychoHarpoon(int unitIndex, int startTime)
                {
                    this.unitIndex = unitIndex;
                    this.startTime = startTime;
                }

                public static bool Apply(int unitIndex, int casterIndex, StateWorld state)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    // In this refresh branch no dispatch is pushed, because the existing one keeps
                    // ticking and reads the updated StatusData each time.
                    if(unit.StatusPsychoHarpoon.lifeTillTime > state.time)
                    {
                        // StatusData is copied out, changed and written back, which keeps the
                        // update working whether StatusData is a value type or the property
                        // returns a copy.
                        StatusData statusD = unit.StatusPsychoHarpoon;
                        if(statusD.stack < MaxStack) statusD.stack++;
                        statusD.lifeTillTime = state.time + LifeTime;
                        unit.StatusPsychoHarpoon = statusD;
                        return true;
                    }

                    unit.StatusPsychoHarpoon = new StatusData(1, casterIndex, state.time + LifeTime);
                    state.dispatches.Push(new DispatchStatusPsychoHarpoon(unitIndex, state.time));
                    return true;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(unit.StatusPsychoHarpoon.lifeTillTime <= state.time || !unit.IsAlive())
                    {
                        unit.StatusPsychoHarpoon = new StatusData();
                        return false;
                    }
                    // The step is treated as running from state.time to state.time + dt, and the
                    // integer division counts whole Periods since startTime. Example: start 0,
                    // time 950, dt 100 gives 0 then 1, so one period completes.
                    int prevRange = (state.time - startTime) / Period;
                    int range = (state.time + dt - startTime) / Period;
                    if(range > prevRange)
                    {
                        // The per-period damage is truncated after multiplying: stack 3 gives
                        // (int)7.68 = 7, and stack 5 gives (int)12.8 = 12.
                        int toDemage = (range - prevRange) * (int)(unit.StatusPsychoHarpoon.stack * Demage);
                        toDemage = unit.Demage(toDemage);
                        // Damage is credited to the caster stored in the status, not to this
                        // dispatch.
                        state.events.Push(new EventInterraction(unit.StatusPsychoHarpoon.casterIndex, unitIndex, -toDemage));
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchStatusPsychoHarpoon(unitIndex, startTime);
                }
            }

            /// <summary>
            /// Psycho slow whose factor varies per application. The factor is kept in the dispatch
            /// so that Tick divides by exactly the value Apply multiplied.
            /// </summary>
            protected class DispatchStatusPsychoSlow: IDispatch
            {
                public const int SlowTime = 2000;
                public readonly int unitIndex;
                public readonly float slowFactor;

                public DispatchStatusPsychoSlow(int unitIndex, float slowFactor)
                {
                    this.unitIndex = unitIndex;
                    this.slowFactor = slowFactor;
                }

                /// <summary>
                /// returns is applied
                /// </summary>
                public static bool Apply(float slowFactor, int unitIndex, int casterIndex, StateWorld state)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    // A slow that is already active blocks a new one, even a stronger one, until
                    // it expires.
                    if(unit.StatusPsychoSlow.lifeTillTime > state.time) return false;
                    unit.StatusPsychoSlow = new StatusData(1, casterIndex, state.time + SlowTime);
                    unit.Speed *= slowFactor;
                    state.dispatches.Push(new DispatchStatusPsychoSlow(unitIndex, slowFactor));
                    return true;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(unit.StatusPsychoSlow.lifeTillTime <= state.time || !unit.IsAlive())
                    {
                        unit.Speed /= slowFactor;
                        unit.StatusPsychoSlow = new StatusData();
                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchStatusPsychoSlow(unitIndex, slowFactor);
                }
            }

            /// <summary>
            /// Projectile that detonates harpoon stacks: after the wind-up and a flight timed like
            /// the harpoon's, it deals bonus damage and a slow for each stack on the target, then
            /// clears the harpoon status.
            /// </summary>
            protected class DispatchPsycho1: IDispatch
            {
                public const int OffsetTime = 500;
                public const float Speed = 0.015f;
                public const int Demage = 43, DemageHarpoon = 12;
                public const float SlowHarpoon = 0.08f;
                public readonly int unitIndex, targetIndex;
                int flyTime, age;

                public DispatchPsycho1(int unitIndex, int targetIndex, int flyTime, int age)
                {
                    this.unitIndex = unitIndex;
                    this.targetIndex = targetIndex;
                    this.flyTime = flyTime;
                    this.age = age;
                }

                public float GetProgress()
                {
                    return age * 1f / (OffsetTime + (flyTime >= 0 ? flyTime : 0));
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    age += dt;
                    if(age < OffsetTime) return unit.IsAlive();
                    StateUnit target = state.GetUnit(targetIndex);
                    if(flyTime < 0) flyTime = (int)((target.Position - unit.Position).Magnitude() / Speed);
                    if(age < OffsetTime + flyTime) return true;
                    int toDemage = Demage;
                    // Bonus only applies while the harpoon status is still active. Example: stack
                    // 3 gives 43 + 36 = 79 damage and a speed factor of 1 − 0.24 = 0.76; at the
                    // maximum of 5 stacks the factor is 0.6.
                    if(target.StatusPsychoHarpoon.lifeTillTime > state.time)
                    {
                        toDemage += DemageHarpoon * target.StatusPsychoHarpoon.stack;
                        float harpoonSlow = SlowHarpoon * target.StatusPsychoHarpoon.stack;
                        DispatchStatusPsychoSlow.Apply(1 - harpoonSlow, targetIndex, unitIndex, state);
                    }
                    // The harpoon status is replaced by a default value whether or not it was
                    // active, so the next projectile starts without stacks.
                    target.StatusPsychoHarpoon = new StatusData();
                    toDemage = target.Demage(toDemage);
                    state.events.Push(new EventInterraction(unitIndex, targetIndex, -toDemage));
                    return false;
                }

                public IDispatch Copy()
                {
                    return new DispatchPsycho1(unitIndex, targetIndex, flyTime, age);
                }
            }

            /// <summary>
            /// Thrown charge: it flies to a fixed position, sticks to the first enemy found near
            /// the landing point, and explodes LifeTiime after landing around that enemy or the
            /// landing spot.
            /// </summary>
            protected class DispatchPsycho2: IDispatch
            {
                public const int OffsetTime = 300;
                public const float Speed = 0.015f;
                public const int LifeTiime = 5000;
                public const float AttachRange = 2, ExplosionRange = 3;
                public const int Demage = 95;
                public readonly int unitIndex;
                /// <summary>
                /// Landing point fixed at creation; the flight time is measured from the caster's
                /// position at the end of the wind-up.
                /// </summary>
                public readonly Vector2D position;
                /// <summary>
                /// targetIndex is negative while nothing is attached; once set, it never changes.
                /// </summary>
                int targetIndex, flyTime, age;

                public DispatchPsycho2(int unitIndex, Vector2D position, int targetIndex, int flyTime, int age)
                {
                    this.unitIndex = unitIndex;
                    this.position = position;
                    this.targetIndex = targetIndex;
                    this.flyTime = flyTime;
                    this.age = age;
                }

                public int GetTargetIndex()
                {
                    return targetIndex;
                }

                public int GetAge()
                {
                    return age;
                }

                public int GetFlyTime()
                {
                    return flyTime;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    age += dt;
                    if(age < OffsetTime) return unit.IsAlive();
                    // Example: a distance of 3 at Speed 0.015 gives a flight time of 200.
                    if(flyTime < 0) flyTime = (int)((position - unit.Position).Magnitude() / Speed);
                    if(age < OffsetTime + flyTime) return true;
                    Unit unitV = world.GetUnit(unitIndex);
                    // The attach scan repeats on every tick after landing until it finds an enemy,
                    // so an enemy walking over the charge later still picks it up.
                    if(targetIndex < 0)
                    {
                        int endCommon = world.unitsIndexByType[(int)UnitType.Hero], idCommon = world.unitsIndexByType[(int)UnitType.Neutral];
                        for(int aoeIndex = endCommon; aoeIndex < idCommon; aoeIndex++)
                        {
                            Unit unitA = world.GetUnit(aoeIndex);
                            StateUnit aoeU = state.GetUnit(aoeIndex);
                            if(unitA.IsInTeam(unitV) || aoeU.Untargetable || !aoeU.IsAlive()) continue;
                            float distance = (aoeU.Position - position).Magnitude2();
                            float fullRange = unitA.states.size + AttachRange;
                            if(distance > fullRange * fullRange) continue;
                            // Takes the lowest index in range, not the nearest enemy.
                            targetIndex = aoeIndex;
                            break;
                        }
                    }
                    // The explosion follows the attached unit's current position, whether or not
                    // that unit is still alive.
                    if(age >= OffsetTime + flyTime + LifeTiime)
                    {
                        Vector2D realPosition = position;
                        if(targetIndex >= 0) realPosition = state.GetUnit(targetIndex).Position;
                        int endCommon = world.unitsIndexByType[(int)UnitType.Hero], idCommon = world.unitsIndexByType[(int)UnitType.Neutral];
                        for(int aoeIndex = endCommon; aoeIndex < idCommon; aoeIndex++)
                        {
                            Unit unitA = world.GetUnit(aoeIndex);
                            StateUnit aoeU = state.GetUnit(aoeIndex);
                            if(unitA.IsInTeam(unitV) || aoeU.Untargetable || !aoeU.IsAlive()) continue;
                            float distance = (aoeU.Position - realPosition).Magnitude2();
                            float fullRange = unitA.states.size + ExplosionRange;
                            if(distance > fullRange * fullRange) continue;
                            int toDemage = aoeU.Demage(Demage);
                            state.events.Push(new EventInterraction(unitIndex, aoeIndex, -toDemage));
                        }
                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchPsycho2(unitIndex, position, targetIndex, flyTime, age);
                }
            }

            /// <summary>
            /// Homing torpedo: it chases targetIndex with growing speed, explodes around itself
            /// when any enemy comes close, and ends silently at MaxFlyTime or when the target dies.
            /// </summary>
            protected class DispatchPsycho3: IDispatch
            {
                public const float StartTraectoryOffset = 1.5f, TorpedoDetonateRadius = 0.5f;
                public const float StartSpeed = 0.003f, Acceleration = 0.000001f;
                public const float MaxFlyTime = 3500;
                public const float ExplosionRadius = 3;
                public const int ExplosionDemage = 137;
                public readonly int unitIndex;
                /// <summary>
                /// The torpedo position is advanced every tick and passed through Copy, so a
                /// duplicate resumes from the same point.
                /// </summary>
                Vector2D position;
                int targetIndex, age;

                public DispatchPsycho3(int unitIndex, Vector2D position, int targetIndex, int age)
                {
                    this.unitIndex = unitIndex;
                    this.position = position;
                    this.targetIndex = targetIndex;
                    this.age = age;
                }

                public Vector2D GetPosition()
                {
                    return position;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit target = state.GetUnit(targetIndex);
                    // Only the target's death cancels the torpedo; the caster's state is not
                    // checked, and unitIndex is used only for team checks and event credit.
                    if(!target.IsAlive()) return false;
                    float speed = StartSpeed + age * Acceleration;
                    // The step is speed × dt plus Acceleration × dt². Example: at age 0 with dt
                    // 50, the step is 0.15 + 0.0025 = 0.1525; at age 1000 it is 0.2 + 0.0025.
                    position += (target.Position - position).Normalize() * (speed * dt + Acceleration * dt * dt);
                    age += dt;
                    bool isTouch = false;
                    Unit unitV = world.GetUnit(unitIndex);
                    int endCommon = world.unitsIndexByType[(int)UnitType.Hero], idCommon = world.unitsIndexByType[(int)UnitType.Neutral];
                    // Any enemy in range triggers the explosion, not only the homing target.
                    for(int aoeIndex = endCommon; aoeIndex < idCommon; aoeIndex++)
                    {
                        Unit unitA = world.GetUnit(aoeIndex);
                        StateUnit aoeU = state.GetUnit(aoeIndex);
                        if(unitA.IsInTeam(unitV) || aoeU.Untargetable || !aoeU.IsAlive()) continue;
                        float distance = (aoeU.Position - position).Magnitude2();
                        float fullRange = unitA.states.size + TorpedoDetonateRadius;
                        if(distance > fullRange * fullRange) continue;
                        isTouch = true;
                        break;
                    }
                    if(isTouch)
                    {
                        // The blast centre is the torpedo's position, and ExplosionRadius is far
                        // larger than the trigger radius, so bystanders are hit too.
                        for(int aoeIndex = endCommon; aoeIndex < idCommon; aoeIndex++)
                        {
                            Unit unitA = world.GetUnit(aoeIndex);
                            StateUnit aoeU = state.GetUnit(aoeIndex);
                            if(unitA.IsInTeam(unitV) || aoeU.Untargetable || !aoeU.IsAlive()) continue;
                            float distance = (aoeU.Position - position).Magnitude2();
                            float fullRange = unitA.states.size + ExplosionRadius;
                            if(distance > fullRange * fullRange) continue;
                            int toDemage = aoeU.Demage(ExplosionDemage);
                            state.events.Push(new EventInterraction(unitIndex, aoeIndex, -toDemage));
                        }
                        return false;
                    }
                    // Ends without exploding once age reaches MaxFlyTime.
                    return age < MaxFlyTime;
                }

                public IDispatch Copy()
                {
                    return new DispatchPsycho3(unitIndex, position, targetIndex, age);
                }
            }
            #endregion

            #region Teleporter
            /// <summary>
            /// Delayed line strike: after OffsetTime, it damages every enemy touching an oriented
            /// rectangle placed ahead of the caster, then ends.
            /// </summary>
            protected class DispatchTeleporterDefault3: IDispatch
            {
                public const int OffsetTime = 700;
                const int Demage = 65;
                public readonly int unitIndex;
                public readonly Vector2D direction;
                int age;

                public DispatchTeleporterDefault3(int unitIndex, Vector2D direction, int age)
                {
                    this.unitIndex = unitIndex;
                    this.direction = direction;
                    this.age = age;
                }

                /// <summary>
                /// rectOffset is rotated by direction and added to the caster's position, so the
                /// rectangle sits 3.5 units ahead along the cast direction.
                /// </summary>
                public static readonly Vector2D rectSize = new Vector2D(3.5f, 0.75f), rectOffset = new Vector2D(3.5f, 0);

                /// <summary>
                /// Ratio of age to the wind-up length; it can exceed 1 on the firing tick when dt
                /// overshoots.
                /// </summary>
                public float GetProgress()
                {
                    return age * 1f / OffsetTime;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unitS = state.GetUnit(unitIndex);
                    if(!unitS.IsAlive()) return false;
                    age += dt;
                    if(age >= OffsetTime)
                    {
                        Unit unit = world.GetUnit(unitIndex);
                        // The caster's position is read when the strike fires, so moving during
                        // the wind-up moves the struck area.
                        Vector2D offset = rectOffset;
                        offset.Rotate(direction);
                        offset += unitS.Position;
                        RectangleOriented rect = new RectangleOriented(offset, rectSize, direction);
                        int endCommon = world.unitsIndexByType[(int)UnitType.Hero], idCommon = world.unitsIndexByType[(int)UnitType.Neutral];
                        for(int aoeIndex = endCommon; aoeIndex < idCommon; aoeIndex++)
                        {
                            Unit unitA = world.GetUnit(aoeIndex);
                            StateUnit aoeU = state.GetUnit(aoeIndex);
                            if(unitA.IsInTeam(unit) || aoeU.Untargetable || !aoeU.IsAlive()) continue;
                            if(!rect.IsRoughlyIntersect(aoeU.Position, unitA.states.size)) continue;
                            int toDemage = aoeU.Demage(Demage);
                            state.events.Push(new EventInterraction(unitIndex, aoeIndex, -toDemage));
                        }

                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchTeleporterDefault3(unitIndex, direction, age);
                }
            }

            /// <summary>
            /// Delayed teleport: unless the caster dies first, it sets the caster's position to
            /// destination once OffsetTime has passed.
            /// </summary>
            protected class DispatchTeleporter1: IDispatch
            {
                public const int OffsetTime = 400;
                public readonly int unitIndex;
                public readonly Vector2D destination;
                int age;

                public DispatchTeleporter1(int unitIndex, Vector2D destination, int age)
                {
                    this.unitIndex = unitIndex;
                    this.destination = destination;
                    this.age = age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(!unit.IsAlive()) return false;
                    age += dt;
                    if(age >= OffsetTime)
                    {
                        StateUnit unitS = state.GetUnit(unitIndex);
                        // The position is assigned directly, with no map-node check like the one
                        // in DispatchMercenary2.
                        unitS.Position = destination;
                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchTeleporter1(unitIndex, destination, age);
                }
            }

            /// <summary>
            /// Stationary zone for LifeTime: on every tick it hastes allies of the caster and slows
            /// enemies inside an oriented rectangle at the fixed position.
            /// </summary>
            protected class DispatchTeleporter2: IDispatch
            {
                public const int LifeTime = 4000;
                public readonly int unitIndex;
                public readonly Vector2D position;
                public readonly Vector2D direction;
                int age;

                public DispatchTeleporter2(int unitIndex, Vector2D position, Vector2D direction, int age)
                {
                    this.unitIndex = unitIndex;
                    this.position = position;
                    this.direction = direction;
                    this.age = age;
                }

                public static readonly Vector2D rectSize = new Vector2D(1, 2.5f);

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(!unit.IsAlive()) return false;
                    age += dt;
                    // The lifetime is checked before the effects, so the tick that reaches
                    // LifeTime applies nothing.
                    if(age >= LifeTime) return false;
                    RectangleOriented rect = new RectangleOriented(position, rectSize, direction);
                    Unit unitV = world.GetUnit(unitIndex);
                    int endCommon = world.unitsIndexByType[(int)UnitType.Hero], idCommon = world.unitsIndexByType[(int)UnitType.Neutral];
                    for(int aoeIndex = endCommon; aoeIndex < idCommon; aoeIndex++)
                    {
                        Unit unitA = world.GetUnit(aoeIndex);
                        StateUnit aoeU = state.GetUnit(aoeIndex);
                        // Untargetable and dead units get neither effect; unlike the other scans,
                        // teammates are not skipped here because they receive the haste.
                        if(aoeU.Untargetable || !aoeU.IsAlive()) continue;
                        if(!rect.IsRoughlyIntersect(aoeU.Position, unitA.states.size)) continue;
                        // Because Apply refuses while a status is active, a unit standing in the
                        // zone is re-affected only on the first tick after its previous effect
                        // expires.
                        if(unitA.IsInTeam(unitV)) DispatchTeleporter2Haste.Apply(aoeIndex, unitIndex, state);
                            else DispatchTeleporter2Slow.Apply(aoeIndex, unitIndex, state);
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchTeleporter2(unitIndex, position, direction, age);
                }
            }

            /// <summary>
            /// Zone slow: it halves Speed for SlowTime and is tracked on StatusTeleporterSlow,
            /// separately from the other slows, so different slows can be active together and
            /// multiply.
            /// </summary>
            protected class DispatchTeleporter2Slow: IDispatch
            {
                public const int SlowTime = 3000;
                const float SlowMultiply = 0.5f;
                public readonly int unitIndex;
                public DispatchTeleporter2Slow(int unitIndex)
                {
                    this.unitIndex = unitIndex;
                }

                public static bool Apply(int unitIndex, int casterIndex, StateWorld state)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(unit.StatusTeleporterSlow.lifeTillTime > state.time) return false;
                    unit.StatusTeleporterSlow = new StatusData(1, casterIndex, state.time + SlowTime);
                    unit.Speed *= SlowMultiply;
                    state.dispatches.Push(new DispatchTeleporter2Slow(unitIndex));
                    return true;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(unit.StatusTeleporterSlow.lifeTillTime <= state.time || !unit.IsAlive())
                    {
                        // Dividing by the same factor undoes exactly this slow's share of the
                        // speed, whatever other modifiers were applied in between.
                        unit.Speed /= SlowMultiply;
                        unit.StatusTeleporterSlow = new StatusData();
                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchTeleporter2Slow(unitIndex);
                }
            }

            /// <summary>
            /// Zone haste: it multiplies Speed by 1.5 for HasteTime, using its own status field, so
            /// it can coexist with slows. Example: 10 × 1.5 × 0.5 gives 7.5, and 10 returns once
            /// both effects end.
            /// </summary>
            protected class DispatchTeleporter2Haste: IDispatch
            {
                public const int HasteTime = 3000;
                const float HasteMultiply = 1.5f;
                public readonly int unitIndex;
                public DispatchTeleporter2Haste(int unitIndex)
                {
                    this.unitIndex = unitIndex;
                }

                public static bool Apply(int unitIndex, int casterIndex, StateWorld state)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(unit.StatusTeleporterHaste.lifeTillTime > state.time) return false;
                    unit.StatusTeleporterHaste = new StatusData(1, casterIndex, state.time + HasteTime);
                    unit.Speed *= HasteMultiply;
                    state.dispatches.Push(new DispatchTeleporter2Haste(unitIndex));
                    return true;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    if(unit.StatusTeleporterHaste.lifeTillTime <= state.time || !unit.IsAlive())
                    {
                        // Restores the speed by dividing by the same factor Apply multiplied,
                        // following the same pairing rule as the slows.
                        unit.Speed /= HasteMultiply;
                        unit.StatusTeleporterHaste = new StatusData();
                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchTeleporter2Haste(unitIndex);
                }
            }
            #endregion
        }
    }
}
