/*
 * Holds the AI strategies that steer battle units and pick who they attack. Movement is built as a
 * chain of subclasses. Each TickInner sets part of a shared DataSource (target index, destination,
 * route point) and then calls its base, ending in StrategyRunToPoint, which pushes one move
 * command. StrategyBase first gives its event sub-strategies the tick, and the first one that
 * returns true ends it. Actualize carries stored unit indexes over to a new world through
 * Actualizer. StrategyAgro turns each tick's damage events into per-attacker SOS signals kept in
 * SosSignals.
 */
using System;
using System.Collections.Generic;

namespace Shared.Battle {

    public abstract partial class Common {
        protected partial class Ai {
            protected partial class Actualizer {
                /// <summary>
                /// Maps a unit index from the previous world to the current one. A negative index
                /// stays -1. With indexesMap set, the result is a direct table lookup. Otherwise
                /// the unit's id is read from oldWorld and looked up again in world. Callers treat
                /// a negative result as the unit being gone.
                /// </summary>
                public int ActualizeIndex(int oldIndex) {
                    if (oldIndex < 0) {
                        return -1;
                    }
                    if (indexesMap != null) {
                        return indexesMap[oldIndex];
                    }
                    return world.GetUnitIndexById(oldWorld.GetUnit(oldIndex).id);
                }
            }

            /// <summary>
            /// Attacks data.TargetIndex with ability slot attackSlotId while the target is in
            /// reach. Otherwise it falls back to StrategyMoveToUnit to close the distance, but only
            /// if canMove allows it.
            /// </summary>
            protected class StrategyAttackUnit : StrategyMoveToUnit {
                /// <summary>
                /// Slot id passed both to GetActiveSlot, to read readiness, and to
                /// PushCommandAbility, to fire.
                /// </summary>
                protected int attackSlotId;
                /// <summary>
                /// When false, a target out of range makes TickInner return false instead of
                /// chasing it.
                /// </summary>
                private bool  canMove    = true;

                public StrategyAttackUnit(StrategyMoveToUnit.DataSource data,
                    AiStrategyContext aiStrategyContext) : base(data, aiStrategyContext) {
                }

                /// <summary>
                /// Reach measured from the target's edge, because TickInner adds the target's size
                /// before comparing.
                /// </summary>
                public float AttackRange { get; set; }

                public void SetAttackSlotId(int attackSlotId) {
                    this.attackSlotId = attackSlotId;
                }

                public void SetCanMove(bool canMove) {
                    this.canMove = canMove;
                }

                protected override bool TickInner(CommandQueue commandQueue, int selfIndex, World world, 
                    StateWorld state, int dt) {
                    // With no time to spend, the tick is reported as handled and no command is
                    // issued.
                    if (dt <= 0) {
                        return true;
                    }
                    StateUnit selfState = state.GetUnit(selfIndex);
                    // A unit still busy from an earlier action waits but keeps the tick, so
                    // nothing else gets to issue a command for it.
                    if (selfState.BusyToTime > state.time) {
                        return true;
                    }
                    int targerIndex = data.TargetIndex;
                    Unit targetUnit = world.GetUnit(targerIndex);
                    StateUnit targetState = state.GetUnit(targerIndex);
                    // Range and distance are both compared squared, which avoids a square root.
                    // For example, AttackRange 2 and target size 0.5 give range2 6.25, so a target
                    // 2.4 away (5.76 squared) is in range.
                    float   range2 = AttackRange + targetUnit.states.size;
                    range2 *= range2;
                    if (range2 >= (targetState.Position - selfState.Position).Magnitude2()) {                                    
                        Unit selfUnit = world.GetUnit(selfIndex);
                        // readiness is the state time from which the slot can fire again.
                        StateSlot abilityState = selfState.GetSlotState(selfUnit.GetActiveSlot(attackSlotId), state.time);                    
                        // A slot on cooldown still returns true below, so the unit holds position
                        // in range rather than stepping closer.
                        if (state.time >= abilityState.readiness) {
                            commandQueue.PushCommandAbility(selfIndex,
                                attackSlotId,
                                new AbilityTarget(targerIndex, targetState.Position));
                        }
                        return true;                               
                    }
                    // The unit is out of range and not allowed to move, so the tick is handed back
                    // unclaimed.
                    if (!canMove) {
                        return false;
                    }
                    // Out of range: StrategyMoveToUnit walks toward the target and can stop early
                    // once inside its follow range.
                    return base.TickInner(commandQueue, selfIndex, world, state, dt);
                }
            }

            /// <summary>
            /// Base of the composable strategies. eventStrategies get every call before this
            /// strategy's own TickInner.
            /// </summary>
            protected abstract class StrategyBase : IEngineStrategy {
                /// <summary>
                /// Checked in list order on each Tick, and the first one returning true stops the
                /// rest and skips TickInner. OnNewTick and Actualize are forwarded to every entry.
                /// </summary>
                public readonly List<IEngineStrategy> eventStrategies = new List<IEngineStrategy>();

                protected StrategyBase() {
                }

                public virtual void OnNewTick(int selfIndex, World world, StateWorld state) {
                    for (int i = 0; i < eventStrategies.Count; i++) {
                        eventStrategies[i].OnNewTick(selfIndex, world, state);
                    }
                }

                /// <summary>
                /// Returns true when some event strategy or TickInner claimed the tick, and false
                /// when none did.
                /// </summary>
                public bool Tick(CommandQueue commandQueue, int selfIndex, World world, 
                    StateWorld state, int dt) {
                    for (int i = 0; i < eventStrategies.Count; i++) {
                        if (eventStrategies[i].Tick(commandQueue, selfIndex, world, state, dt)) {
                            return true;
                        }
                    }
                    return TickInner(commandQueue, selfIndex, world, state, dt);
                }

                /// <summary>
                /// Overrides call this first and then remap their own stored indexes, so nested
                /// strategies stay in step with the new world.
                /// </summary>
                public virtual void Actualize(Actualizer actualizer) {
                    for (int i = 0; i < eventStrategies.Count; i++) {
                        eventStrategies[i].Actualize(actualizer);
                    }
                }

