/*
 * Provides the hero AI's building blocks: a timed field that pulls enemy heroes toward a point and
 * damages them in ticks, and a rule system that picks the next action. GrowRule.Update fills its
 * GrowPhaseSet with candidate phases, each with a priority, and then sorts them. The candidates
 * are moves in eight directions, attacks, and casts of slots 1 to 3. BuildNextRule dequeues the
 * best candidate into a new rule, and BuildContinueRule extends the current phase into a longer
 * sequence. GrowPhase.BuildStrategy turns a phase into a StrategyScenario with a deadline, a
 * direction or slot, and a target. ScenarioTreeManager.Init gathers the nearest towers, teammate
 * plans and enemy hero emulators, and Clear resets its tree state.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            /// <summary>
            /// A field at a fixed position, owned by the unit at unitIndex. Tick is called with
            /// elapsed time dt and returns whether the field should stay active. Copy carries age
            /// across, so a copied simulation resumes at the same moment of the field's life.
            /// </summary>
            protected class DispatchTeleporter3 : IDispatch
            {
                /// <summary>
                /// Delay, in the same units as dt and age, before the field acts. During this delay
                /// the field only survives while its owner is alive.
                /// </summary>
                public const int OffsetTime = 200;
                /// <summary>
                /// Counted after OffsetTime, so Tick returns false once age reaches 5200.
                /// </summary>
                public const int LifeTime = 5000;
                /// <summary>
                /// Units whose centre lies within their size plus 3 of the field are pulled, unless
                /// they are also within their size plus 1. The pulled area is therefore a ring.
                /// </summary>
                public const float HoleRadius = 3.0f;
                /// <summary>
                /// The pull moves a unit by HoleForce times dt per tick. For example, dt 100 moves
                /// it 0.15 toward the centre.
                /// </summary>
                public const float HoleForce = 0.0015f;
                public const float HoleCenterRadius = 1.0f;
                /// <summary>
                /// Each full DotDemageDelay interval after OffsetTime deals DotDemage once.
                /// </summary>
                public const int DotDemage = 9;
                public const int DotDemageDelay = 450;

                public readonly int unitIndex;

                public readonly Vector2D position;

                /// <summary>
                /// Time since creation. It can start above zero when the field is built by Copy.
                /// </summary>
                private int age;

                public DispatchTeleporter3(int unitIndex, Vector2D position, int age)
                {
                    this.unitIndex = unitIndex;
                    this.position = position;
                    this.age = age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit unit = state.GetUnit(unitIndex);
                    // Counts the damage intervals already completed before this tick, or -1 while
                    // the field is still in the offset. Starting at -1 makes the first tick past
                    // the offset deal damage. For example, age 100 with dt 200 gives age 300, and
                    // (300-200)/450 - (-1) = 1 hit.
                    int demageCountStart = (age < OffsetTime) ? -1 : ((age - OffsetTime) / DotDemageDelay);
                    age += dt;
                    // No pull or damage happens before the offset ends.
                    if (age < OffsetTime)
                    {
                        return unit.IsAlive();
                    }
                    else if(age >= LifeTime + OffsetTime)
                    {
                        return false;
                    }
                    // Counts the interval boundaries crossed during this tick, which can exceed 1
                    // when dt is longer than DotDemageDelay. For example, age 600 with dt 400
                    // gives 800/450 - 400/450 = 1 - 0 = 1.
                    int demageCount = (age - OffsetTime) / DotDemageDelay - demageCountStart;
                    Unit selfCruise = world.GetUnit(unitIndex);
                    int start = world.unitsIndexByType[(int)UnitType.Hero];
                    int end = world.unitsIndexByType[(int)UnitType.Neutral];
                    // Only units whose indices fall in the hero range up to the neutral range are
                    // handled, so the field acts only on heroes.
                    for (int index = start; index < end; index++)
                    {
                        Unit agent = world.GetUnit(index);
                        StateUnit agentState = state.GetUnit(index);
                        // Skips units on the owner's team, untargetable units and dead units.
                        if (agent.IsInTeam(selfCruise) || agentState.Untargetable || !agentState.IsAlive())
                        {
                            continue;
                        }
                        // dp points from the unit to the field centre. Squared lengths are
                        // compared with squared ranges, so no square root is taken.
                        Vector2D dp = this.position - agentState.Position;
                        float dist = dp.Magnitude2();
                        float range = agent.states.size + HoleRadius;
                        if (dist > range * range)
                        {
                            continue;
                        }
                        // Units already near the centre are neither moved nor damaged.
                        float centerRange = agent.states.size + HoleCenterRadius;
                        if (dist < centerRange * centerRange)
                        {
                            continue;
                        }
                        // Moves the unit along the unit direction toward the centre. Damage below
                        // is applied only to units that were pulled.
                        agentState.Position += dp.Normalize() * HoleForce * dt;

                        if (demageCount > 0)
                        {
                            // The damage actually applied is what Demage returns. The event
                            // records it as a negative interaction from the owner to the victim.
                            int demage = agentState.Demage(demageCount * DotDemage);
                            state.events.Push(new EventInterraction(unitIndex, index, -demage));
                        }
                    }
                    // After the offset, the owner's death does not end the field; only LifeTime
                    // does.
                    return true;
                }

                public IDispatch Copy()
                {
                    DispatchTeleporter3 clone = new DispatchTeleporter3(unitIndex, position, age);
                    return clone;
                }
            }

            /// <summary>
            /// A candidate action together with its target. The target's id is kept alongside its
            /// index so Actualize can look the index up again through GetUnitIndexById.
            /// </summary>
            protected struct GrowPhase
            {
                public readonly GrowRule.Phase phase;
                public ID<IEntity> targetId;
                public int targetIndex;

                public GrowPhase(GrowRule.Phase phase, ID<IEntity> targetId, int targetIndex)
                {
                    this.phase = phase;
                    this.targetId = targetId;
                    this.targetIndex = targetIndex;
                }

                /// <summary>
                /// Eight unit vectors, each 45 degrees on from the previous one by applying Rotate,
                /// starting at (1, 0). They are indexed by phase minus Move0, so Move0 uses
                /// directions[0] and Move90 uses directions[2].
                /// </summary>
                public static readonly Vector2D[] directions; 

                private const int AngleParts = 8;

                static GrowPhase()
                {
                    directions = new Vector2D[AngleParts];
                    double angle = Math.PI / 4;
                    // Holds the cosine and sine of a quarter of pi, which is the step handed to
                    // Rotate for every entry.
                    Vector2D rot = new Vector2D((float)Math.Cos(angle), (float)Math.Sin(angle));
                    Vector2D dir = new Vector2D(1, 0);
                    for (int i = 0; i < AngleParts; i++)
                    {
                        directions[i] = dir;
                        dir.Rotate(rot);
                    }
                }

                /// <summary>
                /// Moves run for RunTime with a direction; for example, Move90 gives directions[2]
                /// and a deadline of state.time + 300. Attacks and casts get a slot and a deadline
                /// of RunUpTime. None falls in the first branch, so it gets a deadline but no
                /// direction.
                /// </summary>
                public StrategyScenario BuildStrategy(int selfIndex, StateWorld state)
                {
                    StrategyScenario strategy = new StrategyScenario();
                    if (phase <= GrowRule.Phase.Move315)
                    {
                        strategy.timeTill = state.time + GrowRule.RunTime;
                        if(phase >= GrowRule.Phase.Move0)
                        {
                            strategy.direction = directions[phase - GrowRule.Phase.Move0];
                        }
                    }
                    else
                    {
                        // Attack through AttackCreep use the attack slot 0. Cast phases map onto
                        // slots 1 to 3; for example, CastSecond2 (18) gives (18-14)%3+1 = 2.
                        if(phase <= GrowRule.Phase.AttackCreep)
                        {
                            strategy.slotId = GrowRule.AttackSotId;
                        }
                        else
                        {
                            strategy.slotId = (phase - GrowRule.Phase.Cast1) % 3 + 1;
                        }
                        
                        strategy.timeTill = state.time + GrowRule.RunUpTime;
                    }
                    strategy.targetIndex = targetIndex;
                    strategy.selfIndex = selfIndex;
                    return strategy;
                }

                /// <summary>
                /// Refreshes targetIndex from targetId. An invalid id gives -1, and an id that is
                /// no longer found clears the id. The target is then dropped if it is not a valid
                /// target for self's team or lies farther than 9 units away.
                /// </summary>
                public void Actualize(int selfIndex, World world, StateWorld state)
                {
                    if (!targetId.IsValid)
                    {
                        targetIndex = -1;
                        return;
                    }
                    targetIndex = world.GetUnitIndexById(targetId);
                    if (targetIndex < 0)
                    {
                        targetId = ID<IEntity>.Invalid;
                        return;
                    }
                    Unit self = world.GetUnit(selfIndex);
                    StateUnit targetState = state.GetUnit(targetIndex);
                    if (!targetState.IsValidTargetFor(self.team.id))
                    {
                        targetIndex = -1;
                        targetId = ID<IEntity>.Invalid;
                    }
                    StateUnit selfState = state.GetUnit(selfIndex);
                    // 81 is 9 squared, the same 9-unit radius used for every target search in this
                    // file.
                    if ((targetState.Position - selfState.Position).Magnitude2() > 81.0f)
                    {
                        targetIndex = -1;
                        targetId = ID<IEntity>.Invalid;
                    }
                }
            }

            /// <summary>
            /// Fixed-size store of candidate phases. It is sorted ascending by priority, so the
            /// entry at maxIndex is the best one, and Dequeue takes from that end. Entries are only
            /// valid up to maxIndex. Callers must enqueue no more than COUNT entries between two
            /// ClearNext calls.
            /// </summary>
            protected class GrowPhaseSet
            {
                /// <summary>
                /// Holds the candidates. Only indices 0 through maxIndex are live.
                /// </summary>
                private readonly PhaseData[] next = new PhaseData[(int)GrowRule.Phase.COUNT];
                /// <summary>
                /// Flags set by Dequeue for each phase taken from this set. Update and its helpers
                /// check these flags so a phase already taken is not offered again.
                /// </summary>
                private readonly bool[] used = new bool[(int)GrowRule.Phase.COUNT];
                /// <summary>
                /// Index of the last live candidate, or -1 when the set is empty.
                /// </summary>
                private int maxIndex = -1;

                public GrowPhaseSet()
                {
                }

                private struct PhaseData
                {
                    public readonly GrowPhase phase;
                    public readonly float priority;

                    public PhaseData(GrowPhase phase, float priority)
                    {
                        this.phase = phase;
                        this.priority = priority;
                    }
                }

                /// <summary>
                /// One short label per phase below COUNT, indexed by the phase's integer value.
                /// </summary>
                private static readonly string[] PhaseNames = { "N", "M0", "M45", "M90", "M135", "M180", "M225", "M270", "M315", "A", "As", "At", "AT", "AC", "C1", "C2", "C3", "Cs1", "Cs2", "Cs3", "Ct1", "Ct2", "Ct3" };

                private static string PhaseToString(GrowRule.Phase phase)
                {
                    return GrowPhaseSet.PhaseNames[(int)phase];
                }

                /// <summary>
                /// Each entry is prepended, so after Sort the highest-priority candidate is listed
                /// first, for example "A:1;M0:0.55;".
                /// </summary>
                public string GetNextString()
                {
                    string str = string.Empty;
                    for (int i = 0; i <= maxIndex; i++)
                    {
                        GrowPhase phase = next[i].phase;
                        float priority = next[i].priority;
                        str = PhaseToString(phase.phase) + ":" + priority + ";" + str;
                    }
                    return str;
                }

                /// <summary>
                /// Lists the used phases in enum order, each followed by ";".
                /// </summary>
                public string GetUsedSting()
                {
                    string str = string.Empty;
                    for (int i = 0; i < (int)GrowRule.Phase.COUNT; i++)
                    {
                        if (used[i])
                        {
                            str += PhaseToString((GrowRule.Phase)i) + ";";
                        }
                    }
                    return str;
                }

                /// <summary>
                /// Returns the best priority after Sort, or 0 when no candidate is queued.
                /// </summary>
                public float GetNextPriority()
                {
                    if (maxIndex < 0)
                    {
                        return 0.0f;
                    }
                    return next[maxIndex].priority;
                }

                public bool IsNext()
                {
                    return maxIndex >= 0;
                }

                /// <summary>
                /// Only resets the count. The used flags stay set, and stale entries are
                /// overwritten by later Enqueue calls.
                /// </summary>
                public void ClearNext()
                {
                    maxIndex = -1;
                }

                /// <summary>
                /// Requires IsNext to be true. Taking the top entry also marks its phase as used.
                /// </summary>
                public GrowPhase Dequeue()
                {
                    GrowPhase nextPhase = next[maxIndex].phase;
                    used[(int)nextPhase.phase] = true;
                    maxIndex--;
                    return nextPhase;
                }

                public void Enqueue(GrowPhase phase, float priority)
                {
                    maxIndex++;
                    next[maxIndex] = new PhaseData(phase, priority);
                }

                public bool IsPhaseUsed(GrowRule.Phase phase)
                {
                    return used[(int)phase];
                }

                /// <summary>
                /// Lets the phase be offered again by later Update calls on this set.
                /// </summary>
                public void RemovePhaseUsed(GrowRule.Phase phase)
                {
                    used[(int)phase] = false;
                }

                public void Sort()
                {
                    // Sorts only the live range. With maxIndex at -1 the length is 0 and nothing
                    // happens.
                    Array.Sort(next, 0, maxIndex + 1, new PhasesComparer());
                }

                private class PhasesComparer : IComparer<PhaseData>
                {
                    public PhasesComparer()
                    {
                    }

                    public int Compare(PhaseData p1, PhaseData p2)
                    {
                        // Ascending order, so Dequeue and GetNextPriority read the largest
                        // priority at maxIndex. Array.Sort is unstable, so the order of equal
                        // priorities is not fixed.
                        return p1.priority.CompareTo(p2.priority);
                    }
                }
            }

            /// <summary>
            /// One step in a chain of planned phases. It holds the current phase, how many
            /// continuations led to it, and the candidate set that Update builds for the next step.
            /// </summary>
            protected class GrowRule
            {
                /// <summary>
                /// How long a move lasts. Update also probes how far self travels in this time to
                /// test whether a direction stays on the map.
                /// </summary>
                public const int RunTime = 300;
                /// <summary>
                /// Deadline for attacks and casts. IsSlotRange also adds the distance self can
                /// travel in this time to the reach of a slot.
                /// </summary>
                public const int RunUpTime = 600;
                public const int AttackSotId = 0;
                private const float AttackPriority = 1.0f;
                /// <summary>
                /// With a priority scale of 1 a cast scores 0.82, below a plain attack at 1.0.
                /// </summary>
                private const float CastPriority = 0.82f;
                /// <summary>
                /// A straight continued move scores 0.65 and loses AnglePriorityReduction for each
                /// 45-degree turn step.
                /// </summary>
                private const float ContinueMovePriority = 0.65f;
                private const float AnglePriorityReduction = 0.1f;
                private const float AllowMovePriorityExtra = 0.1f;
                private const float SecondTargetPriority = 0.5f;

                /// <summary>
                /// Counts the rules chained by BuildContinueRule: 1 for a fresh rule, plus 1 per
                /// continuation.
                /// </summary>
                private readonly int secuenceLen = 1;
                private readonly GrowPhaseSet phaseSet = new GrowPhaseSet();
                private GrowPhase phase;
                /// <summary>
                /// Set by Update. It is true when the current phase may be extended by
                /// BuildContinueRule.
                /// </summary>
                private bool continuable;

                /// <summary>
                /// Starts at None but inherits the previous strategy's target, reading the id from
                /// the unit at that index. Actualize then drops the target if it is gone, invalid
                /// or out of range.
                /// </summary>
                public GrowRule(int selfIndex, World world, StateWorld state, StrategyScenario prevStrategy)
                {
                    phase = new GrowPhase(Phase.None, ID<IEntity>.Invalid, -1);
                    if(prevStrategy != null)
                    {
                        phase.targetIndex = prevStrategy.targetIndex;
                        phase.targetId = phase.targetIndex >= 0 ? world.GetUnit(phase.targetIndex).id : ID<IEntity>.Invalid;
                        phase.Actualize(selfIndex, world, state);
                    }
                }

                /// <summary>
                /// A continuation keeps the target and collapses phase variants back to their base.
                /// AttackSecond, AttackThird and AttackTower become Attack, while AttackCreep stays
                /// as it is. Second and third casts become Cast1 to Cast3 for the same slot; for
                /// example, CastThird2 (21) gives 21 - 20 + 14 = 15, which is Cast2.
                /// </summary>
                private GrowRule(GrowRule rule)
                {
                    Phase prevPhase = rule.phase.phase;
                    if (prevPhase > Phase.Attack && prevPhase < Phase.AttackCreep)
                    {
                        prevPhase = Phase.Attack;
                    }
                    else if (prevPhase >= Phase.CastSecond1 && prevPhase <= Phase.CastSecond3)
                    {
                        prevPhase = (Phase)((int)prevPhase - (int)Phase.CastSecond1 + (int)Phase.Cast1);
                    }
                    else if(prevPhase >= Phase.CastThird1)
                    {
                        prevPhase = (Phase)((int)prevPhase - (int)Phase.CastThird1 + (int)Phase.Cast1);
                    }
                    phase = new GrowPhase(prevPhase, rule.phase.targetId, rule.phase.targetIndex);
                    secuenceLen = rule.secuenceLen + 1;
                }

                /// <summary>
                /// A new rule from a dequeued candidate restarts the sequence count at 1.
                /// </summary>
                private GrowRule(GrowPhase nextPhase)
                {
                    phase = nextPhase;
                    secuenceLen = 1;
                }

                public int GetTargetIndex()
                {
                    return phase.targetIndex;
                }

                public void Actualize(int selfIndex, World world, StateWorld state)
                {
                    phase.Actualize(selfIndex, world, state);
                }

                public string GetNextString()
                {
                    return phaseSet.GetNextString();
                }

                public string GetUsedSting()
                {
                    return phaseSet.GetUsedSting();
                }

                public Phase GetPhase()
                {
                    return phase.phase;
                }

                public string GetPhaseString()
                {
                    return phase.phase.ToString();
                }

                public StrategyScenario BuildStrategy(int selfIndex, StateWorld state)
                {
                    return phase.BuildStrategy(selfIndex, state);
                }

                public bool IsContinueRule()
                {
                    return continuable;
                }

                public GrowRule BuildContinueRule()
                {
                    return new GrowRule(this);
                }

                public float GetNextPriority()
                {
                    return phaseSet.GetNextPriority();
                }

                public bool IsNext()
                {
                    return phaseSet.IsNext();
                }

                /// <summary>
                /// Returns null when there is no candidate. Otherwise it consumes the best
                /// candidate and marks it used in this rule's set, so a second call yields the
                /// next-best one.
                /// </summary>
                public GrowRule BuildNextRule()
                {
                    if(!phaseSet.IsNext())
                    {
                        return null;
                    }
                    GrowPhase next = phaseSet.Dequeue();
                    return new GrowRule(next);
                }

                /// <summary>
                /// Frees the given rule's phase in this rule's set so Update may offer it again.
                /// </summary>
                public void RemovePhaseUsed(GrowRule rule)
                {
                    phaseSet.RemovePhaseUsed(rule.phase.phase);
                }

                /// <summary>
                /// Rebuilds the candidate set from scratch, with moves first, then casts and
                /// attacks, then a sort. allowMove selects free movement in all directions instead
                /// of limited turning from the current move.
                /// </summary>
                public void Update(int selfIndex, StateWorld state, World world, bool allowMove)
                {
                    bool isMove = phase.phase >= Phase.Move0 && phase.phase <= Phase.Move315;
                    bool isAttack = phase.phase >= Phase.Attack && phase.phase <= Phase.AttackCreep;
                    
                    // A move can be continued once. A fresh move (secuenceLen 1) is continuable,
                    // but its continuation (secuenceLen 2) is not.
                    continuable = isMove && secuenceLen < 2;

                    Unit self = world.GetUnit(selfIndex);
                    StateUnit selfState = state.GetUnit(selfIndex);
                    phaseSet.ClearNext();
                    int prevPhaseinInt = (int)phase.phase;
                    // The probe distance is how far self travels in RunTime. Where NodeForPoint
                    // returns null for the probed point, that direction is not offered.
                    float dist = selfState.Speed * RunTime;
                    // While moving without free movement, only turns of 45, 90 or 135 degrees to
                    // either side are offered. They score 0.65 minus 0.1 per step, so 0.55, 0.45
                    // and 0.35.
                    if(isMove && !allowMove)
                    {
                        int period = GrowPhase.directions.Length;
                        for (int i = 3; i > 0; i--)
                        {
                            // Wraps past Move315. For example, Move315 (8) + 1 gives 9, which
                            // becomes 1, Move0.
                            int toPhaseInt = prevPhaseinInt + i;
                            if (toPhaseInt > (int)Phase.Move315)
                            {
                                toPhaseInt -= period;
                            }
                            if (!phaseSet.IsPhaseUsed((Phase)toPhaseInt))
                            {
                                Vector2D toPos = selfState.Position + dist * GrowPhase.directions[toPhaseInt - (int)Phase.Move0];
                                if (self.map.NodeForPoint(toPos) != null)
                                {
                                    phaseSet.Enqueue(new GrowPhase((Phase)toPhaseInt, phase.targetId, phase.targetIndex), ContinueMovePriority - i * AnglePriorityReduction);
                                }
                            }
                            // Turns the other way with wrap. From Move0 (1) with i = 1 this gives
                            // 8 + 1 - 1 = 8, Move315. From Move315 (8) with i = 1 it gives 15,
                            // which becomes 7, Move270.
                            int extraPhaseinInt = period + prevPhaseinInt - i;
                            if (extraPhaseinInt > (int)Phase.Move315)
                            {
                                extraPhaseinInt -= period;
                            }
                            if (!phaseSet.IsPhaseUsed((Phase)extraPhaseinInt))
                            {
                                Vector2D toPos = selfState.Position + dist * GrowPhase.directions[extraPhaseinInt - (int)Phase.Move0];
                                if (self.map.NodeForPoint(toPos) != null)
                                {
                                    phaseSet.Enqueue(new GrowPhase((Phase)extraPhaseinInt, phase.targetId, phase.targetIndex), ContinueMovePriority - i * AnglePriorityReduction);
                                }
                            }
                        }
                        // Going straight on is queued here at 0.65 only when the move cannot be
                        // continued. Otherwise the continuation path covers it.
                        if (!continuable && !phaseSet.IsPhaseUsed(phase.phase))
                        {
                            Vector2D toPos = selfState.Position + dist * GrowPhase.directions[prevPhaseinInt - (int)Phase.Move0];
                            if (self.map.NodeForPoint(toPos) != null)
                            {
                                phaseSet.Enqueue(phase, ContinueMovePriority);
                            }
                        }
                    }
                    else
                    {
                        // When standing or attacking, or when moves are free, every open direction
                        // gets the same score. That score is 0.55, or 0.65 when allowMove is set.
                        float priorityScale = ContinueMovePriority - AnglePriorityReduction;
                        if(allowMove)
                        {
                            priorityScale += AllowMovePriorityExtra;
                        }
                        for (int i = (int)Phase.Move0; i <= (int)Phase.Move315; i++)
                        {
                            if(phaseSet.IsPhaseUsed((Phase)i))
                            {
                                continue;
                            }
                            // The current direction is left to BuildContinueRule when the move is
                            // continuable.
                            if (continuable && prevPhaseinInt == i)
                            {
                                continue;
                            }
                            Vector2D toPos = selfState.Position + dist * GrowPhase.directions[i - (int)Phase.Move0];
                            if (self.map.NodeForPoint(toPos) == null)
                            {
                                continue;
                            }
                            phaseSet.Enqueue(new GrowPhase((Phase)i, phase.targetId, phase.targetIndex), priorityScale);
                        }
                    }
                    // The current target is kept only if it is still a valid target within 9
                    // units.
                    int potentialTargetIndex = phase.targetIndex;
                    if (potentialTargetIndex >= 0)
                    {
                        StateUnit targetState0 = state.GetUnit(phase.targetIndex);
                        if (!targetState0.IsValidTargetFor(self.team.id) || (targetState0.Position - selfState.Position).Magnitude2() > 81.0f)
                        {
                            potentialTargetIndex = -1;
                        }
                    }
                    if (potentialTargetIndex >= 0)
                    {
                        // Casts on the current target use the Cast1 to Cast3 phases at full scale,
                        // so they score 0.82 when the target is a hero and in range.
                        AddCastPhases(phase.targetIndex, 1.0f, Phase.Cast1, selfIndex, self, selfState, state, world);

                        Unit target = world.GetUnit(phase.targetIndex);
                        StateUnit targetState = state.GetUnit(phase.targetIndex);
                        float dist2 = (targetState.Position - selfState.Position).Magnitude2();
                        // If an attack on the target is in range: a rule that is already attacking
                        // becomes continuable, while any other rule queues Attack at 1.0 unless
                        // Attack is already used.
                        if (IsSlotRange(AttackSotId, dist2, target, self, selfState, state))
                        {
                            if(isAttack)
                            {
                                continuable = true;
                            }
                            else if (!phaseSet.IsPhaseUsed(Phase.Attack))
                            {
                                phaseSet.Enqueue(new GrowPhase(Phase.Attack, target.id, potentialTargetIndex), AttackPriority);
                            }
                        }

                        // The best other hero also becomes a second target at half scale, giving
                        // casts 0.41 and an attack 0.5. Only the first hero that differs from the
                        // current target is used.
                        HeroTarget[] heroes = SelectHeroTargets(self, selfState, world, state);
                        foreach (HeroTarget heroTarget in heroes)
                        {
                            if (heroTarget.targetIndex < 0)
                            {
                                break;
                            }
                            if (heroTarget.targetIndex == phase.targetIndex)
                            {
                                continue;
                            }

                            AddCastPhases(heroTarget.targetIndex, SecondTargetPriority, Phase.CastSecond1, selfIndex, self, selfState, state, world);

                            AddAttackPhase(heroTarget.targetIndex, SecondTargetPriority, Phase.AttackSecond, self, selfState, state, world);
                            break;
                        }
                    }
                    else
                    {
                        // Without a current target, up to two heroes from the sorted list are
                        // used. The first is queued under the second-target phases at full scale,
                        // and the next under the third-target phases at 0.5.
                        int targetsFound = 0;
                        HeroTarget[] heroes = SelectHeroTargets(self, selfState, world, state);
                        foreach (HeroTarget heroTarget in heroes)
                        {
                            if (heroTarget.targetIndex < 0)
                            {
                                break;
                            }
                            targetsFound++;
                            if (targetsFound == 1)
                            {
                                AddCastPhases(heroTarget.targetIndex, 1.0f, Phase.CastSecond1, selfIndex, self, selfState, state, world);
                                AddAttackPhase(heroTarget.targetIndex, 1.0f, Phase.AttackSecond, self, selfState, state, world);
                            }
                            else
                            {
                                AddCastPhases(heroTarget.targetIndex, SecondTargetPriority, Phase.CastThird1, selfIndex, self, selfState, state, world);
                                AddAttackPhase(heroTarget.targetIndex, SecondTargetPriority, Phase.AttackThird, self, selfState, state, world);
                            }
                            if (targetsFound >= 2)
                            {
                                break;
                            }
                        }

                        // When no enemy hero qualifies, the nearest enemy that is not a hero,
                        // within 9 units, is queued as an AttackCreep attack at 1.0.
                        if (targetsFound == 0)
                        {
                            int towerIndex = SelectOtherTarget(self, selfState, world, state);
                            if (towerIndex >= 0)
                            {
                                AddAttackPhase(towerIndex, 1.0f, Phase.AttackCreep, self, selfState, state, world);
                            }
                        }
                    }
                    // Sorting puts the best candidate at the top for Dequeue and GetNextPriority.
                    phaseSet.Sort();
                }

                /// <summary>
                /// Queues casts for slots 1 to 3 from startPhase on, but only when the target is a
                /// hero. A self-cast ability is checked against the attack slot's range, not its own
                /// slot's range.
                /// </summary>
                private void AddCastPhases(int targetIndex, float priorityScale, Phase startPhase, int selfIndex, Unit self, StateUnit selfState, StateWorld state, World world)
                {
                    Unit unit = world.GetUnit(targetIndex);
                    if (unit.unitType == UnitType.Hero)
                    {
                        StateUnit targetState = state.GetUnit(targetIndex);
                        float dist2 = (targetState.Position - selfState.Position).Magnitude2();
                        for (int i = 1; i <= 3; i++)
                        {
                            Phase castPhase = startPhase + i - 1;
                            if (phaseSet.IsPhaseUsed(castPhase))
                            {
                                continue;
                            }
                            int slotSynonim = selfState.GetSlotSynonim(i, state.time);
                            AbilitySlot slot = self.GetActiveSlot(slotSynonim);
                            StateSlot slotState = selfState.GetSlotState(slot, state.time);
                            IAbilityDescription desc = slot.GetAbilityDescription(slotState.stage);
                            if (desc.GetAbilityType() == AbilityType.ToSelf)
                            {
                                if (IsSlotRange(AttackSotId, dist2, unit, self, selfState, state))
                                {
                                    phaseSet.Enqueue(new GrowPhase(castPhase, unit.id, targetIndex), CastPriority * priorityScale);
                                }
                            }
                            else
                            {
                                if (IsSlotRange(i, dist2, unit, self, selfState, state))
                                {
                                    phaseSet.Enqueue(new GrowPhase(castPhase, unit.id, targetIndex), CastPriority * priorityScale);
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Queues the given attack phase at AttackPriority times priorityScale, provided
                /// the phase is unused and slot 0 reaches the target.
                /// </summary>
                private void AddAttackPhase(int targetIndex, float priorityScale, Phase attackPhase, Unit self, StateUnit selfState, StateWorld state, World world)
                {
                    Unit unit = world.GetUnit(targetIndex);
                    if (!phaseSet.IsPhaseUsed(attackPhase))
                    {
                        StateUnit targetState = state.GetUnit(targetIndex);
                        float dist2 = (targetState.Position - selfState.Position).Magnitude2();
                        if (IsSlotRange(AttackSotId, dist2, unit, self, selfState, state))
                        {
                            phaseSet.Enqueue(new GrowPhase(attackPhase, unit.id, targetIndex), AttackPriority * priorityScale);
                        }
                    }
                }

                /// <summary>
                /// The reach of a slot is the ability range plus the target's size plus the
                /// distance self covers in RunUpTime. For example, range 2, size 0.5 and speed
                /// 0.005 give 5.5, so dist2 must be at most 30.25. The slot must also become ready
                /// within RunUpTime of state.time.
                /// </summary>
                private static bool IsSlotRange(int slotId, float dist2, Unit target, Unit self, StateUnit selfState, StateWorld state)
                {
                    AbilitySlot slot = self.GetActiveSlot(slotId);
                    StateSlot slotState = selfState.GetSlotState(slot, state.time);
                    float slotRange = slot.GetAbilityDescription(slotState.stage).GetRange();
                    slotRange += target.states.size;
                    slotRange += selfState.Speed * RunUpTime;
                    return slotState.readiness - state.time < Ai.GrowRule.RunUpTime && dist2 <= slotRange * slotRange;
                }

                private struct HeroTarget
                {
                    public readonly int targetIndex;
                    public readonly float priority;

                    public HeroTarget(int targetIndex, float priority)
                    {
                        this.targetIndex = targetIndex;
                        this.priority = priority;
                    }
                }

                /// <summary>
                /// Scores every enemy hero that is a valid target within 9 units; missing health
                /// and closeness raise the score. For example, a full-health hero within 3 units
                /// scores 0.5 / 1 = 0.5, while a half-health hero at 5 units scores 0.75 / 16,
                /// about 0.047.
                /// </summary>
                private static HeroTarget[] SelectHeroTargets(Unit self, StateUnit selfState, World world, StateWorld state)
                {
                    int start = world.unitsIndexByType[(int)UnitType.Hero];
                    int end = world.unitsIndexByType[(int)UnitType.Neutral];
                    ListGrowable<HeroTarget> list = new ListGrowable<HeroTarget>();
                    for (int index = start; index < end; index++)
                    {
                        Unit agent = world.GetUnit(index);
                        if (agent.IsInTeam(self))
                        {
                            continue;
                        }
                        StateUnit agentState = state.GetUnit(index);
                        if (!agentState.IsValidTargetFor(self.team.id))
                        {
                            continue;
                        }
                        float dist2 = (selfState.Position - agentState.Position).Magnitude2();
                        if (dist2 > 81.0f)
                        {
                            continue;
                        }
                        float priority = (1 - agentState.Helth * 0.5f / agent.states.maxHealth) / Math.Max(1, dist2 - 9.0f);
                        list.Add(new HeroTarget(index, priority));
                    }
                    HeroTarget[] heroesStasistics = list.ToArray();
                    // Sorted descending, so index 0 is the preferred hero.
                    Array.Sort(heroesStasistics, (HeroTarget h1, HeroTarget h2) => { return h2.priority.CompareTo(h1.priority); });
                    return heroesStasistics;
                }

                /// <summary>
                /// Returns the nearest enemy that is not a hero, within 9 units, or -1 if there is
                /// none. Because the comparison is strict, the lower index wins a tie.
                /// </summary>
                private static int SelectOtherTarget(Unit self, StateUnit selfState, World world, StateWorld state)
                {
                    int resultIndex = -1;
                    float resultDist = float.MaxValue;
                    int start = 0;
                    int end = world.GetUnitsCount();
                    for (int index = start; index < end; index++)
                    {
                        Unit agent = world.GetUnit(index);
                        if (agent.IsInTeam(self) || agent.unitType == UnitType.Hero)
                        {
                            continue;
                        }
                        StateUnit targetState = state.GetUnit(index);
                        if (!targetState.IsValidTargetFor(self.team.id))
                        {
                            continue;
                        }
                        float dist2 = (selfState.Position - targetState.Position).Magnitude2();
                        if(dist2 > 81.0f)
                        {
                            continue;
                        }
                        if (dist2 < resultDist)
                        {
                            resultDist = dist2;
                            resultIndex = index;
                        }
                    }
                    return resultIndex;
                }

                /// <summary>
                /// Values are ordered so range checks and arithmetic work. Moves 1 to 8 follow the
                /// order of directions, attacks run from 9 to 13, and casts run from 14 to 22 in
                /// three groups of three slots. COUNT (23) sizes the arrays in GrowPhaseSet and the
                /// entries of PhaseNames.
                /// </summary>
                public enum Phase
                {
                    None = 0,
                    Move0 = 1,
                    Move45 = 2,
                    Move90 = 3,
                    Move135 = 4,
                    Move180 = 5,
                    Move225 = 6,
                    Move270 = 7,
                    Move315 = 8,
                    Attack = 9,
                    AttackSecond = 10,
                    AttackThird = 11,
                    AttackTower = 12,
                    AttackCreep = 13,
                    Cast1 = 14,
                    Cast2 = 15,
                    Cast3 = 16,
                    CastSecond1 = 17,
                    CastSecond2 = 18,
                    CastSecond3 = 19,
                    CastThird1 = 20,
                    CastThird2 = 21,
                    CastThird3 = 22,
                    COUNT,
                    /// <summary>
                    /// Phases of the lane plan that the visualizer and the estimation still name;
                    /// the rule grows none of them, so they come after COUNT.
                    /// </summary>
                    ApproachOutpost,
                    SearchEnemyMoveCreeps,
                    BackMoveCreeps,
                    End,
                    NovaFour,
                }
            }

            /// <summary>
            /// Per-hero record that Init reads to seed a StrategyHeroEmulator. It supplies the last
            /// target, timing values and the last two positions, which give a heading.
            /// </summary>
            protected class HeroStatistics
            {
                public ID<IEntity> lastTargetId = ID<IEntity>.Invalid;
                public int firstTargetAttackTime;
                public int lastStandTime;
                public Vector2D curPosition;
                public Vector2D prevPosition;
            }

            protected class HeroesPredictionStatistics
            {
                /// <summary>
                /// Keyed by hero id. Init skips heroes that have no entry here.
                /// </summary>
                public readonly Dictionary<ID<IEntity>, HeroStatistics> statistics = new Dictionary<ID<IEntity>, HeroStatistics>();

                public HeroesPredictionStatistics()
                {
                }

                public void Actualize(Actualizer actualizer)
                {
                }
            }

            protected partial class ScenarioTreeManager
            {
                public readonly PoolManager poolManager; 

                public const float LifeCost = 40;
                public const float LifePercentCost = 1.0f;
                /// <summary>
                /// 0.75 to the power 0.15, about 0.958. KGrowStart is 0.75 itself, and Clear loads
                /// it into treeTimeReduction.
                /// </summary>
                public static readonly float KGrow = (float)Math.Pow(0.75, 0.15);
                public static readonly float KGrowStart = (float)Math.Pow(0.75, 1.0);

                public ScenarioTreeManager()
                {
                    // The pool is created once here and emptied by Clear.
                    poolManager = new PoolManager(500);
                }

                private EngineWorld engine;
                private World world;
                private int dt;
                private ScenarioTreeNode lastNode;
                private float treeTimeReduction;
                private float timeK;

                private Unit self;
                private StrategyTowerEmulator strategyTower1;
                private StrategyTowerEmulator strategyTower2;

                private StrategyScenario strategyTeammate1;
                private StrategyScenario strategyTeammate2;
                private ScenarioTreeNode planTeammate1;
                private ScenarioTreeNode planTeammate2;

                private StrategyHeroEmulator strategyEnemy1;
                private StrategyHeroEmulator strategyEnemy2;
                private StrategyHeroEmulator strategyEnemy3;

                /// <summary>
                /// Captures dt and the world, builds an EngineWorld for self, and sets timeK to
                /// 0.65^(dt/1000); for example, dt 100 gives about 0.958. It then seeds tower
                /// emulators, teammate plans and enemy hero emulators from the current state and
                /// aiStrategyContext.
                /// </summary>
                public void Init(int selfIndex, World world, StateWorld state, int dt, AiStrategyContext aiStrategyContext)
                {
                    this.dt = dt;
                    this.world = world;
                    self = world.GetUnit(selfIndex);
                    this.engine = new EngineWorld(selfIndex, world, dt);
                    timeK = (float)Math.Pow(0.65, dt / 1000.0);
                    StateUnit selfState = state.GetUnit(selfIndex);
                    int start = world.unitsIndexByType[(int)UnitType.Tower];
                    int end = world.unitsIndexByType[(int)UnitType.Creep];
                    strategyTower1 = null;
                    strategyTower2 = null;
                    // One position per team, taken from a tower whose tag starts with "fountain"
                    // in any letter case. Teams without such a tower keep the default value.
                    Vector2D[] forts = new Vector2D[world.teams.Length];
                    int[] towers = new int[end - start];
                    for (int i = start; i < end; i++)
                    {
                        towers[i - start] = i;
                        Unit tower = world.GetUnit(i);
                        StateUnit towerState = state.GetUnit(i);
                        if (tower.tag.ToLower().StartsWith("fountain"))
                        {
                            forts[tower.team.index] = towerState.Position;
                        }
                    }
                    // Orders tower indices by squared distance to self, nearest first.
                    Array.Sort(towers, delegate (int i1, int i2) {
                        StateUnit t1 = state.GetUnit(i1);
                        StateUnit t2 = state.GetUnit(i2);
                        float d1 = (selfState.Position - t1.Position).Magnitude2();
                        float d2 = (selfState.Position - t2.Position).Magnitude2();
                        return d1.CompareTo(d2);
                    });
                    // The first two living towers with a StrategyAgro become emulators, seeded
                    // with their current target and their findTargetTime.
                    for (int i = 0; i < towers.Length; i++)
                    {
                        int index = towers[i];
                        StateUnit towerState = state.GetUnit(index);
                        if (!towerState.IsAlive())
                        {
                            continue;
                        }
                        Unit tower = world.GetUnit(index);
                        StrategyAgro towerStrategy = tower.strategy as StrategyAgro;
                        if (towerStrategy == null)
                        {
                            continue;
                        }
                        if (strategyTower1 == null)
                        {
                            strategyTower1 = new StrategyTowerEmulator(index, towerStrategy.attackUnitStrategy.data.TargetIndex, towerStrategy.findTargetTime);
                        }
                        else if (strategyTower2 == null)
                        {
                            strategyTower2 = new StrategyTowerEmulator(index, towerStrategy.attackUnitStrategy.data.TargetIndex, towerStrategy.findTargetTime);
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }

                    StrategyHeroEmulatorContext context = new StrategyHeroEmulatorContext(forts);

                    planTeammate1 = null;
                    planTeammate2 = null;
                    strategyTeammate1 = null;
                    strategyTeammate2 = null;
                    strategyEnemy1 = null;
                    strategyEnemy2 = null;
                    strategyEnemy3 = null;
                    start = world.unitsIndexByType[(int)UnitType.Hero];
                    end = world.unitsIndexByType[(int)UnitType.Neutral];
                    // Walks the hero range, skipping self. Teammates fill the plan and strategy
                    // slots, and any hero with statistics gets an emulator.
                    for (int index = start; index < end; index++)
                    {
                        if (index == selfIndex)
                        {
                            continue;
                        }
                        Unit cruise = world.GetUnit(index);
                        if(cruise.IsInTeam(self))
                        {
                            if (planTeammate1 == null)
                            {
                                // When the id is missing, TryGetValue leaves the slot null, so the
                                // next teammate tries the same slot.
                                aiStrategyContext.plans.TryGetValue(cruise.id, out planTeammate1);
                            }
                            else if (planTeammate2 == null)
                            {
                                aiStrategyContext.plans.TryGetValue(cruise.id, out planTeammate2);
                            }
                            if (strategyTeammate1 == null)
                            {
                                aiStrategyContext.planStrategies.TryGetValue(cruise.id, out strategyTeammate1);
                            }
                            else if (strategyTeammate2 == null)
                            {
                                aiStrategyContext.planStrategies.TryGetValue(cruise.id, out strategyTeammate2);
                            }
                        }
                        HeroStatistics statistic;
                        // Heroes without statistics get no emulator, though teammates among them
                        // already had their plans looked up above.
                        if (!aiStrategyContext.heroesStatistics.statistics.TryGetValue(cruise.id, out statistic))
                        {
                            continue;
                        }
                        int targetIndex = -1;
                        // Resolves the stored last target to its index, accepting only heroes that
                        // are enemies of this hero and valid targets for its team. Otherwise the
                        // index stays -1.
                        if (statistic.lastTargetId.IsValid)
                        {
                            for (int j = start; j < end; j++)
                            {
                                Unit target = world.GetUnit(j);
                                StateUnit targetState = state.GetUnit(j);
                                if (target.IsInTeam(cruise) || !targetState.IsValidTargetFor(cruise.team.id))
                                {
                                    continue;
                                }
                                if (statistic.lastTargetId.Equals(target.id))
                                {
                                    targetIndex = j;
                                    break;
                                }
                            }
                        }
                        StrategyHeroEmulator emulator = new StrategyHeroEmulator(context);
                        emulator.selfIndex = index;
                        emulator.targetIndex = targetIndex;
                        // Heading from the last two recorded positions. It is normalized only when
                        // its squared length exceeds 1e-5, so a standing hero keeps a near-zero
                        // vector.
                        emulator.direction = statistic.curPosition - statistic.prevPosition;
                        if (emulator.direction.Magnitude2() > 1e-05)
                        {
                            emulator.direction.Normalize();
                        }
                        emulator.lastTargetSelectTime = statistic.firstTargetAttackTime;
                        emulator.moveStartTime = statistic.lastStandTime;
                        // Only enemy emulators are stored, in the first three free slots, in hero
                        // index order.
                        if (!cruise.IsInTeam(self))
                        {
                            if (strategyEnemy1 == null)
                            {
                                strategyEnemy1 = emulator;
                            }
                            else if (strategyEnemy2 == null)
                            {
                                strategyEnemy2 = emulator;
                            }
                            else if (strategyEnemy3 == null)
                            {
                                strategyEnemy3 = emulator;
                            }
                        }
                    }
                }

                public World GetWorld()
                {
                    return world;
                }

                /// <summary>
                /// Empties the pool, forgets the last node, resets treeTimeReduction to KGrowStart
                /// and sets cycleStartTime to -1.
                /// </summary>
                public void Clear()
                {
                    poolManager.Clear();
                    lastNode = null;
                    treeTimeReduction = KGrowStart;
                    cycleStartTime = -1;
                }

                private readonly ListGrowable<ScenarioTreeNode> path = new ListGrowable<ScenarioTreeNode>();
                /// <summary>
                /// Reset to -1 by Clear.
                /// </summary>
                private int cycleStartTime;

            }
        }
    }
}
