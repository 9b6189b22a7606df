/*
 * Drives the per-tick decisions of battle AI units: an aggro strategy picks and attacks enemies
 * near a return point, stage strategies combine aggro with movement, and ability strategies decide
 * when to cast. Every strategy's Tick returns true when it has used the unit's turn. The
 * composites call their children in a fixed order and stop at the first true, so aggro always
 * comes before movement. Before ticking aggro, each stage writes the aggro DataSource: the
 * ReturnPoint comes from the patrol leash or the patron's position, and PatronIndex comes from a
 * tag source. Ability strategies do not change state directly; they push commands into a
 * CommandQueue.
 */
using System.Collections.Generic;


namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            //Patron agro stage
            //1. All creeps below determine only by level of patron
            protected partial class StrategyAgro : IEngineStrategy
            {
                /// <summary>
                /// The owning stage fills these values each tick. ReturnPoint is the anchor for
                /// every leash-distance check in IsValidTarget and GetBestTarget.
                /// </summary>
                public class DataSource
                {
                    public Vector2D ReturnPoint { get; set; }
                    public int PatronIndex { get; set; }
                }

                /// <summary>
                /// Keeps the current target only while IsValidTarget holds. It reselects when the
                /// target becomes invalid, when a fight started but the unit is no longer in one,
                /// or when the reselect timer runs out, then hands the attack to
                /// attackUnitStrategy. It returns isInFight, which only GetBestTarget sets.
                /// </summary>
                public virtual bool Tick(CommandQueue commandQueue, int selfIndex, World world, StateWorld state, int dt)
                {
                    // Returning true here (unlike StrategyEventAbility, which returns false) stops
                    // lower-priority strategies in a chain from acting on a zero step.
                    if (dt <= 0)
                        return true;
                    StateUnit selfState = state.GetUnit(selfIndex);
                    // While a cast keeps the unit busy, it reports the turn as used so the
                    // movement strategies issue no moves.
                    if (selfState.BusyToTime > state.time)
                        return true;

                    var self = world.GetUnit(selfIndex);

                    bool needSelectTarget = false;
                    if (attackUnitStrategy.data.TargetIndex >= 0)
                    {
                        var target = world.GetUnit(attackUnitStrategy.data.TargetIndex);
                        var targetState = state.GetUnit(attackUnitStrategy.data.TargetIndex);
                        float toBaseDist2;
                        if (!IsValidTarget(self, target, targetState, out toBaseDist2))
                        {
                            attackUnitStrategy.data.TargetIndex = -1;
                            needSelectTarget = true;
                        }
                    }

                    // findTargetTime limits full scans to one per selectTargetDelay, but an
                    // invalidated target skips the wait and forces an immediate rescan.
                    if (needSelectTarget || (fightStarted && !isInFight) || findTargetTime <= state.time)
                    {
                        attackUnitStrategy.data.TargetIndex = GetBestTarget(self, selfState, world, state);
                        findTargetTime = state.time + selectTargetDelay;
                    }

                    // If the scan found nothing (-1), no attack tick runs.
                    if (attackUnitStrategy.data.TargetIndex >= 0)
                        attackUnitStrategy.Tick(commandQueue, selfIndex, world, state, dt);

                    return isInFight;
                }
                
                /// <summary>
                /// A target must be valid for self's team, must not be an ally, and must lie within
                /// moveRange + AttackRange + its size of the ReturnPoint. Example: with 10 + 2 + 1
                /// = 13, the squared limit is 169; a target 12 from the return point (144) stays,
                /// one at 14 (196) is dropped. On the first rejection toBaseDist2 is set to 0.
                /// </summary>
                private bool IsValidTarget(Unit self, Unit target, StateUnit targetState, out float toBaseDist2)
                {
                    if (!targetState.IsValidTargetFor(self.team.id) || target.IsInTeam(self))
                    {
                        toBaseDist2 = 0;
                        return false;
                    }

                    // The check compares squared distances, so no square root is needed.
                    toBaseDist2 = (targetState.Position - data.ReturnPoint).Magnitude2();
                    float maxDist = moveRange + attackUnitStrategy.AttackRange + target.states.size;
                    maxDist *= maxDist;
                    if (toBaseDist2 > maxDist)
                        return false;

                    return true;
                }
                
                /// <summary>
                /// Scans every unit. For each, priority is the maximum of several sources: type,
                /// creep type, current-target bonus, self and base aggro ranges, and SOS. The best
                /// candidate is the one with the highest priority, and equal priorities are
                /// compared by attackFactor. The threshold starts at minAgroLevelFight while
                /// already fighting and at minAgroLevel otherwise, so a weaker candidate is never
                /// picked.
                /// </summary>
                private int GetBestTarget(Unit self, StateUnit selfState, World world, StateWorld state)
                {
                    int result = -1;

                    int curPriority = isInFight ? minAgroLevelFight : minAgroLevel;
                    float curKndv = float.MinValue;
                    // isInFight is cleared before the scan and set again only if a target is
                    // found, so an empty scan ends the fight.
                    isInFight = false;

                    sosSignals.SelectTargetFinished(state.time);
                    for (int i = 0; i < world.GetUnitsCount(); ++i)
                    {
                        var target = world.GetUnit(i);
                        var targetState = state.GetUnit(i);

                        if (target.IsInTeam(self) || !targetState.IsVisible(self.team.id)
                            || !targetState.IsAlive() && target.unitType != UnitType.Summoned)
                            continue;

                        float toBaseDist2 = (targetState.Position - data.ReturnPoint).Magnitude2();
                        float maxDist = moveRange + attackUnitStrategy.AttackRange + target.states.size;

                        if ((maxDist * maxDist) < toBaseDist2)
                            continue;

                        // Units in leash range and their owners are marked valid in sosSignals
                        // even if they are untargetable or dead.
                        sosSignals.SetValid(i, state.time);
                        if (target.ownerIndex >= 0)
                            sosSignals.SetValid(target.ownerIndex, state.time);

                        if (targetState.Untargetable || !targetState.IsAlive())
                            continue;

                        // Priority starts at -1, and each later source can only raise it.
                        int priority = -1;
                        if (targetTypesPriorities != null)
                            priority = targetTypesPriorities[(int)target.unitType];
                        if (creepTypesPriorities != null && target.unitType == UnitType.Creep)
                        {
                            int creepTypePriority = creepTypesPriorities[(int)target.GetCreepType()];
                            if (creepTypePriority > priority)
                                priority = creepTypePriority;
                        }

                        // Giving the current target at least curTargetPriority makes the unit
                        // stick to it unless another candidate clearly outranks it.
                        if (attackUnitStrategy.data.TargetIndex == i && priority < curTargetPriority)
                            priority = curTargetPriority;

                        float sqrDist = (targetState.Position - selfState.Position).Magnitude2();
                        // agroRange2 and agroRangeBase2 are compared with squared distances.
                        if (sqrDist <= agroRange2 && priority < selfAgroPriority)
                            priority = selfAgroPriority;

                        if (toBaseDist2 <= agroRangeBase2 && priority < baseAgroPriority)
                            priority = baseAgroPriority;

                        int prty;
                        // Owned units such as summons look up SOS under their owner's index, so
                        // damage from a summon counts toward its owner.
                        int targetIndex = target.ownerIndex < 0 ? i : target.ownerIndex;
                        // The prty output feeds into attackFactor below, separately from the
                        // priority threshold.
                        int sosDmg = sosSignals.GetSosPriority(targetIndex, priority, state.time, agroDpsDelay, out prty);
                        if (priority < sosDmg)
                            priority = sosDmg;

                        if (priority < curPriority)
                            continue;

                        float attackRange = attackUnitStrategy.AttackRange + target.states.size;
                        attackRange *= attackRange;
                        
                        // Closer targets and higher prty score higher. Example with prty 0 and
                        // AttackRange + size = 3 (squared 9): a target at distance 3 gives 50 / (1
                        // + 9/9) = 25; at distance 6 it gives 50 / (1 + 36/9) = 10.
                        float attackFactor = (50 + prty)/(1f + sqrDist / attackRange);
                        // A higher priority always replaces the current best. With equal priority
                        // the factor must be strictly greater, so on exact ties the lower unit
                        // index wins.
                        if (priority == curPriority && attackFactor <= curKndv)
                            continue;

                        curPriority = priority;
                        curKndv = attackFactor;
                        result = i;
                    }

                    if (result >= 0)
                        isInFight = true;

                    return result;
                }
            }

            /// <summary>
            /// Forwards Actualize and OnNewTick to every child. Tick tries children in list order
            /// and returns true at the first child that does; it returns false only if none did,
            /// including when the chain is empty.
            /// </summary>
            protected class StrategyChain : IEngineStrategy
            {
                public readonly List<IEngineStrategy> chain = new List<IEngineStrategy>();

                public StrategyChain()
                {
                }

                public void Actualize(Actualizer actualizer)
                {
                    for (int i = 0; i < chain.Count; ++i)
                        chain[i].Actualize(actualizer);
                }

                public void OnNewTick(int selfIndex, World world, StateWorld state)
                {
                    for (int i = 0; i < chain.Count; ++i)
                        chain[i].OnNewTick(selfIndex, world, state);
                }

                public bool Tick(CommandQueue commandQueue, int selfIndex, World world, StateWorld state, int dt)
                {
                    for (int i = 0; i < chain.Count; ++i)
                        if (chain[i].Tick(commandQueue, selfIndex, world, state, dt))
                            return true;
                    return false;
                }
            }

            //Patron patrol stage
            //1. Patron move from point to point
            protected class StrategyPatrol : StrategyBase
            {
                /// <summary>
                /// Patrol stage: the unit fights near its path to the waypoint strategy's
                /// Destination and otherwise walks the waypoints.
                /// </summary>
                public readonly StrategyAgro agroStrategy;
                public readonly StrategyMoveByWayPoints wpStrategy;

                public StrategyPatrol(StrategyAgro agroStrategy, StrategyMoveByWayPoints wpStrategy)
                {
                    this.agroStrategy = agroStrategy;
                    this.wpStrategy = wpStrategy;
                }

                public override void Actualize(Actualizer actualizer)
                {
                    base.Actualize(actualizer);
                    agroStrategy.Actualize(actualizer);
                    wpStrategy.Actualize(actualizer);
                }

                /// <summary>
                /// Only the aggro strategy gets OnNewTick here; wpStrategy does not.
                /// </summary>
                public override void OnNewTick(int selfIndex, World world, StateWorld state)
                {
                    base.OnNewTick(selfIndex, world, state);

                    agroStrategy.OnNewTick(selfIndex, world, state);
                }

                /// <summary>
                /// Follows the unit's nearest point on a polyline route, moving only forward. Each
                /// search starts at the current segment, so the return point never jumps back to an
                /// earlier leg. The route needs at least one point, because the constructor reads
                /// route[0].
                /// </summary>
                private class Leash
                {
                    private readonly Vector2D[] route;

                    /// <summary>
                    /// rIndex is the route point that ends the current segment; rPoint is the last
                    /// tracked point on that segment.
                    /// </summary>
                    private int rIndex; //route segment
                    private Vector2D rPoint;

                    public Leash(Vector2D[] route)
                    {
                        this.route = route;
                        rIndex = 0;
                        rPoint = route[0];
                    }

                    public Vector2D GetLastPoint()
                    {
                        return route[route.Length - 1];
                    }

                    /// <summary>
                    /// The first segment tested runs from rPoint to route[rIndex], and later ones
                    /// from route[i-1] to route[i]. Only a strictly smaller squared distance moves
                    /// the tracked point. Example: route (0,0),(10,0),(10,10) at the start,
                    /// position (10,5). minDist starts at 125. Segment 1 gives (10,0) at 25, then
                    /// segment 2 gives (10,5) at 0, so rIndex becomes 2.
                    /// </summary>
                    public Vector2D Update(Vector2D position)
                    {
                        int startIndex = rIndex;
                        Vector2D prev = rPoint;
                        float minDist = (prev - position).Magnitude2();
                        for (int i = startIndex; i < route.Length; ++i)
                        {
                            var seg = new LineSegment(prev, route[i]);
                            var refPos = seg.GetNearestPoint(position);
                            float dist = (refPos - position).Magnitude2();
                            if (dist < minDist)
                            {
                                minDist = dist;
                                rIndex = i;
                                rPoint = refPos;
                            }
                            //next leg
                            prev = route[i];
                        }
                        return rPoint;
                    }
                }
                
                /// <summary>
                /// The leash is built on first use and rebuilt whenever the waypoint destination
                /// changes.
                /// </summary>
                private Leash leash;

                protected override bool TickInner(CommandQueue commandQueue, int selfIndex, World world, StateWorld state, int dt)
                {
                    StateUnit selfState = state.GetUnit(selfIndex);

                    // A route is rebuilt when its last point no longer matches Destination within
                    // EPS.
                    if (leash == null || !Vector2D.NearEquals(leash.GetLastPoint(), wpStrategy.data.Destination, EPS))
                    {
                        Vector2D startPos = wpStrategy.GetPrevPoint();
                        Unit self = world.GetUnit(selfIndex);
                        // If no path is found, a straight two-point route from the previous
                        // waypoint is used.
                        var route = self.map.FindPath(startPos, wpStrategy.data.Destination) ?? new [] { startPos, wpStrategy.data.Destination };
                        leash = new Leash(route);
                    }

                    // ReturnPoint is set before the aggro Tick so the leash range moves along the
                    // path as the unit walks it.
                    agroStrategy.data.ReturnPoint = leash.Update(selfState.Position);

                    if (agroStrategy.Tick(commandQueue, selfIndex, world, state, dt))
                        return true;
                    return wpStrategy.Tick(commandQueue, selfIndex, world, state, dt);
                }
            }

            //Patron only stage idle
            protected class StrategySingle : StrategyBase
            {
                /// <summary>
                /// Idle stage: aggro first, and MoveTo only when aggro does not use the turn. The
                /// constructor takes the secondary strategy first.
                /// </summary>
                public readonly StrategyAgro primaryStrategy;
                public readonly StrategyMoveTo secondaryStrategy;
                public StrategySingle(StrategyMoveTo secondaryStrategy, StrategyAgro primaryStrategy)
                {
                    this.secondaryStrategy = secondaryStrategy;
                    this.primaryStrategy = primaryStrategy;
                }

                public override void Actualize(Actualizer actualizer)
                {
                    base.Actualize(actualizer);
                    secondaryStrategy.Actualize(actualizer);
                    primaryStrategy.Actualize(actualizer);
                }

                public override void OnNewTick(int selfIndex, World world, StateWorld state)
                {
                    base.OnNewTick(selfIndex, world, state);

                    primaryStrategy.OnNewTick(selfIndex, world, state);
                }

                protected override bool TickInner(CommandQueue commandQueue, int selfIndex, World world, StateWorld state, int dt)
                {
                    if (primaryStrategy.Tick(commandQueue, selfIndex, world, state, dt))
                        return true;

                    return secondaryStrategy.Tick(commandQueue, selfIndex, world, state, dt);
                }
            }

            //Creep soldier stage or dead defender
            protected class StrategySoldier : StrategyBase
            {
                /// <summary>
                /// Soldier stage: the unit follows a patron unit found by tag and fights around the
                /// patron's current position.
                /// </summary>
                public readonly StrategyAgro agroStrategy;
                public readonly StrategyMoveToUnit moveToUnitStrategy;
                public readonly SourceUnitTag tagUnitSource;

                public StrategySoldier(SourceUnitTag tagUnitSource, StrategyMoveToUnit moveToUnitStrategy, StrategyAgro agroStrategy)
                {
                    this.tagUnitSource = tagUnitSource;
                    this.moveToUnitStrategy = moveToUnitStrategy;
                    this.agroStrategy = agroStrategy;
                }

                public override void Actualize(Actualizer actualizer)
                {
                    base.Actualize(actualizer);
                    tagUnitSource.Actualize(actualizer);
                    moveToUnitStrategy.Actualize(actualizer);
                    agroStrategy.Actualize(actualizer);
                }

                public override void OnNewTick(int selfIndex, World world, StateWorld state)
                {
                    base.OnNewTick(selfIndex, world, state);

                    agroStrategy.OnNewTick(selfIndex, world, state);
                }

                protected override bool TickInner(CommandQueue commandQueue, int selfIndex, World world, StateWorld state, int dt)
                {

                    // The patron index is looked up each tick and shared by both the aggro and
                    // move-to-unit strategies.
                    agroStrategy.data.PatronIndex = tagUnitSource.Tick(world, state);
                    moveToUnitStrategy.data.TargetIndex = agroStrategy.data.PatronIndex;
                    // With no patron (-1), ReturnPoint keeps its previous value.
                    if (moveToUnitStrategy.data.TargetIndex >= 0)
                        agroStrategy.data.ReturnPoint = state.GetUnit(moveToUnitStrategy.data.TargetIndex).Position;

                    if (agroStrategy.Tick(commandQueue, selfIndex, world, state, dt))
                        return true;

                    return moveToUnitStrategy.Tick(commandQueue, selfIndex, world, state, dt);
                }
            }

            /// <summary>
            /// Both bounds are inclusive and stored squared. Example: ranges 2 and 5 become 4 and
            /// 25, so a unit exactly 5 away passes.
            /// </summary>
            protected class PredicateUnitDistance
            {
                public PredicateUnitDistance(float minRange, float maxRange)
                {
                    minRange2 = minRange * minRange;
                    maxRange2 = maxRange * maxRange;
                }

                private float minRange2, maxRange2;
                public void SetMinRange(float minRange)
                {
                    minRange2 = minRange * minRange;
                }
                public void SetMaxRange(float maxRange)
                {
                    maxRange2 = maxRange * maxRange;
                }
                
                public bool Check(StateUnit selfState, StateUnit unitState)
                {
                    var fakePos = selfState.Position;
                    var sqrDist = (fakePos - unitState.Position).Magnitude2();
                    if (sqrDist < minRange2 || sqrDist > maxRange2)
                        return false;
                    return true;
                }
            }
            
            /// <summary>
            /// Bounds are fractions of maxHealth and inclusive. Example: 0 and 0.3 with maxHealth
            /// 200 accept Helth from 0 to 60.
            /// </summary>
            protected class PredicateUnitHp
            {
                public float minHpPercent;
                public float maxHpPercent;
                public PredicateUnitHp(float minHpPercent, float maxHpPercent)
                {
                    this.minHpPercent = minHpPercent;
                    this.maxHpPercent = maxHpPercent;
                }

                public bool Check(Unit unit, StateUnit unitState)
                {
                    float minV = minHpPercent * unit.states.maxHealth;
                    float maxV = maxHpPercent * unit.states.maxHealth;
                    if (unitState.Helth < minV || unitState.Helth > maxV)
                        return false;
                    return true;
                }
            }
            
            /// <summary>
            /// Counts enemy units that are valid targets and pass both optional predicates. It
            /// succeeds when the count reaches targetsCount, and the target is the last matching
            /// unit in index order.
            /// </summary>
            protected class StrategyAbilityTargetsInRange : StrategyEventAbility
            {
                public int targetsCount;
                public PredicateUnitDistance predicateDist;
                public PredicateUnitHp predicateHp;

                public StrategyAbilityTargetsInRange(int slotId)
                    : base(slotId)
                {
                }

                protected override bool CheckUse(int selfIndex, World world, StateWorld state, out int targetIndex)
                {
                    var self = world.GetUnit(selfIndex);
                    StateUnit selfState = state.GetUnit(selfIndex);
                    
                    int cnt = 0;
                    targetIndex = -1;
                    for (int i = 0; i < world.GetUnitsCount(); ++i)
                    {
                        var unit = world.GetUnit(i);
                        var unitState = state.GetUnit(i);
                        if (unit.IsInTeam(self) || !unitState.IsValidTargetFor(self.team.id))
                            continue;
                        if (predicateHp != null && !predicateHp.Check(unit, unitState))
                            continue;
                        if (predicateDist != null && !predicateDist.Check(selfState, unitState))
                            continue;
                        targetIndex = i;
                        ++cnt;
                    }
                    return cnt >= targetsCount;
                }
            }

            /// <summary>
            /// Takes its target from a shared move-to-unit DataSource and casts only if that unit
            /// is a valid enemy target and passes the optional predicates.
            /// </summary>
            protected class StrategyAbilityToTarget : StrategyEventAbility
            {
                private readonly StrategyMoveToUnit.DataSource targetSource;
                public PredicateUnitDistance predicateDist;
                public PredicateUnitHp predicateHp;

                public StrategyAbilityToTarget(int slotId, StrategyMoveToUnit.DataSource targetSource)
                    : base(slotId)
                {
                    this.targetSource = targetSource;
                }

                protected override bool CheckUse(int selfIndex, World world, StateWorld state, out int targetIndex)
                {
                    targetIndex = targetSource.TargetIndex;
                    if (targetIndex < 0)
                        return false;
                    
                    var self = world.GetUnit(selfIndex);
                    var target = world.GetUnit(targetIndex);

                    var targetState = state.GetUnit(targetIndex);
                    if (!targetState.IsValidTargetFor(self.team.id))
                        return false;
                    if (predicateHp != null && !predicateHp.Check(target, targetState))
                        return false;

                    var selfState = state.GetUnit(selfIndex);
                    if (predicateDist != null && !predicateDist.Check(selfState, targetState))
                        return false;
                    
                    return true;
                }
            }
            
            /// <summary>
            /// Always targets itself; with no HP predicate the check always passes.
            /// </summary>
            protected class StrategyAbilityToSelf : StrategyEventAbility
            {
                public PredicateUnitHp predicateHp;

                public StrategyAbilityToSelf(int slotId)
                    : base(slotId)
                {
                }

                protected override bool CheckUse(int selfIndex, World world, StateWorld state, out int targetIndex)
                {
                    var self = world.GetUnit(selfIndex);
                    var selfState = state.GetUnit(selfIndex);
                    
                    targetIndex = selfIndex;
                    return predicateHp == null || predicateHp.Check(self, selfState);
                }
            }
            
            /// <summary>
            /// Shared timing for ability casts. Tick returns true while busy or when a command is
            /// pushed; a slot not yet ready or a failed check returns false so later strategies can
            /// act. With offsetTime &gt; 0 the first passing check only schedules activationTime,
            /// and the command goes out on a later passing check at or after that time.
            /// </summary>
            protected abstract class StrategyEventAbility : IEngineStrategy
            {
                protected readonly int slotId;
                /// <summary>
                /// extraCooldown is added on top of the slot's own readiness time.
                /// </summary>
                protected int extraCooldown, offsetTime;
                /// <summary>
                /// The value -1 means no delayed activation is pending.
                /// </summary>
                private int activationTime = -1;

                public StrategyEventAbility(int slotId)
                {
                    this.slotId = slotId;
                }

                public virtual void Actualize(Actualizer actualizer)
                {
                }
                protected abstract bool CheckUse(int selfIndex, World world, StateWorld state, out int targetIndex);

                public void SetExtraCooldown(int forceCooldown)
                {
                    extraCooldown = forceCooldown;
                }

                public void SetOffsetTime(int offsetTime)
                {
                    this.offsetTime = offsetTime;
                }

                public virtual void OnNewTick(int selfIndex, World world, StateWorld state)
                {
                }

                public bool Tick(CommandQueue commandQueue, int selfIndex, World world, StateWorld state, int dt)
                {
                    if (dt <= 0)
                        return false;
                    StateUnit selfState = state.GetUnit(selfIndex);
                    if (selfState.BusyToTime > state.time)
                        return true;

                    Unit self = world.GetUnit(selfIndex);

                    //quick checking by act time of slot - optimization
                    if (state.time < GetSlotReadiness(self, selfState, state) + extraCooldown)
                        return false;

                    if (state.time < activationTime)
                        return false;

                    int targetIndex;
                    if (CheckUse(selfIndex, world, state, out targetIndex))
                    {
                        // Example: offsetTime 300, passing check at time 1000, so activationTime
                        // becomes 1300. From 1300 on, the next passing check fires and resets it
                        // to -1. A failed check leaves it pending.
                        if (activationTime >= 0 || offsetTime <= 0)
                        {
                            var t = state.GetUnit(targetIndex);
                            PushCommand(commandQueue, selfIndex, new AbilityTarget(targetIndex, t.Position));
                            activationTime = -1;
                            return true;
                        }
                        else
                            activationTime = state.time + offsetTime;
                    }
                    return false;
                }

                private void PushCommand(CommandQueue commandQueue, int selfIndex, AbilityTarget target)
                {
                    // A negative slotId selects the summoner's power instead of an ability slot,
                    // here and in GetSlotReadiness.
                    if (slotId < 0) //special case
                        commandQueue.PushCommandSummonersPower(selfIndex, target);
                    else
                        commandQueue.PushCommandAbility(selfIndex, slotId, target);
                }

                private int GetSlotReadiness(Unit self, StateUnit selfState, StateWorld state)
                {
                    if (slotId < 0)
                        return selfState.SummonersPowerReadiness;
                    else
                    {
                        AbilitySlot synSlot = self.GetActiveSlot(slotId);
                        return selfState.GetSlotState(synSlot, state.time).readiness;
                    }
                }
            }
        }
    }
}