                /// <summary>
                /// Subclass logic for one tick of length dt. By the convention below, true means
                /// the tick was used (a command was pushed, or the unit is waiting) and false means
                /// there is nothing to do.
                /// </summary>
                protected abstract bool TickInner(CommandQueue commandQueue, int selfIndex,
                    World world, StateWorld state, int dt);
            }

            /// <summary>
            /// No-op strategy. Tick returns false, so it never claims a tick.
            /// </summary>
            protected class StrategyEmpty : IEngineStrategy {
                public StrategyEmpty() {
                }

                #region IEngineStrategy Members

                public void OnNewTick(int selfIndex, World world, StateWorld state) {
                }

                public bool Tick(CommandQueue commandQueue, int selfIndex, World world, 
                    StateWorld state, int dt) {
                    return false;
                }

                public void Actualize(Actualizer actualizer) {
                }

                #endregion
            }

            /// <summary>
            /// Walks a list of waypoints by writing the current one into data.Destination, and
            /// StrategyMoveTo finds the path to it.
            /// </summary>
            protected class StrategyMoveByWayPoints : StrategyMoveTo {
                private Vector2D[] wayPoints;
                /// <summary>
                /// When true, stepping past the last waypoint wraps to index 0. Otherwise the last
                /// point stays as the destination.
                /// </summary>
                private bool       looped   = false;
                /// <summary>
                /// Index of the waypoint currently used as the destination.
                /// </summary>
                private int        wpIndex  = 0;
                /// <summary>
                /// Arrival radius: a waypoint counts as reached once the unit is within this
                /// distance of it.
                /// </summary>
                private float      wpSize   = 0.01f;

                public StrategyMoveByWayPoints(StrategyMoveTo.DataSource data,
                    AiStrategyContext aiStrategyContext) : base(data, aiStrategyContext) {}

                /// <summary>
                /// Clamped to at least EPS, so the arrival radius is never tighter than the
                /// tolerance StrategyRunByRoute uses for its own points.
                /// </summary>
                public void SetWpSize(float wpSize) {
                    this.wpSize = Math.Max(wpSize, EPS);
                }

                /// <summary>
                /// The array is kept by reference, and wpIndex must be a valid index into it. A
                /// null array leaves data.Destination as it was. Otherwise the destination switches
                /// at once, before the next tick.
                /// </summary>
                public void SetWayPoints(Vector2D[] wayPoints, bool looped, int wpIndex) {
                    this.wayPoints = wayPoints;
                    this.looped = looped;
                    this.wpIndex = wpIndex;
                    if (wayPoints != null) {
                        data.Destination = wayPoints[wpIndex];
                    }
                }
                
                /// <summary>
                /// Returns the waypoint before the current one. At index 0, or without waypoints,
                /// it returns the current destination; it does not wrap to the last point, even on
                /// a looped path.
                /// </summary>
                public Vector2D GetPrevPoint() {
                    if (wayPoints == null || wpIndex < 1) {
                        return data.Destination;
                    }
                    return wayPoints[wpIndex - 1];
                }

                protected override bool TickInner(CommandQueue commandQueue, int selfIndex, World world, 
                    StateWorld state, int dt) {
                    if (dt <= 0) {
                        return true;
                    }
                    StateUnit selfState = state.GetUnit(selfIndex);
                    if (selfState.BusyToTime > state.time) {
                        return true;
                    }
                    if (wayPoints != null) {
                        // Steps past every waypoint the unit is already standing on in one tick.
                        // In a non-looped path the loop stops at the last point; a looped path
                        // wraps to 0. If every point of a looped path lies within wpSize of the
                        // unit, this loop stops after one full pass.
                        int steps = 0;
                        while (steps++ < wayPoints.Length && Vector2D.NearEquals(selfState.Position, wayPoints[wpIndex], wpSize)) {
                            int next = wpIndex + 1;
                            if (next == wayPoints.Length) {
                                if (!looped) {
                                    break;
                                }
                                next = 0;
                            }
                            wpIndex = next;
                        }
                        // Re-sent every tick even if unchanged, so the destination cannot drift
                        // from the waypoint list.
                        data.Destination = wayPoints[wpIndex];
                    }
                    return base.TickInner(commandQueue, selfIndex, world, state, dt);
                }
            }

            /// <summary>
            /// Moves to data.Destination. It plans a path on the unit's map and hands it to
            /// StrategyRunByRoute, replanning on a timer or when the destination changes.
            /// </summary>
            protected class StrategyMoveTo : StrategyRunByRoute {
                /// <summary>
                /// Same object the base classes received, exposed here with the derived type so
                /// Destination is reachable.
                /// </summary>
                public readonly DataSource data;
                /// <summary>
                /// Minimum gap between replans. At the default of 0, nextPathCalcTime equals the
                /// last plan time, so every later tick replans.
                /// </summary>
                private int                 recalcPathDelayMs;
                /// <summary>
                /// Starts at 0, so the first tick with a non-negative state time plans a path; with
                /// no route yet, CheckOnRoute fails too.
                /// </summary>
                private int                 nextPathCalcTime;

                public StrategyMoveTo(DataSource data, AiStrategyContext aiStrategyContext) : base (data, aiStrategyContext) {
                    this.data = data;
                }

                public void SetRecalcPathDelayMs(int delay) {
                    this.recalcPathDelayMs = delay;
                }

                protected override bool TickInner(CommandQueue commandQueue, int selfIndex, World world, 
                    StateWorld state, int dt) {
                    if (dt <= 0) {
                        return true;
                    }        
                    StateUnit selfState = state.GetUnit(selfIndex);
                    if (selfState.BusyToTime > state.time) {
                        return true;
                    }
                    // Replans when the stored route does not end at the current destination (for
                    // example after StrategyMoveToUnit moved it) or the delay ran out. With a
                    // delay of 500 and a plan at time 1000, the next timed replan comes at time
                    // 1500 or later.
                    if (!CheckOnRoute(selfState.Position, data.Destination) || nextPathCalcTime <= state.time) {
                        Unit    selfUnit = world.GetUnit(selfIndex);
                        Vector2D[] route = selfUnit.map.FindPath(selfState.Position, data.Destination);
                        if (route == null) {
                            // No path found: the unit heads straight for the destination, which
                            // keeps the two-point shape SetRoute and CheckOnRoute expect.
                            route = new[] { selfState.Position, data.Destination };
                        }
                        nextPathCalcTime = state.time + recalcPathDelayMs;
                        // Index 0 of a route is the unit's own position, so walking starts at the
                        // point after it.
                        SetRoute(route, 1);
                    }
                    return base.TickInner(commandQueue, selfIndex, world, state, dt);
                }

