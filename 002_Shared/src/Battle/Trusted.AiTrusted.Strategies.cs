/*
 * Picks where an AI hero should stand on a PvP lane and what it should do in a close fight. The
 * lane geometry built by PvpLane feeds LaneMoveController, which caches a forefront point and a
 * healing-glyph point and recomputes each only after ZoneRecalcDelay has passed.
 * StrategyTacticalFight rebuilds a one-level tree of scored candidate strategies every
 * StrategySelectDelay, queues the best one behind a reaction delay, and runs whichever queued
 * choice has come due. StrategyTacticalFightSmart hands control to a prediction strategy while a
 * visible enemy is within 9 units. Every class that stores unit indices remaps them in Actualize
 * so that they keep pointing at the same units.
 */
#pragma warning disable 0162
using System;
using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        protected partial class AiTrusted : Ai {
            protected partial class StrategyMoveByPvpLine : Ai.StrategyMoveTo{
                public enum Target {
                    Shelter,
                    Forefront,
                    Healing
                }

                public partial class LaneMoveController {
                    /// <summary>
                    /// Returns a cached point until nextForefrontPosRecalcTime passes. Otherwise it
                    /// finds the visible enemy in the scanned index range that is nearest our side
                    /// of the lane and places this unit around it or around the enemy tower.
                    /// selfIndex % 3 spreads allies onto three different spots, so units with
                    /// indices 6, 7 and 8 take offset types 0, 1 and 2.
                    /// </summary>
                    public Vector2D GetForefrontPosition(Int32 selfIndex, Unit self, World world, StateWorld state) {
                        // The cache check comes before Prepare, so the lane data is refreshed only
                        // on ticks that actually recompute the point.
                        if (nextForefrontPosRecalcTime > state.time)
                            return lastForefrontPosition;

                        // The next recalculation time is set before any work, so the point is not
                        // rebuilt again within ZoneRecalcDelay even if this call falls back to a
                        // tower position.
                        nextForefrontPosRecalcTime = state.time + ZoneRecalcDelay;

                        // Prepare runs before lane, minEnemyTowerI and maxAllyTowerI are read
                        // below.
                        Prepare(self, world, state);

                        Int32 minEnemyIndex = -1;
                        Int32 maxAllyIndex = -1;
                        // The starting bounds are the tower distances along the lane. An enemy
                        // counts only if it stands closer along the lane than the enemy tower, and
                        // an ally counts only if it is farther along than the ally tower.
                        Single minEnemyDist = lane.laneDists[minEnemyTowerI];
                        Single maxAllyDist = lane.laneDists[maxAllyTowerI];

                        // The scan covers indices from unitsIndexByType[1] up to, but not
                        // including, unitsIndexByType[3].
                        Int32 firstHeroIndex = world.unitsIndexByType[1];
                        Int32 lastHeroIndex = world.unitsIndexByType[3];

                        for (Int32 i = firstHeroIndex; i < lastHeroIndex; i++) {
                            Unit u = world.GetUnit(i);
                            StateUnit su = state.GetUnit(i);

                            // This unit is skipped, as is any unit that is not a valid target for
                            // our team.
                            if (i == selfIndex || !su.IsValidTargetFor(self.team.id)) continue;

                            Single laneDist2;
                            // unitDist is the unit's distance along the lane. laneDist2 is the
                            // lane-side value compared with LaneWidth2, so units outside the
                            // lane's width are ignored.
                            Single unitDist = GetLanePosition(lane.positions, su.Position, out laneDist2);

                            if (laneDist2 < LaneWidth2) {
                                if (u.IsInTeam(self)) {
                                    if (unitDist > maxAllyDist) {
                                        maxAllyIndex = i;
                                        maxAllyDist = unitDist;
                                    }
                                } else if (unitDist < minEnemyDist) {
                                    minEnemyIndex = i;
                                    minEnemyDist = unitDist;
                                }
                            }
                        }

                        // When an enemy hero is on the lane, offset type 0 stays on that hero's
                        // position. Types 1 and 2 try a point 3 unit-sizes from the enemy tower,
                        // along the ally front direction rotated one way or the other.
                        if (minEnemyIndex >= 0) {
                            lastForefrontPosition = state.GetUnit(minEnemyIndex).Position;

                            Vector2D front = lane.frontDir[maxAllyTowerI];
                            Int32 offsetType = selfIndex % 3;

                            if (offsetType == 1) {
                                front.Rotate(new Vector2D(0, 1));
                                Vector2D target = lane.positions[minEnemyTowerI] + 3*self.states.size*front;
                                // A rotated target is used only when the map has a node for it.
                                // Otherwise the enemy hero's position is kept.
                                if (self.map.NodeForPoint(target) != null)
                                    lastForefrontPosition = target;
                            } else if (offsetType == 2) {
                                front.Rotate(new Vector2D(0, -1));
                                Vector2D target = lane.positions[minEnemyTowerI] + 3*self.states.size*front;
                                if (self.map.NodeForPoint(target) != null)
                                    lastForefrontPosition = target;
                            }
                        } else {
                            Single offsetDist = 1.01f*(world.GetUnit(lane.towers[minEnemyTowerI]).states.size + self.map.radius);
                            Vector2D front = lane.frontDir[maxAllyTowerI];
                            // The front is first rotated by (-1, 0). Types 1 and 2 then rotate it
                            // further by (0, 1) or (0, -1) and stand 1.5 times offsetDist away,
                            // which is 4.545 in the example above, while type 0 stands offsetDist
                            // away.
                            front.Rotate(new Vector2D(-1, 0));
                            Int32 offsetType = selfIndex % 3;

                            if (offsetType == 1) {
                                front.Rotate(new Vector2D(0, 1));
                                lastForefrontPosition = lane.positions[minEnemyTowerI] + 1.5f*offsetDist*front;
                            } else if (offsetType == 2) {
                                front.Rotate(new Vector2D(0, -1));
                                lastForefrontPosition = lane.positions[minEnemyTowerI] + 1.5f*offsetDist*front;
                            } else {
                                lastForefrontPosition = lane.positions[minEnemyTowerI] + offsetDist*front;
                            }
                        }

                        return lastForefrontPosition;
                    }

                    /// <summary>
                    /// Returns the active healing glyph closest along the lane to this unit, and
                    /// falls back to the first lane position when none qualifies. The result is
                    /// cached for ZoneRecalcDelay just like the forefront point.
                    /// </summary>
                    public Vector2D GetHealingPosition(Unit self, StateUnit selfState, World world, StateWorld state) {
                        if (nextHealingPosRecalcTime > state.time)
                            return lastHealingPosition;

                        nextHealingPosRecalcTime = state.time + ZoneRecalcDelay;

                        Prepare(self, world, state);

                        Single temp;
                        // Only this unit's lane distance is used here. The side distance written
                        // to temp is ignored.
                        Single selfPosition = GetLanePosition(lane.positions, selfState.Position, out temp);

                        // Without a suitable glyph the result stays lane.positions[0], the first
                        // tower entry of the lane.
                        lastHealingPosition = lane.positions[0];
                        Single minDist2 = Single.MaxValue;

                        for (Int32 i = 0; i < world.glyphs.Length; i++) {
                            Glyph g = world.glyphs[i];
                            
                            Single position = GetLanePosition(lane.positions, g.position, out temp);
                            // A glyph is skipped if it is inactive in this state, is not a healing
                            // glyph, lies past the enemy tower, or lies both ahead of this unit
                            // and ahead of the ally tower. Example: with self at 40 and the ally
                            // tower at 50, a glyph at 55 is skipped, while one at 45 is still
                            // allowed.
                            if (!state.IsGlyph(i) || !g.IsHealing() || (position > selfPosition && position > lane.laneDists[maxAllyTowerI]) || position > lane.laneDists[minEnemyTowerI])
                                continue;
                                
                            // Despite its name, dist2 is a plain lane-distance difference, not a
                            // square. With self at 40 and glyphs at 30 and 45, the one at 45 wins
                            // with a gap of 5 against 10.
                            Single dist2 = Math.Abs(selfPosition - position);
                            // The comparison is strict, so on equal gaps the glyph with the lower
                            // index is kept.
                            if (dist2 < minDist2) {
                                minDist2 = dist2;
                                lastHealingPosition = g.position;
                            }
                        }

                        return lastHealingPosition;
                    }

                    /// <summary>
                    /// Public entry point for projecting any point onto this controller's current
                    /// lane, using the same projection as the methods above.
                    /// </summary>
                    public Single LanePosition(Vector2D point, out Single minDist2) {
                        return GetLanePosition(lane.positions, point, out minDist2);
                    }

                }

                /// <summary>
                /// Holds per-tower lane data in parallel arrays, all indexed in the order of the
                /// TowerLineInfo entries: tower unit index, position, unit front direction and
                /// cumulative distance from the first tower.
                /// </summary>
                public class PvpLane {
                    public readonly Int32[] towers;
                    public readonly Vector2D[] positions;
                    public readonly Vector2D[] frontDir;
                    public readonly Single[] laneDists;

                    public PvpLane(TowerLineInfo[] tInfos, World world) {
                        this.towers = new Int32[tInfos.Length];
                        this.positions = new Vector2D[tInfos.Length];
                        this.frontDir = new Vector2D[tInfos.Length];
                        this.laneDists = new Single[tInfos.Length];

                        for (Int32 i = 0; i < tInfos.Length; i++) {
                            towers[i] = tInfos[i].index;
                            positions[i] = tInfos[i].position;
                            // Ally towers face toward the next entry and other towers face away
                            // from the previous one. An ally entry in the last slot, or a non-ally
                            // entry at index 0, would read outside tInfos.
                            frontDir[i] = tInfos[i].ally ? (tInfos[i + 1].position - tInfos[i].position) : (tInfos[i].position - tInfos[i - 1].position);
                            frontDir[i].Normalize();

                            // laneDists[0] keeps its default of 0 and every later entry adds the
                            // straight-line gap from the previous tower. Positions (0,0), (3,4)
                            // and (6,8) give 0, 5 and 10.
                            if (i > 0)
                                laneDists[i] = laneDists[i - 1] + (positions[i] - positions[i - 1]).Magnitude();
                        }
                    }

                    /// <summary>
                    /// Only the tower indices are remapped. Positions, directions and distances
                    /// stay as they were when the lane was built.
                    /// </summary>
                    public void Actualize(Actualizer actualizer) {
                        for (Int32 i = 0; i < towers.Length; i++)
                            towers[i] = actualizer.ActualizeIndex(towers[i]);
                    }
                }

                /// <summary>
                /// One tower's place in a lane, passed to the PvpLane constructor. Only index, ally
                /// and position are read there.
                /// </summary>
                public struct TowerLineInfo {
                    public Int32 index;
                    public readonly Boolean ally;
                    public readonly Vector2D position;
                    public readonly Single laneDist;

                    public TowerLineInfo(Int32 index, Boolean ally, Vector2D position, Single laneDist) {
                        this.index = index;
                        this.ally = ally;
                        this.position = position;
                        this.laneDist = laneDist;
                    }
                }
            }

            /// <summary>
            /// Short-range fight logic. Each selection round scores moves, basic attacks, abilities
            /// and a heal, and the winner becomes active only after
            /// config.TacticalFightReactionDelay.
            /// </summary>
            protected class StrategyTacticalFight : IEngineStrategy {
                /// <summary>
                /// Slot 0 holds the basic attack that every built attack strategy uses. The ability
                /// loops below start at MaxActiveSlots - 2, which is 3.
                /// </summary>
                private const Int32 AttacSlotId = 0;
                private const Int32 RegenSlotId = 4;
                private const Int32 MaxActiveSlots = 5;

                /// <summary>
                /// The current attack target, or -1 for none. It is refreshed by UpdateTarget and,
                /// after each tick, copied from the running attack strategy.
                /// </summary>
                public Int32 targetIndex = -1;
                public const Int32 StrategySelectDelay = 200;

                /// <summary>
                /// These fields remember the last hero target and the last non-hero target, with
                /// their position and time, so the unit can walk back to where a target was last
                /// seen.
                /// </summary>
                private Int32 lastHeroTarget = -1;
                private Vector2D lastHeroTargetPos;
                private Int32 lastHeroTargetTime;
                private Int32 lastTarget = -1;
                private Vector2D lastTargetPos;
                private Int32 lastTargetTime;
                
                protected readonly AiConfiguration config;
                protected readonly AiStrategyContext aiStrategyContext;
                /// <summary>
                /// Pending choices sit here in order of the time they were enqueued. Each carries
                /// the time from which it may replace the running strategy.
                /// </summary>
                private Queue<TacticalStrategyTask> bestStrategyQueue = new Queue<TacticalStrategyTask>(40);
                private IEngineStrategy lastBestStrategy;
                private Int32 nextBestStrategyTime;

                /// <summary>
                /// targetIndex is set to -1 again here, matching its field initializer.
                /// </summary>
                public StrategyTacticalFight(AiStrategyContext aiStrategyContext, AiConfiguration config) {
                    this.aiStrategyContext = aiStrategyContext;
                    this.config = config;
                    targetIndex = -1;
                }

                /// <summary>
                /// Remaps every stored unit index, including those held by the running strategy and
                /// by all queued strategies, so no index points at the wrong unit after the world
                /// is reindexed.
                /// </summary>
                public virtual void Actualize(Actualizer actualizer) {
                    targetIndex = actualizer.ActualizeIndex(targetIndex);

                    if (lastBestStrategy != null)
                        lastBestStrategy.Actualize(actualizer);
                    
                    foreach (TacticalStrategyTask task in bestStrategyQueue) {
                        task.strategy.Actualize(actualizer);
                    }

                    lastTarget = actualizer.ActualizeIndex(lastTarget);
                    lastHeroTarget = actualizer.ActualizeIndex(lastHeroTarget);
                }

                public virtual void OnNewTick(Int32 selfIndex, World world, StateWorld state)
                {
                }

                /// <summary>
                /// Returns true while the unit is idle or busy this tick. It returns false when no
                /// strategy is running, or when the running one reports false, which also clears
                /// it.
                /// </summary>
                public virtual Boolean Tick(CommandQueue commandQueue, Int32 selfIndex, World world, StateWorld state, Int32 dt) {
                    // A tick with no elapsed time does nothing and is reported as success.
                    if (dt <= 0)
                        return true;

                    Unit unit = world.GetUnit(selfIndex);
                    StateUnit selfState = state.GetUnit(selfIndex);
                    
                    // While the unit is busy, nothing is re-evaluated, memory included.
                    if (selfState.BusyToTime > state.time)
                        return true;

                    // A remembered target is forgotten after 3000 time units, on death, when it
                    // becomes untargetable, or once this unit is within 0.01 of the remembered
                    // spot.
                    if (lastTarget >= 0) {
                        StateUnit targState = state.GetUnit(lastTarget);

                        if ((state.time > lastTargetTime + 3000) || !targState.IsAlive() || targState.Untargetable || Vector2D.NearEquals(lastTargetPos, selfState.Position, 0.01f))
                            lastTarget = -1;
                    }

                    if (lastHeroTarget >= 0) {
                        StateUnit targState = state.GetUnit(lastHeroTarget);

                        if ((state.time > lastHeroTargetTime + 3000) || !targState.IsAlive() || targState.Untargetable || Vector2D.NearEquals(lastHeroTargetPos, selfState.Position, 0.01f))
                            lastHeroTarget = -1;
                    }

                    // The current target's position is recorded every tick, into the hero slot or
                    // the non-hero slot depending on its type.
                    if (targetIndex >= 0) {
                        Unit targUnit = world.GetUnit(targetIndex);
                        StateUnit targState = state.GetUnit(targetIndex);

                        if (targUnit.unitType == UnitType.Hero) {
                            lastHeroTarget = targetIndex;
                            lastHeroTargetPos = targState.Position;
                            lastHeroTargetTime = state.time;
                        } else {
                            lastTarget = targetIndex;
                            lastTargetPos = targState.Position;
                            lastTargetTime = state.time;
                        }
                    }
                    
                    // A new tree is grown at most once per StrategySelectDelay, which is 200.
                    // Calls in between only drain the queue and run the active strategy.
                    if (nextBestStrategyTime <= state.time) {
                        ScenarioTreeNodeFake root = new ScenarioTreeNodeFake(null);
                        
                        GrowScenarioNode(selfIndex, root, world, state, dt);
                        nextBestStrategyTime = state.time + StrategySelectDelay;

                        // If no child scores above 0, nothing is queued and the previous choice
                        // keeps running.
                        ScenarioTreeNodeFake childNode = root.GetBestBranch();

                        if (childNode != null)
                            bestStrategyQueue.Enqueue(new TacticalStrategyTask(childNode.selfStrategy, state.time + config.TacticalFightReactionDelay));
                    }
                    
                    // Every entry whose time has come is taken, and the last one dequeued wins.
                    // With a reaction delay of 400 and rounds every 200, about two choices are in
                    // flight at once.
                    while (bestStrategyQueue.Count > 0 && bestStrategyQueue.Peek().timeFrom <= state.time)
                        lastBestStrategy = bestStrategyQueue.Dequeue().strategy;
                    
                    if (lastBestStrategy == null)
                        return false;

                    // After the tick, targetIndex follows the attack strategy's own target, or
                    // becomes -1 when the active strategy is not an attack, such as a move.
                    Boolean tickResult = lastBestStrategy.Tick(commandQueue, selfIndex, world, state, dt);
                    var attackByHumanInput = lastBestStrategy as StrategyAttackByHumanInput;
                    if (attackByHumanInput != null){
                        targetIndex = attackByHumanInput.data.TargetIndex;
                    }
                    else
                        targetIndex = -1;

                    if (!tickResult)
                        lastBestStrategy = null;

                    return tickResult;
                }

                /// <summary>
                /// Keeps targetIndex on a valid attack target for slot 0 and returns that attack's
                /// description, whose range the caller uses. A valid non-hero target is replaced by
                /// the best hero whenever GetBestTarget finds one.
                /// </summary>
                public IAbilityDescription UpdateTarget(Int32 selfIndex, World world, StateWorld state) {
                    Unit thisUnit = world.GetUnit(selfIndex);
                    StateUnit thisUnitState = state.GetUnit(selfIndex);
                    AbilitySlot attackSlot = thisUnit.GetActiveSlot(0);
                    StateSlot attackSlotState = thisUnitState.GetSlotState(attackSlot, state.time);
                    IAbilityDescription attackAbility = attackSlot.GetAbilityDescription(attackSlotState.stage);

                    if (targetIndex < 0 || !attackAbility.GetTargetSelector().IsTargetValid(targetIndex, selfIndex, world, state))
                        targetIndex = attackAbility.GetTargetSelector().GetBestTarget(selfIndex, world, state);
                    else // upgrade to best hero if possible
                        if (world.GetUnit(targetIndex).unitType != UnitType.Hero) {
                            Int32 heroIndex = attackAbility.GetTargetSelector().GetBestTarget(selfIndex, world, state, true);
                            if (heroIndex >= 0)
                                targetIndex = heroIndex;
                        }

                    return attackAbility;
                }

                /// <summary>
                /// Adds scored child strategies to node and does not recurse. The first scan
                /// gathers enemies aggroed on this unit and picks an enemy that would have this
                /// unit as its only victim. The rest scores candidates against those findings.
                /// </summary>
                private void GrowScenarioNode(Int32 selfIndex, ScenarioTreeNodeFake node, World world, StateWorld state, Int32 dt) {
                    Unit thisUnit = world.GetUnit(selfIndex);
                    StateUnit thisUnitState = state.GetUnit(selfIndex);
                    
                    Unit nextVictim = null;
                    Vector2D nextVictimDirection = new Vector2D();
                    Single nextVictimDistance = 0f;

                    Int32 aggroUnits = 0;
                    Vector2D aggroUnitsDirection = new Vector2D();

                    Int32 patrolAggroUnits = 0;
                    Vector2D patrolAggroUnitsDirection = new Vector2D();

                    // Enemies are scanned over indices from unitsIndexByType[0] up to, but not
                    // including, unitsIndexByType[2]. Indices below unitsIndexByType[1] take the
                    // aggro branch.
                    Int32 firstUnitIndex = world.unitsIndexByType[0];
                    Int32 firstNeutralIndex = world.unitsIndexByType[1];
                    Int32 lastHeroIndex = world.unitsIndexByType[2];

                    for (Int32 i = firstUnitIndex; i < lastHeroIndex; i++) {
                        Unit unit = world.GetUnit(i);
                        StateUnit unitState = state.GetUnit(i);

                        if (unit.IsInTeam(thisUnit) || !unitState.IsAlive() || !unitState.IsVisible(thisUnit.team.id))
                            continue;

                        // Fountains never take this branch; they fall through to the patrol check
                        // in the else branch.
                        if (i < firstNeutralIndex && !unit.IsFountain()) {
                            StrategyAgro agroStrategy = unit.strategy as StrategyAgro;
                            if (agroStrategy != null && agroStrategy.attackUnitStrategy.data.TargetIndex == selfIndex) {
                                aggroUnits++;
                                aggroUnitsDirection = (unitState.Position - thisUnitState.Position);
                            } else {
                                Vector2D aggroToDirection = (unitState.Position - thisUnitState.Position);
                                AbilitySlot enemyAttackSlot = unit.GetActiveSlot(0);
                                StateSlot enemyAttackSlotState = unitState.GetSlotState(enemyAttackSlot, state.time);
                                Single attackRange = enemyAttackSlot.GetAbilityDescription(enemyAttackSlotState.stage).GetRange();
                                // An enemy counts as nearby when this unit is within its attack
                                // range plus 10.
                                Single innerRange = attackRange + 10f;

                                if (aggroToDirection.Magnitude2() < innerRange*innerRange) {
                                    
                                    Int32 victimsInDangerZone = 0;

                                    // Allies in indices unitsIndexByType[1] up to
                                    // unitsIndexByType[2] are counted if they stand within the
                                    // enemy's attack range plus their own size. This unit passes
                                    // that check too when it is close enough.
                                    for (Int32 j = firstNeutralIndex; j < lastHeroIndex; j++) {
                                        Unit ally = world.GetUnit(j);
                                        StateUnit allyState = state.GetUnit(j);

                                        if (!ally.IsInTeam(thisUnit) || !allyState.IsAlive())
                                            continue;

                                        Single dangerZone = attackRange + ally.states.size;
                                        if ((allyState.Position - unitState.Position).Magnitude2() <= dangerZone*dangerZone)
                                            victimsInDangerZone++;
                                    }

                                    // With no ally in its reach, the enemy becomes nextVictim.
                                    // nextVictimDistance is how far this unit's edge is outside
                                    // that reach: at distance 8 with range 5 and size 1, it is 2,
                                    // and it goes negative once inside.
                                    if (victimsInDangerZone == 0) {
                                        nextVictim = unit;
                                        nextVictimDirection = aggroToDirection;
                                        nextVictimDistance = aggroToDirection.Magnitude() - attackRange - thisUnit.states.size;
                                    }
                                }
                            }
                        } else {
                            StrategyPatrol patrolStrategy = unit.strategy as StrategyPatrol;
                            if (patrolStrategy != null && patrolStrategy.agroStrategy.attackUnitStrategy.data.TargetIndex == selfIndex) {
                                patrolAggroUnits++;
                                patrolAggroUnitsDirection += (unitState.Position - thisUnitState.Position);
                            }
                        }
                    }

                    // The directions are turned into unit vectors so they can serve as weights in
                    // the dot products below.
                    aggroUnitsDirection.Normalize();
                    patrolAggroUnitsDirection.Normalize();
                    nextVictimDirection.Normalize();

                    IAbilityDescription thisUnitAttackAbility = UpdateTarget(selfIndex, world, state);
                    Boolean doNotAttackCurrentVictim = false;
                    Boolean doNotMoveToLastTarget = false;
                    Boolean doNotMoveToLastHeroTarget = false;

                    // With a threatening enemy present, a target that is outside our own attack
                    // reach and whose offset projects at least nextVictimDistance toward that
                    // enemy is neither attacked nor chased.
                    if (nextVictim != null) {
                        if (targetIndex >= 0) {
                            Unit currTargUnit = world.GetUnit(targetIndex);
                            StateUnit currTargState = state.GetUnit(targetIndex);

                            Vector2D direction = (currTargState.Position - thisUnitState.Position);
                            Single innerRange = currTargUnit.states.size + thisUnitAttackAbility.GetRange();
                            if (direction.Magnitude2() > innerRange*innerRange && Vector2D.Dot(direction, nextVictimDirection) >= nextVictimDistance)
                                doNotAttackCurrentVictim = true;
                        }

                        if (lastTarget >= 0) {
                            Unit currTargUnit = world.GetUnit(lastTarget);

                            Vector2D direction = (lastTargetPos - thisUnitState.Position);
                            Single innerRange = currTargUnit.states.size + thisUnitAttackAbility.GetRange();
                            if (direction.Magnitude2() > innerRange*innerRange && Vector2D.Dot(direction, nextVictimDirection) >= nextVictimDistance)
                                doNotMoveToLastTarget = true;
                        }

                        if (lastHeroTarget >= 0) {
                            Unit currTargUnit = world.GetUnit(lastHeroTarget);

                            Vector2D direction = (lastHeroTargetPos - thisUnitState.Position);
                            Single innerRange = currTargUnit.states.size + thisUnitAttackAbility.GetRange();
                            if (direction.Magnitude2() > innerRange*innerRange && Vector2D.Dot(direction, nextVictimDirection) >= nextVictimDistance)
                                doNotMoveToLastHeroTarget = true;
                        }
                    }
                    
                    // The scores rank the options: chase the last hero spot at 12, the last
                    // non-hero spot at 11, the basic attack at 10, abilities at their computed
                    // priority, and plain moves at -1 plus threat terms. The last non-hero spot is
                    // used only when there is no current target.
                    if (lastTarget >= 0 && targetIndex < 0 && !doNotMoveToLastTarget) {
                        StrategyMoveTo positionStrategy = new StrategyMoveTo(new StrategyMoveTo.DataSource()
                        {
                            Destination = lastTargetPos
                        }, aiStrategyContext);
                        positionStrategy.SetRecalcPathDelayMs(1000);
                        ScenarioTreeNodeFake positionNode = new ScenarioTreeNodeFake(positionStrategy);
                        positionNode.estimation = 11f;
                        node.children.Add(positionNode);
                    }
                    
                    // The last hero's position is chased only when the current target is missing
                    // or not a hero.
                    if (lastHeroTarget >= 0 && !doNotMoveToLastHeroTarget) {
                        if (targetIndex < 0 || world.GetUnit(targetIndex).unitType != UnitType.Hero) {
                            StrategyMoveTo positionStrategy = new StrategyMoveTo(new StrategyMoveTo.DataSource()
                            {
                                Destination = lastHeroTargetPos
                            }, aiStrategyContext);
                            positionStrategy.SetRecalcPathDelayMs(1000);
                            ScenarioTreeNodeFake positionNode = new ScenarioTreeNodeFake(positionStrategy);
                            positionNode.estimation = 12f;
                            node.children.Add(positionNode);
                        }
                    }
                    
                    // The basic attack node is always added when allowed, even when targetIndex is
                    // -1, because BuildAttackStrategy reads targetIndex as it is.
                    if (!doNotAttackCurrentVictim) {
                        StrategyAttackByHumanInput basicAttackStrategy = BuildAttackStrategy();
                        ScenarioTreeNodeFake attackNode = new ScenarioTreeNodeFake(basicAttackStrategy);
                        attackNode.estimation = 10f;
                        node.children.Add(attackNode);
                        
                        if (targetIndex >= 0) {
                            Unit targ = world.GetUnit(targetIndex);
                            if (targ.unitType == UnitType.Hero || targ.unitType == UnitType.Neutral) {
                                StateUnit targState = state.GetUnit(targetIndex);
                                // Abilities gain priority as the target weakens. At 40% health the
                                // base is (1.2 - 0.4) * 50 = 40, which beats the basic attack's
                                // 10.
                                Single healthFactor = targState.Helth*1f/targ.states.maxHealth;
                                Single priorityNewAbilityBase = (1.2f - healthFactor)*50f;
                                Boolean allAbilitiesAreReady = true;
                                
                                // Slots 3 down to 1 must each satisfy readiness minus cooldown
                                // being no later than state.time minus config.DifferentCastDelay.
                                // Otherwise no ability nodes are added this round.
                                for (Int32 i = MaxActiveSlots-2; i > 0; i--) { //active slot 0 is reserved for basic melee attack
                                    AbilitySlot activeSlot = thisUnit.GetActiveSlot(i);
                                    StateSlot activeSlotState = thisUnitState.GetSlotState(activeSlot, state.time);
                                    IAbilityDescription newAbility = activeSlot.GetAbilityDescription(activeSlotState.stage);
                                    if (activeSlotState.readiness - newAbility.GetCooldownTime() > state.time - config.DifferentCastDelay) {
                                        allAbilitiesAreReady = false;
                                        break;
                                    }
                                }

                                if (allAbilitiesAreReady) {
                                    for (Int32 i = MaxActiveSlots-2; i >= 0; i--) {
                                        if (i == AttacSlotId || i == RegenSlotId) continue;

                                        // The slot is resolved through GetSlotSynonim for the
                                        // readiness and range checks, but the strategy below is
                                        // given the loop index i.
                                        Int32 activeSlotId = thisUnitState.GetSlotSynonim(i, state.time);
                                        AbilitySlot activeSlot = thisUnit.GetActiveSlot(activeSlotId);
                                        StateSlot activeSlotState = thisUnitState.GetSlotState(activeSlot, state.time);
                                        // A slot still cooling down adds no node.
                                        if (activeSlotState.readiness > state.time) continue;

                                        IAbilityDescription newAbility = activeSlot.GetAbilityDescription(activeSlotState.stage);
                                        Single newAbilityRange = newAbility.GetRange();
                                        Single targRange2 = (targState.Position - thisUnitState.Position).Magnitude2();
                                        // Self-cast abilities are cast on self, so they skip the range
                                        // check; targeted ones need the target strictly within
                                        // range.
                                        if (newAbility.GetAbilityType() != AbilityType.ToSelf && targRange2 >= newAbilityRange*newAbilityRange)
                                            continue;

                                        Single newAbilityPriority = priorityNewAbilityBase;
                                        // The ability named "Captain_1" is skipped when the
                                        // squared distance is below 4, a distance under 2. Farther
                                        // targets add the squared distance, so 3 units away adds
                                        // 9.
                                        if (newAbility.GetName().Equals("Captain_1")) {
                                            if (targRange2 < 4) continue;
                                            newAbilityPriority += targRange2;
                                        }
                                        
                                        StrategyAttackByHumanInput newAbilityStrategy = BuildAttackStrategy();
                                        // Self-cast abilities go in as self casts and all others
                                        // as attacks on targetIndex.
                                        if (newAbility.GetAbilityType() == AbilityType.ToSelf)
                                            newAbilityStrategy.AddAbilitySelf(i);
                                        else newAbilityStrategy.AddAbilityAttack(i);
                                        
                                        ScenarioTreeNodeFake newAbilityNode = new ScenarioTreeNodeFake(newAbilityStrategy);
                                        newAbilityNode.estimation = newAbilityPriority;
                                        node.children.Add(newAbilityNode);
                                    }
                                }
                            }
                        }
                    }

                    // The heal summoner power is offered when it is ready and health is below 70%.
                    // At 40% health it scores (1 - 0.4) * 30 = 18.
                    if (thisUnitState.SummonersPowerReadiness <= state.time && thisUnit.summonersPower != null && 
                        thisUnit.summonersPower.GetName().Equals("SP_Heal"))
                    {
                        Single healthFactor = thisUnitState.Helth*1f/thisUnit.states.maxHealth;
                        if (healthFactor < 0.7) {
                            StrategyAttackByHumanInput healSummonersPowerStrategy = BuildAttackStrategy();
                            healSummonersPowerStrategy.AddSummonersPowerSelf();
                            ScenarioTreeNodeFake healSummonersPowerNode = new ScenarioTreeNodeFake(healSummonersPowerStrategy);
                            healSummonersPowerNode.estimation = (1f - healthFactor)*30f;
                            node.children.Add(healSummonersPowerNode);
                        }
                    }

                    // Move candidates form a 5x5 grid of offsets from -4 to 4 in steps of 2 around
                    // this unit, and points the map has no node for are skipped.
                    for (Int32 i = -2; i <= 2; i++)
                    for (Int32 j = -2; j <= 2; j++) {
                        Vector2D direction = new Vector2D(i*2, j*2);
                        Vector2D nextPos = thisUnitState.Position + direction;

                        if (thisUnit.map.NodeForPoint(nextPos) == null) continue;
                        
                        StrategyMoveTo moveStrategy = new StrategyMoveTo(new StrategyMoveTo.DataSource()
                        {
                            Destination = nextPos
                        }, aiStrategyContext);
                        moveStrategy.SetRecalcPathDelayMs(1000);
                        ScenarioTreeNodeFake moveNode = new ScenarioTreeNodeFake(moveStrategy);
                        // A plain move scores -1 and can never win on its own, because
                        // GetBestBranch needs a score above 0. It wins only when threat terms lift
                        // it.
                        moveNode.estimation = -1f;

                        if (aggroUnits > 0 || patrolAggroUnits > 0) {
                            direction.Normalize();
                            // Moving away from aggroed units raises the score. With one aggro unit
                            // along +x, the offset (-2, 0) scores -1 + 100 = 99 and (2, 0) scores
                            // -101.
                            moveNode.estimation -= aggroUnits*100*Vector2D.Dot(direction, aggroUnitsDirection);

                            // Moves toward nextVictim lose 100 times the positive dot, and moves
                            // away from it get no bonus. This term is applied only when an aggroed
                            // or patrolling unit is also present.
                            if (nextVictim != null) {
                                Single nextPosPriority = Vector2D.Dot(direction, nextVictimDirection);
                                if (nextPosPriority > 0) {
                                    moveNode.estimation -= 100f*Vector2D.Dot(direction, nextVictimDirection);
                                }
                            }
                            
                            // Patrol units aggroed on this unit push the move score with a much
                            // smaller weight of 4 per unit.
                            moveNode.estimation -= patrolAggroUnits*4*Vector2D.Dot(direction, patrolAggroUnitsDirection);
                        }

                        node.children.Add(moveNode);
                    }
                }

                /// <summary>
                /// Builds an attack on the current targetIndex through slot 0. Callers then add an
                /// ability or summoner power to it, or use it as is.
                /// </summary>
                private StrategyAttackByHumanInput BuildAttackStrategy() {
                    StrategyAttackByHumanInput result = new StrategyAttackByHumanInput(new StrategyMoveToUnit.DataSource()
                    {
                        TargetIndex = targetIndex
                    }, aiStrategyContext);
                    result.SetAttackSlotId(0);
                    return result;
                }

                /// <summary>
                /// A chosen strategy paired with the time from which Tick may make it active.
                /// </summary>
                private struct TacticalStrategyTask
                {
                    public readonly IEngineStrategy strategy;
                    public readonly Int32 timeFrom;

                    public TacticalStrategyTask(IEngineStrategy strategy, Int32 timeFrom)
                    {
                        this.strategy = strategy;
                        this.timeFrom = timeFrom;
                    }
                }

                /// <summary>
                /// Tree node holding one candidate strategy and its score. Only the root has
                /// children, since GrowScenarioNode adds a single level.
                /// </summary>
                private class ScenarioTreeNodeFake {
                    public readonly IEngineStrategy selfStrategy;
                    public Single estimation;
                    public readonly List<ScenarioTreeNodeFake> children = new List<ScenarioTreeNodeFake>();

                    public ScenarioTreeNodeFake(IEngineStrategy selfStrategy) {
                        this.selfStrategy = selfStrategy;
                    }
                    
                    /// <summary>
                    /// Returns the child with the highest score above 0, or null when none has one.
                    /// On a tie the earlier child is kept.
                    /// </summary>
                    public ScenarioTreeNodeFake GetBestBranch() {
                        ScenarioTreeNodeFake bestBranch = null;
                        Single bestEstimation = 0f;
                        for (Int32 i = 0; i < children.Count; i++)
                        {
                            ScenarioTreeNodeFake branch = children[i];
                            Single branchEstimation = branch.estimation;
                            if (branchEstimation > bestEstimation)
                            {
                                bestBranch = branch;
                                bestEstimation = branchEstimation;
                            }
                        }
                        return bestBranch;
                    }
                }
            }

            /// <summary>
            /// Adds a prediction strategy that takes over when a visible enemy is within 9 units,
            /// and otherwise behaves like the base fight.
            /// </summary>
            protected class StrategyTacticalFightSmart : StrategyTacticalFight {
                private readonly StrategyTacticalFightPrediction strategyPrediction;
                
                public StrategyTacticalFightSmart(AiStrategyContext aiStrategyContext, AiConfiguration config) : base(aiStrategyContext, config) {
                    strategyPrediction = new StrategyTacticalFightPrediction(aiStrategyContext);
                }

                /// <summary>
                /// Overrides the base Actualize, so this version also runs when called through
                /// the base type or the interface.
                /// </summary>
                public override void Actualize(Actualizer actualizer) {
                    base.Actualize(actualizer);
                    strategyPrediction.Actualize(actualizer);
                }

                public override void OnNewTick(Int32 selfIndex, World world, StateWorld state)
                {
                    base.OnNewTick(selfIndex, world, state);
                    strategyPrediction.OnNewTick(selfIndex, world, state);
                }
                
                /// <summary>
                /// Estimates with the prediction strategy only when an enemy is close, and
                /// otherwise returns -100000. It uses the same nearest-enemy test as Tick.
                /// </summary>
                public Single PrepareAndCalcEstimation(Int32 selfIndex, World world, StateWorld state, Int32 dt) {
                    Unit thisUnit = world.GetUnit(selfIndex);
                    StateUnit thisUnitState = state.GetUnit(selfIndex);

                    Single distanceToClosestEnemy2 = Single.MaxValue;
                    // This scan covers indices from unitsIndexByType[2] up to, but not including,
                    // unitsIndexByType[3]. That is not the range the base GrowScenarioNode scans.
                    Int32 firstUnitIndex = world.unitsIndexByType[2];
                    Int32 lastHeroIndex = world.unitsIndexByType[3];

                    for (Int32 i = firstUnitIndex; i < lastHeroIndex; i++) {
                        Unit unit = world.GetUnit(i);
                        StateUnit unitState = state.GetUnit(i);

                        if (unit.IsInTeam(thisUnit) || !unitState.IsAlive() || !unitState.IsVisible(thisUnit.team.id))
                            continue;

                        Single dist = (unitState.Position - thisUnitState.Position).Magnitude2();
                        if (dist < distanceToClosestEnemy2)
                            distanceToClosestEnemy2 = dist;
                    }

                    // 81 is the square of 9, since the distances here are squared magnitudes.
                    if (distanceToClosestEnemy2 <=
                        81f) // expanding tree takes borough 1000+ operations, so it's suitable only when there is a real danger
                        return strategyPrediction.PrepareAndCalcEstimation(selfIndex, world, state, dt);
                    else return -100000f;
                }
                
                /// <summary>
                /// Chooses between the prediction strategy and the base tick on every call. While
                /// an enemy is close, the base memory, queue and target are not updated.
                /// </summary>
                public override Boolean Tick(CommandQueue commandQueue, Int32 selfIndex, World world, StateWorld state, Int32 dt) {
                    if (dt <= 0)
                        return true;

                    Unit thisUnit = world.GetUnit(selfIndex);
                    StateUnit thisUnitState = state.GetUnit(selfIndex);

                    Single distanceToClosestEnemy2 = Single.MaxValue;
                    Int32 firstUnitIndex = world.unitsIndexByType[2];
                    Int32 lastHeroIndex = world.unitsIndexByType[3];

                    for (Int32 i = firstUnitIndex; i < lastHeroIndex; i++) {
                        Unit unit = world.GetUnit(i);
                        StateUnit unitState = state.GetUnit(i);

                        if (unit.IsInTeam(thisUnit) || !unitState.IsAlive() || !unitState.IsVisible(thisUnit.team.id))
                            continue;

                        Single dist = (unitState.Position - thisUnitState.Position).Magnitude2();
                        if (dist < distanceToClosestEnemy2)
                            distanceToClosestEnemy2 = dist;
                    }

                    if (distanceToClosestEnemy2 <= 81f) // expanding tree takes borough 1000+ operations, so it's suitable only when there is a real danger
                        return strategyPrediction.Tick(commandQueue, selfIndex, world, state, dt);
                    else return base.Tick(commandQueue, selfIndex, world, state, dt);
                }
            }
            /// <summary>
            /// A bot that builds a TestStrategy for its unit, using a given AI configuration.
            /// </summary>
            protected class StrategyTestAiBot : StrategyBaseBot {
                private readonly AiConfiguration aiConfig;

                public StrategyTestAiBot(Resources aiResources, BattleTopology.PlayerRole owner, IUnitImpl unitImpl, AiConfiguration aiConfig) : base(aiResources, owner, unitImpl)
                {
                    // A null configuration falls back to AiConfiguration.NormalConfig().
                    this.aiConfig = aiConfig ?? AiConfiguration.NormalConfig();
                }

                /// <summary>
                /// selfIndex and aiResources come from the base bot, and the strategy shares the
                /// bot's aiStrategyContext.
                /// </summary>
                protected override IEngineStrategy BuildStrategy(World world, StateWorld state, GameConstants gConstants)
                {
                    return new TestStrategy(selfIndex, world, state, gConstants, aiResources.aiStrategyContext, aiConfig);
                }
            }

            protected partial class TestStrategy : IEngineStrategy {
                /// <summary>
                /// Squared form of a 5-unit range, matching the squared magnitudes used throughout
                /// this file.
                /// </summary>
                private const Single MaxSafeRange2 = 5f*5f;
                private const Int32 RecalcFearDelay = 250;
                private const Int32 EnemyLaneAbsenceDelay = 30000;
                private const Int32 SwitchForesterDelay = 15000;
                private readonly StrategyForester foresterStrategy;

                private readonly StrategyMoveByPvpLine moveByPvpLine;
                private readonly StrategyTacticalFight tacticalFight;
                private readonly StrategyMoveTo moveStrategy;

                private readonly Dictionary<UnitDesc, Int32> foresterPriorities;

                private Boolean foresterFear;

                private readonly PoolManager poolManager;

                private Int32 nextRecalcFearTime;
                private Single actualFear;
                private Single forefrontFear;
                private Single shelterFear;
                private Int32 nextForesterCheck;
                private Boolean needForester;
                private readonly AiConfiguration config;
                private readonly AiStrategyContext aiStrategyContext;
                private StrategyPhase lastPhase;
            }
        }
    }
}