                /// <summary>
                /// Adds Destination on top of the Point that StrategyRunToPoint steers toward.
                /// Point is rewritten per route step, while Destination stays fixed until changed.
                /// </summary>
                public new class DataSource : StrategyRunToPoint.DataSource {
                    public DataSource() {
                    }

                    public Vector2D Destination { get; set; }
                }
            }

            /// <summary>
            /// Follows the unit at data.TargetIndex by moving data.Destination to it, and stops
            /// once within follow range.
            /// </summary>
            protected class StrategyMoveToUnit : StrategyMoveTo {
                public readonly DataSource data;
                /// <summary>
                /// Squared follow range, used both as how far the target may drift before the
                /// destination moves and as the stop distance. At the default 0, the destination
                /// tracks every move and the unit never stops for range.
                /// </summary>
                private float folowRange2;

                public StrategyMoveToUnit(DataSource data, AiStrategyContext aiStrategyContext) : base (data, aiStrategyContext) {
                    this.data = data;
                }

                public void SetFolowRange(float folowRange) {
                    this.folowRange2 = folowRange * folowRange;
                }

                public override void Actualize(Actualizer actualizer) {
                    base.Actualize(actualizer);
                    // The target index refers to the old world's unit list and must be remapped,
                    // or the unit would follow whichever unit now holds that slot.
                    data.TargetIndex = actualizer.ActualizeIndex(data.TargetIndex);
                }

                protected override bool TickInner(CommandQueue commandQueue, int selfIndex, World world,
                    StateWorld state, int dt) {                    
                    if (dt <= 0) {
                        return true;
                    }
                    if (data.TargetIndex < 0) {
                        // No target: nothing to follow, so the tick is not claimed.
                        return false;
                    }
                    StateUnit selfState = state.GetUnit(selfIndex);
                    if (selfState.BusyToTime > state.time) {
                        return true;
                    }
                    StateUnit targetState = state.GetUnit(data.TargetIndex);
                    Vector2D  targetPos = targetState.Position;
                    // The destination moves only when the target has drifted past the follow range
                    // from it. This matters because every change of Destination makes CheckOnRoute
                    // fail and forces a replan. With range 3 (9 squared), a drift of 2 keeps the
                    // old destination and a drift of 4 resets it.
                    if ((targetState.Position - data.Destination).Magnitude2() > folowRange2) {
                        data.Destination = targetState.Position;
                    }                    
                    // Close enough: returns false so another strategy can act. It compares against
                    // the target's live position, not the possibly older destination.
                    if ((targetPos - selfState.Position).Magnitude2() < folowRange2) {
                        return false;
                    }
                    return base.TickInner(commandQueue, selfIndex, world, state, dt);
                }

                public new class DataSource : StrategyMoveTo.DataSource {
                    public DataSource() {
                    }

                    public int TargetIndex { get; set; }
                }
            }

            /// <summary>
            /// Follow variant whose target is looked up each tick by unit tag through
            /// SourceUnitTag.
            /// </summary>
            protected class StrategyMoveToUnitTag : StrategyMoveToUnit {
                public readonly SourceUnitTag tagUnitSource;

                public StrategyMoveToUnitTag(SourceUnitTag tagUnitSource, StrategyMoveToUnit.DataSource data,
                    AiStrategyContext aiStrategyContext) : base(data, aiStrategyContext) {
                    this.tagUnitSource = tagUnitSource;
                }

                public override void Actualize(Actualizer actualizer) {
                    base.Actualize(actualizer);
                    tagUnitSource.Actualize(actualizer);
                }

                protected override bool TickInner(CommandQueue commandQueue, int selfIndex, World world, 
                    StateWorld state, int dt) {
                    // Overwrites the target every tick. When no tagged unit exists this is -1, and
                    // StrategyMoveToUnit then returns false.
                    data.TargetIndex = tagUnitSource.Tick(world, state);
                    return base.TickInner(commandQueue, selfIndex, world, state, dt);
                }
            }

            /// <summary>
            /// Finds a living unit whose tag matches one of a comma-separated list, and keeps that
            /// unit while it stays valid.
            /// </summary>
            protected class SourceUnitTag {
                /// <summary>
                /// A tag ending with this suffix matches only units whose IsControlled() is true.
                /// </summary>
                private const string ControlledSuffix = "(controlled)";
                private readonly string[] tags;

                /// <summary>
                /// Records that the cached unit was found through a controlled tag, so Tick keeps
                /// checking that it is still controlled.
                /// </summary>
                private bool controlledTagUnit;
                /// <summary>
                /// Cached index of the current match, or -1 when there is none. It is remapped in
                /// Actualize like any stored index.
                /// </summary>
                private int tagUnitIndex        = -1;

                public SourceUnitTag(string tags) {
                    // Split on commas only. Spaces are not trimmed, so "a, b" gives the second tag
                    // " b", leading space included.
                    this.tags = tags.Split(',');
                }

                public void Actualize(Actualizer actualizer) {
                    tagUnitIndex = actualizer.ActualizeIndex(tagUnitIndex);
                }

                /// <summary>
                /// Keeps the cached unit while it is alive (and controlled, when it was picked that
                /// way). Otherwise it searches tags in list order and units in index order, so an
                /// earlier tag wins over a later one. Returns -1 when nothing matches.
                /// </summary>
                public int Tick(World world, StateWorld state) {
                    if (tagUnitIndex >= 0) {
                        StateUnit    tagUnit = state.GetUnit(tagUnitIndex);
                        if (!tagUnit.IsAlive() || (controlledTagUnit && !world.GetUnit(tagUnitIndex).IsControlled())) {
                            tagUnitIndex = -1;
                        }
                    }
                    if (tagUnitIndex < 0 && tags != null && tags.Length > 0) {
                        for (int i = 0; i < tags.Length; i++) {
                            string tag = tags[i];
                            // For example, "guard(controlled)" becomes the tag "guard" and
                            // restricts matches to controlled units.
                            bool controlled = tag.EndsWith(ControlledSuffix);
                            if (controlled) {
                                tag = tag.Substring(0, tag.Length - ControlledSuffix.Length);
                            }
                            for (int j = 0; j < world.GetUnitsCount(); j++) {
                                if (!state.GetUnit(j).IsAlive()) {
                                    continue;
                                }
                                if (controlled && !world.GetUnit(j).IsControlled()) {
                                    continue;
                                }
                                // string.Equals is an exact, case-sensitive comparison, and a unit
                                // with a null tag never matches.
                                if (tag.Equals(world.GetUnit(j).tag)) {
                                    tagUnitIndex = j;
                                    controlledTagUnit = controlled;
                                    return j;
                                }
                            }
                        } 
                    }
                    return tagUnitIndex;
                }
            }
            
            /// <summary>
            /// Steps through a route array and puts its current point into data.Point, so
            /// StrategyRunToPoint moves toward one route point at a time.
            /// </summary>
            protected class StrategyRunByRoute : StrategyRunToPoint {
                Vector2D[]       route;
                /// <summary>
                /// Index of the route point being walked to. StrategyMoveTo sets it to 1 with each
                /// new route.
                /// </summary>
                int rIndex;

                public StrategyRunByRoute(StrategyRunToPoint.DataSource data, AiStrategyContext aiStrategyContext) : base (data, aiStrategyContext) {}

                /// <summary>
                /// rIndex must be a valid index into route. TickInner reads route[rIndex] without
                /// checking.
                /// </summary>
                protected void SetRoute(Vector2D[] route, int rIndex) {
                    this.route = route;
                    this.rIndex = rIndex;
                }

                /// <summary>
                /// Expects SetRoute to have been called. StrategyMoveTo always does so before
                /// calling this on a first tick.
                /// </summary>
                protected override bool TickInner(CommandQueue commandQueue, int selfIndex, World world, 
                    StateWorld state, int dt) {                    
                    StateUnit selfState = state.GetUnit(selfIndex);
                    data.Point = route[rIndex];
                    // Skips every point the unit already stands on within EPS. Standing on the
                    // last point means the route is done, and false is returned without moving.
                    while (Vector2D.NearEquals(selfState.Position, data.Point, EPS)) {
                        if (rIndex + 1 == route.Length) {
                            return false;
                        }
                        data.Point = route[++rIndex];
                    }
                    return base.TickInner(commandQueue, selfIndex, world, state, dt);
                }

                /// <summary>
                /// Sums the segment lengths. A null or empty route gives float.MaxValue so it ranks
                /// as worst when routes are compared, and one point gives 0. For example, (0,0),
                /// (3,4), (3,10) gives 5 + 6 = 11.
                /// </summary>
                public static float GetRouteLength(Vector2D[] route) {
                    if (route == null || route.Length == 0) {
                        return float.MaxValue;
                    }
                    float result = 0;
                    Vector2D prev = route[0];
                    for (int i = 1; i < route.Length; i++) {
                        result += (route[i] - prev).Magnitude();
                        prev = route[i];
                    }
                    return result;
                }       

                /// <summary>
                /// A stored route counts as current when it has at least two points, rIndex is
                /// inside it, and its last point equals the requested destination within EPS.
                /// </summary>
                protected bool CheckOnRoute(Vector2D pos, Vector2D destination) {
                    if (route == null || route.Length < 2 || rIndex < 1 || rIndex >= route.Length) {
                        return false;
                    }
                    if (!Vector2D.NearEquals(destination, route[route.Length - 1], EPS)) {
                        return false;
                    }
                    return true;
                }

                private bool OnSegment(Vector2D pos, Vector2D start, Vector2D end) {
                    Vector2D toStart = start - pos;
                    Vector2D toEnd = end - pos;

                    float dot = Vector2D.Dot(toStart, toEnd);
                    if (dot > 0) {
                        return false;
                    }

                    float segLen = (end - start).Magnitude2();
                    segLen *= EPS2;
                    float cross = Vector2D.Cross(toStart, toEnd);
                    return cross * cross < segLen;
                }
            }

            /// <summary>
            /// Issues one move command per tick toward data.Point. It steps speed*dt when the point
            /// is farther than that, or lands exactly on it with a shortened dt. Before moving it
            /// can steer around nearby units of its own type.
            /// </summary>
            protected class StrategyRunToPoint : StrategyBase {
                /// <summary>
                /// Provides colisionContext, which strategies use to record and check avoidance
                /// sides.
                /// </summary>
                public readonly AiStrategyContext aiStrategyContext;
                public readonly DataSource        data;
                public bool                       avoidUnitsCollision = true;
                /// <summary>
                /// Scales the summed unit sizes used as the avoidance radius, where 1 means the
                /// units just touch.
                /// </summary>
                public float                      collisionRadiusScale = 1;
                /// <summary>
                /// Side chosen for passing obstacles; true takes the perpendicular (-y, x) in the
                /// contact case.
                /// </summary>
                private bool                      lastSide;
                /// <summary>
                /// Earliest time the side may flip during continuous avoidance.
                /// </summary>
                private int                       nextSideTime;
                /// <summary>
                /// Time when the avoidance memory lapses. After it, the side is chosen again from
                /// geometry.
                /// </summary>
                private int                       sideDropTime;

                /// <summary>
                /// Units of state.time a chosen side is held before it may flip during continuous
                /// avoidance.
                /// </summary>
                private const int                 sideChangeDelay = 3000;
                /// <summary>
                /// Units of state.time after the last avoided unit before the chosen side is
                /// forgotten.
                /// </summary>
                private const int                 sideDropDelay   = 700;

                public StrategyRunToPoint(DataSource data, AiStrategyContext aiStrategyContext) {
                    this.data = data;
                    this.aiStrategyContext = aiStrategyContext;
                }

                protected override bool TickInner(CommandQueue commandQueue, int selfIndex, World world, 
                    StateWorld state, int dt) {                    
                    StateUnit selfState = state.GetUnit(selfIndex);
                    Unit      selfUnit = world.GetUnit(selfIndex);
                    float     walkDist = selfState.Speed * dt;
                    Vector2D  delta = data.Point - selfState.Position;
                    float     lenAll = delta.Magnitude();
                    // Only a full step needs avoidance. The final short step lands on the point
                    // directly.
                    if (lenAll > walkDist) {
                        if (avoidUnitsCollision) {
                            Vector2D moveVec = delta;
                            float    multiplier = 4;
                            // unitsIndexByType holds contiguous index ranges per unit type, so
                            // only units of this unit's own type, in [type] up to [type + 1], are
                            // checked.
                            int      from = world.unitsIndexByType[(int)selfUnit.unitType];
                            int      to = world.unitsIndexByType[(int)selfUnit.unitType + 1];
                            for (int i = from; i < to; i++) {
                                Unit      unit = world.GetUnit(i);
                                StateUnit unitState = state.GetUnit(i);
                                // Skips self, dead units and units this unit's team cannot see.
                                if (i == selfIndex || !unitState.IsAlive() || !unitState.IsVisible(selfUnit.team.id)) {
                                    continue;
                                }
                                Vector2D otherPos = unitState.Position - selfState.Position;
                                // Skips units behind or exactly beside the start, relative to the
                                // desired direction.
                                if (Vector2D.Dot(otherPos, moveVec) < EPS) {
                                    continue;
                                }
                                // moveVec has length lenAll, so the cross product equals the
                                // perpendicular distance times lenAll. Comparing it with sumRadius
                                // * lenAll checks whether the path passes within sumRadius without
                                // dividing. For example, with sumRadius 1 and lenAll 10, a unit
                                // 0.5 off the line gives 5, which is under 10.
                                float sumRadius = collisionRadiusScale * (unit.states.size + selfUnit.states.size);
                                float maxDist = sumRadius * lenAll;
                                float dist = Vector2D.Cross(otherPos, moveVec);
                                if (dist >= maxDist || dist <= -maxDist) {
                                    continue;
                                }
                                float radiusCapt2 = sumRadius * sumRadius;
                                float distCapt2 = otherPos.Magnitude2();
                                // A multiplier of 4 on the squared radius means only units closer
                                // than twice sumRadius are avoided.
                                if (distCapt2 >= radiusCapt2 * multiplier) {
                                    continue;
                                }

                                // After a quiet gap the side is taken from which side of the path
                                // the unit lies on. Inside an avoidance stretch it is kept,
                                // flipping only after sideChangeDelay.
                                if (state.time >= sideDropTime) {
                                    lastSide = Vector2D.Cross(otherPos, moveVec) > 0;
                                    nextSideTime = state.time + sideChangeDelay;
                                } else if (state.time >= nextSideTime) {
                                    lastSide = !lastSide;
                                    nextSideTime = state.time + sideChangeDelay;
                                }
                                // Each avoided unit extends the memory, so the side stays stable
                                // while obstacles keep appearing.
                                sideDropTime = state.time + sideDropDelay;
                                // The shared context can veto this side for the pair, and the side
                                // is then reversed before being recorded with PutAvoidance.
                                if (aiStrategyContext.colisionContext.IsProblemAvoidanceSide(selfIndex, i, lastSide)) {
                                    lastSide = !lastSide;
                                }
                                aiStrategyContext.colisionContext.PutAvoidance(selfIndex, i, lastSide);
                                // Touching or overlapping: head at a right angle to the direction
                                // of the other unit, turning to the chosen side.
                                if (distCapt2 < radiusCapt2 + EPS) {
                                    if (lastSide) {
                                        otherPos = new Vector2D(-otherPos.y, otherPos.x);
                                    } else
                                        otherPos = new Vector2D(otherPos.y, -otherPos.x);
                                } else {
                                    // With distance d and radius R, midCapt is (4R² − d²) / (3R)
                                    // and rotateVec's angle falls from 90° at d = R to 0° at d =
                                    // 2R. At R = 1 and d = 1.5, midCapt ≈ 0.583 and catMidCapt ≈
                                    // 1.382, about 23°. Since d > R here, midCapt stays below d
                                    // and the square root is real.
                                    float midCapt = (multiplier * radiusCapt2 - distCapt2) / (multiplier * sumRadius - sumRadius);
                                    float catMidCapt = (float)Math.Sqrt(distCapt2 - midCapt * midCapt);
                                    Vector2D rotateVec = new Vector2D(catMidCapt, midCapt);

                                    // Rotate and RotateBack turn in opposite directions, one for
                                    // each side.
                                    if (lastSide) {                                        
                                        otherPos.Rotate(rotateVec);
                                    } else {
                                        otherPos.RotateBack(rotateVec);
                                    }
                                }
                                // The turned vector replaces delta only if it lies on the chosen
                                // side of it. With several obstacles, delta can only swing further
                                // toward that side.
                                if (((Vector2D.Cross(delta, otherPos) > 0) == lastSide)) {
                                    delta = otherPos;
                                }
                            }
                        }
                        // Whatever direction won, the step length is set to walkDist.
                        delta.Normalize();
                        delta *= walkDist;
                    } else {
                        // Within one step, delta is the exact remaining vector and dt becomes the
                        // time needed, rounded up. For example, 0.5 left at speed 0.2 gives dt 3.
                        dt = (int)Math.Ceiling(lenAll / selfState.Speed);
                    }

                    // A move is pushed on every path through this method, so it always claims the
                    // tick.
                    commandQueue.PushCommandMove(selfIndex, delta, dt);
                    return true;
                }

                /// <summary>
                /// Holds the single point this strategy moves toward. Subclasses derive their
                /// DataSource from it.
                /// </summary>
                public new class DataSource {
                    public DataSource() {
                    }

                    public Vector2D Point { get; set; }
                }
            }

            /// <summary>
            /// Agro strategy whose patron is whichever unit SourceUnitTag currently finds.
            /// </summary>
            protected class StrategyTagDefender : StrategyAgro {
                public readonly SourceUnitTag tagUnitSource;

                public StrategyTagDefender(SourceUnitTag tagUnitSource, StrategyAttackUnit attackUnitStrategy,
                    StrategyAgro.DataSource data, World world) : base(attackUnitStrategy, data, world) {
                    this.tagUnitSource = tagUnitSource;
                }

                public override void Actualize(Actualizer actualizer) {
                    base.Actualize(actualizer);
                    tagUnitSource.Actualize(actualizer);
                }

                public override bool Tick(CommandQueue commandQueue, int selfIndex, World world,
                    StateWorld state, int dt) {
                    // The patron is refreshed before the base Tick and is -1 when no tagged unit
                    // is alive.
                    data.PatronIndex = tagUnitSource.Tick(world, state);
                    return base.Tick(commandQueue, selfIndex, world, state, dt);
                }
            }

            /// <summary>
            /// SOS record for one enemy unit. For each of 20 priority levels it keeps the time
            /// until which help calls stay active, plus the damage reported at that level.
            /// </summary>
            protected class SosSignal {
                private const int                     priorityCount = 20;
                /// <summary>
                /// Per priority level, damage events appended with each PutSignal.
                /// GetDemageFromTime relies on their times never decreasing.
                /// </summary>
                private readonly ListGrowable<DemageEvent>[] dmgEvents;

                /// <summary>
                /// Expiry time per priority level. An entry of 0 after Clear counts as expired for
                /// any later time.
                /// </summary>
                private readonly int[]                priorities;
                /// <summary>
                /// Time of the latest signal. -1 marks the record as empty, and SosSignals skips
                /// such records.
                /// </summary>
                public int                            lastSignalTime;
                /// <summary>
                /// Last time the record was put or confirmed through SetValid. SosSignals compares
                /// it with its cutoff to find stale records.
                /// </summary>
                public int                            lastValidTime;

                public SosSignal() {
                    priorities = new int[priorityCount];
                    dmgEvents = new ListGrowable<DemageEvent>[priorityCount];
                    for (int i = 0; i < dmgEvents.Length; i++) {
                        dmgEvents[i] = new ListGrowable<DemageEvent>(10);
                    }
                    lastSignalTime = -1;
                    lastValidTime = -1;
                }

                public int GetTimeTo(int priority) {
                    return priorities[priority];
                }

                /// <summary>
                /// A newer signal overwrites the level's expiry even when that makes it earlier.
                /// Only damage is logged: hpChange −30 stores 30, and zero or healing stores
                /// nothing.
                /// </summary>
                public void PutSignal(int priority, int time, int lifeTime, int hpChange) {
                    lastSignalTime = time;
                    lastValidTime = time;
                    priorities[priority] = time + lifeTime;
                    if (hpChange < 0) {
                        dmgEvents[priority].Add(new DemageEvent(-hpChange, time));
                    }
                }

                /// <summary>
                /// Sums damage logged at or after time, scanning newest first and stopping at the
                /// first older event. Events of 100 at 1000 and 50 at 1400, queried from 1200, give
                /// 50.
                /// </summary>
                public int GetDemageFromTime(int time, int priority) {
                    int              result = 0;
                    ListGrowable<DemageEvent> list = dmgEvents[priority];
                    for (int i = list.Count - 1; i >= 0; i--) {
                        if (list[i].time < time) {
                            break;
                        }
                        result += list[i].demage;
                    }
                    return result;
                }

                public int Length {
                    get { return priorities.Length; }
                }

                /// <summary>
                /// Resets to the empty state. The per-level lists are kept so their storage is
                /// reused.
                /// </summary>
                public void Clear() {                    
                    for (int i = 0; i < dmgEvents.Length; i++) {
                        dmgEvents[i].Clear();
                    }
                    Array.Clear(priorities, 0, priorities.Length);
                    lastSignalTime = -1;
                    lastValidTime = -1;
                }

                private struct DemageEvent {
                    public readonly int demage;
                    public readonly int time;

                    public DemageEvent(int demage, int time) {
                        this.demage = demage;
                        this.time = time;
                    }
                }
            }

            /// <summary>
            /// SOS records indexed by unit index for enemies that hurt this unit or its allies. A
            /// record not confirmed since the oldest kept target-selection time is treated as stale
            /// and cleared when next touched.
            /// </summary>
            protected class SosSignals {
                /// <summary>
                /// Times when target selection finished. The front entry is the cutoff for
                /// staleness.
                /// </summary>
                private readonly SpecialQueue selectTargetTimes;
                /// <summary>
                /// Indexed by unit index, lazily filled, with room for twice the unit count at
                /// construction.
                /// </summary>
                private SosSignal[]           sosSignals;
                /// <summary>
                /// Second buffer of the same role. Actualize fills it at the new indexes and then
                /// swaps it with sosSignals.
                /// </summary>
                private SosSignal[]           sosSignalsTemp;
                private int                   maxInvalidTime = 350;

                public SosSignals(World world) {
                    sosSignals = new SosSignal[world.GetUnitsCount() * 2];
                    sosSignalsTemp = new SosSignal[sosSignals.Length];
                    selectTargetTimes = new SpecialQueue(20);
                    // Seeding one entry keeps Peek from throwing before the first selection
                    // finishes.
                    selectTargetTimes.Enqueue(0);
                }

                public void SetMaxInvalidTime(int invalidTime) {
                    maxInvalidTime = invalidTime;
                }

                /// <summary>
                /// targetIndex must fit the array. A stale record is cleared before the new signal
                /// is added, so old damage and expiries are not mixed in.
                /// </summary>
                public void PutSosSignal(int targetIndex, int priority, int time, int agroTime, int hpChange) {
                    SosSignal signal = sosSignals[targetIndex];
                    if (signal == null) {
                        signal = new SosSignal();
                        sosSignals[targetIndex] = signal;
                    } else if (signal.lastSignalTime >= 0 && signal.lastValidTime < selectTargetTimes.Peek()) {
                        signal.Clear();
                    }

                    signal.PutSignal(priority, time, agroTime, hpChange);
                }

                /// <summary>
                /// Keeps at least one entry and drops the front while the second entry is older
                /// than time − maxInvalidTime. With entries 0, 200, 500 and a new time of 900 at
                /// the default 350, the cutoff becomes 500.
                /// </summary>
                public void SelectTargetFinished(int time) {
                    selectTargetTimes.Enqueue(time);
                    int minTime = time - maxInvalidTime;
                    while (selectTargetTimes.Count() > 1 && selectTargetTimes.GetSecondValue() < minTime) {
                        selectTargetTimes.Dequeue();
                    }
                }

                /// <summary>
                /// Confirms a live record at time, unless it has already gone stale, in which case
                /// it is cleared instead.
                /// </summary>
                public void SetValid(int targetIndex, int time) {
                    SosSignal signal = sosSignals[targetIndex];
                    if (signal != null && signal.lastSignalTime >= 0) {
                        if (signal.lastValidTime < selectTargetTimes.Peek()) {
                            signal.Clear();
                        } else {
                            signal.lastValidTime = time;
                        }
                    }
                }

                /// <summary>
                /// Scans from the highest level down and returns the first still-active level
                /// strictly above unitPriority, or -1. With unitPriority 3 and levels 2 and 4
                /// active, it returns 4. delayDemage is that level's damage over the last delay.
                /// </summary>
                public int GetSosPriority(int targetIndex, int unitPriority, int time, int delay, out int delayDemage) {
                    delayDemage = 0;
                    SosSignal signal = sosSignals[targetIndex];
                    if (signal != null && signal.lastSignalTime >= 0) {
                        for (int i = signal.Length - 1; i > unitPriority; i--) {
                            if (signal.GetTimeTo(i) >= time) {
                                if (delay > 0) {
                                    delayDemage = signal.GetDemageFromTime(time - delay, i);
                                }
                                return i;
                            }
                        }
                    }
                    return -1;
                }

                /// <summary>
                /// Moves each live record to its new index. The object that sat at that slot in the
                /// temp buffer goes into the vacated old slot, so objects are recycled rather than
                /// allocated. Records whose unit is gone are cleared. The buffers are then swapped.
                /// </summary>
                public void Actualize(Actualizer actualizer) {
                    int newCapacity = actualizer.world.GetUnitsCount();
                    if (sosSignalsTemp.Length < newCapacity) {
                        // Growing to twice the new unit count leaves room for later growth. The
                        // existing entries are kept.
                        GrowTemp(newCapacity * 2);
                    }
                    for (int i = 0; i < sosSignals.Length; i++) {
                        SosSignal signal = sosSignals[i];
                        if (signal == null || signal.lastSignalTime < 0) {
                            continue;
                        }
                        
                        int newIndex = actualizer.ActualizeIndex(i);
                        if (newIndex >= 0) {
                            sosSignals[i] = sosSignalsTemp[newIndex];
                            sosSignalsTemp[newIndex] = signal;
                        } else {
                            signal.Clear();
                        }
                    }
                    SosSignal[] t = sosSignals;
                    sosSignals = sosSignalsTemp;
                    sosSignalsTemp = t;
                }

                private void GrowTemp(int newSize) {
                    var newTemp = new SosSignal[newSize];
                    Array.Copy(sosSignalsTemp, 0, newTemp, 0, sosSignalsTemp.Length);
                    sosSignalsTemp = newTemp;
                }

                /// <summary>
                /// Ring buffer of ints that doubles its array when full. Peek and GetSecondValue
                /// read the two oldest entries.
                /// </summary>
                private class SpecialQueue {
                    private int[] array;
                    private int length;
                    private int start;

                    public SpecialQueue(int capacity) {
                        array = new int[capacity];
                    }

                    public int Count() {
                        return length;
                    }

                    /// <summary>
                    /// Returns the newest entry, wrapping the index past the end of the array.
                    /// </summary>
                    public int Last() {
                        if (length == 0) {
                            throw new Exception("Queue empty!");
                        }
                        int index = start + length - 1;
                        if (index >= array.Length) {
                            index -= array.Length;
                        }
                        return array[index];
                    }

                    public int Peek() {
                        if (length == 0) {
                            throw new Exception("Queue empty!");
                        }
                        return array[start];
                    }

                    public int GetSecondValue() {
                        if (length < 2) {
                            throw new Exception("Queue lenght < 2!");
                        }
                        int index = start + 1;
                        if (index == array.Length) {
                            index = 0;
                        }
                        return array[index];
                    }

                    /// <summary>
                    /// When full, the contents are copied in order to a doubled array starting at
                    /// 0. With capacity 4, start 3 and length 4, array[3] is copied first and then
                    /// array[0..2].
                    /// </summary>
                    public void Enqueue(int value) {
                        if (length == array.Length) {
                            int[] newArr = new int[length * 2];
                            int num = array.Length - start;
                            if (length > num) {
                                Array.Copy(array, start, newArr, 0, num);
                                Array.Copy(array, 0, newArr, num, length - num);
                            } else {
                                Array.Copy(array, start, newArr, 0, length);
                            }
                            start = 0;
                            array = newArr;
                        }
                        int index = start + length;
                        if (index >= array.Length) {
                            index -= array.Length;
                        }
                        array[index] = value;
                        length++;
                    }

                    /// <summary>
                    /// Advancing start wraps to 0 at the end of the array.
                    /// </summary>
                    public int Dequeue() {
                        if (length == 0) {
                            throw new Exception("Queue empty!");
                        }
                        int result = array[start];
                        start++;
                        length--;
                        if (start == array.Length) {
                            start = 0;
                        }
                        return result;
                    }
                }
            }

            protected partial class StrategyAgro : IEngineStrategy {
                /// <summary>
                /// Attack strategy used for chosen targets. It is remapped whenever this strategy
                /// is remapped.
                /// </summary>
                public readonly StrategyAttackUnit attackUnitStrategy;
                /// <summary>
                /// Sized from the world passed to the constructor and kept in step with later
                /// worlds through Actualize.
                /// </summary>
                private readonly SosSignals        sosSignals;

                private float agroRange2;
                private float agroRangeBase2;
                private float moveRange;
                private int   agroTime;
                private int   agroDpsDelay;
                public int[]  targetTypesPriorities;
                public int[]  creepTypesPriorities;
                public int    selfAgroPriority;
                public int    baseAgroPriority;
                public int    minAgroLevel;
                public int    minAgroLevelFight;

                /// <summary>
                /// Squared radius: hits on allies farther than this from this unit raise no SOS.
                /// </summary>
                private float receiveSOSRange2;
                public readonly DataSource data;
                /// <summary>
                /// Base priority for an ally being hit, indexed by the attacker's unit type and
                /// then the target's. When null, an ally hit only counts once it passes the health
                /// thresholds below.
                /// </summary>
                public int[,] sosTypedPriorities;
                private int selectTargetDelay;
                public int curTargetPriority = 3;
                /// <summary>
                /// Minimum priority given when a hit ally is at or below aliesSosHpLevel of its
                /// maximum health.
                /// </summary>
                public int aliesSosPriority = 1;
                /// <summary>
                /// Priority for attackers that hit this unit itself.
                /// </summary>
                public int selfSosPriority = 2;
                /// <summary>
                /// Minimum priority when the hit ally is the patron and is at or below
                /// patronSosHpLevel of its maximum health.
                /// </summary>
                public int patronSosPriority = 4;
                /// <summary>
                /// Fraction of maximum health. At the default 1, an ally at full health already
                /// qualifies.
                /// </summary>
                public float aliesSosHpLevel = 1;
                public float patronSosHpLevel = 1;
                public int findTargetTime;
                private bool isInFight;
                /// <summary>
                /// Set by OnNewTick when this tick's events involve this unit, its patron or a
                /// nearby ally.
                /// </summary>
                private bool fightStarted;

                public StrategyAgro(StrategyAttackUnit attackUnitStrategy, DataSource data, World world) {
                    this.attackUnitStrategy = attackUnitStrategy;
                    this.data = data;

                    this.sosSignals = new SosSignals(world);
                }

                public virtual void Actualize(Actualizer actualizer) {
                    this.attackUnitStrategy.Actualize(actualizer);
                    // The patron index refers to the old world's list and is remapped along with
                    // the attack target and the SOS records.
                    this.data.PatronIndex = actualizer.ActualizeIndex(data.PatronIndex);
                    this.sosSignals.Actualize(actualizer);
                }

                public void SetMaxInvalidTime(int invalidTime) {
                    this.sosSignals.SetMaxInvalidTime(invalidTime);
                }

                public void SetAgroRange(float agroRange) {
                    agroRange2 = agroRange * agroRange;
                }

                public void SetAgroRangeBase(float agroRangeBase) {
                    agroRangeBase2 = agroRangeBase * agroRangeBase;
                }

                public void SetMoveRange(float moveRange) {
                    this.moveRange = moveRange;
                }

                public void SetAgroTime(int agroTime) {
                    this.agroTime = agroTime;
                }

                public void SetAgroDpsDelay(int agroDpsDelay) {
                    this.agroDpsDelay = agroDpsDelay;
                }

                public void SetReceiveSOSRange(float receiveSOSRange) {
                    receiveSOSRange2 = receiveSOSRange * receiveSOSRange;
                }

                public void SetSelectTargetDelayTime(int delayTime) {
                    this.selectTargetDelay = delayTime;
                }

                /// <summary>
                /// Scans this tick's interaction events. Living enemy attackers of this unit or of
                /// nearby allies get SOS signals, and so does their owner. fightStarted is reset
                /// first, then set by any relevant event.
                /// </summary>
                public virtual void OnNewTick(int selfIndex, World world, StateWorld state) {                    
                    Unit      selfUnit = world.GetUnit(selfIndex);
                    StateUnit selfState = state.GetUnit(selfIndex);
                    fightStarted = false;
                    int count = state.GetEventCount();
                    for (int i = 0; i < count; i++) {
                        EventInterraction evt = state.GetEvent(i);
                        // Events without both an affector and a target are ignored.
                        if (evt.affectorIndex < 0 || evt.targetIndex < 0) {
                            continue;
                        }
                        // Any action by the patron starts a fight, even toward its own team, since
                        // this check comes before the team filter.
                        if (evt.affectorIndex == data.PatronIndex) {
                            fightStarted = true;
                        }
                        Unit      affectorUnit = world.GetUnit(evt.affectorIndex);
                        StateUnit affectorState = state.GetUnit(evt.affectorIndex);
                        // Dead attackers and attackers on this unit's team raise no signal.
                        if (!affectorState.IsAlive() || affectorUnit.IsInTeam(selfUnit)) {
                            continue;
                        }

                        if (evt.targetIndex == selfIndex) {
                            fightStarted = true;
                            sosSignals.PutSosSignal(evt.affectorIndex, selfSosPriority, state.time, agroTime, evt.hpChange);
                            if (affectorUnit.ownerIndex >= 0) {
                                // The owner inherits the priority but is given hpChange 0, so no
                                // damage is logged against it.
                                sosSignals.PutSosSignal(affectorUnit.ownerIndex, selfSosPriority, state.time, agroTime, 0);
                            }
                        } else {
                            Unit      targetUnit = world.GetUnit(evt.targetIndex);
                            StateUnit targetState = state.GetUnit(evt.targetIndex);
                            if (!targetUnit.IsInTeam(selfUnit)) {
                                continue;
                            }
                            if ((selfState.Position - targetState.Position).Magnitude2() > receiveSOSRange2) {
                                continue;
                            }
                            fightStarted = true;

                            // -1 means the hit is ignored. The typed table value can then only be
                            // raised by the ally and patron health thresholds. For example, a
                            // table value of -1 with an ally at 40 of 100 health and
                            // aliesSosHpLevel 0.5 becomes priority 1.
                            int priority = -1;
                            if (sosTypedPriorities != null) {
                                priority = sosTypedPriorities[(int)affectorUnit.unitType, (int)targetUnit.unitType];
                            }
                            if (priority < aliesSosPriority && targetState.Helth <= aliesSosHpLevel * targetUnit.states.maxHealth) {
                                priority = aliesSosPriority;
                            }
                            if (data.PatronIndex == evt.targetIndex && priority < patronSosPriority && targetState.Helth <= patronSosHpLevel * targetUnit.states.maxHealth) {
                                priority = patronSosPriority;
                            }
                            if (priority < 0) {
                                continue;
                            }
                            sosSignals.PutSosSignal(evt.affectorIndex, priority, state.time, agroTime, evt.hpChange);
                            if (affectorUnit.ownerIndex >= 0) {
                                sosSignals.PutSosSignal(affectorUnit.ownerIndex, priority, state.time, agroTime, 0);
                            }
                        }
                    }
                }
            }
        }
    }
}
