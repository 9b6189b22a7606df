/*
 * Lets the AI both plan abilities and rebuild ones already cast, for several hero ability sets,
 * through nested ability classes that share one pattern. Apply is the planning side: it pushes a
 * fresh dispatch for a planner unit index onto the StateWorld dispatch stack and reports success.
 * BuildDispatches is the live side: it maps the live caster and targets to planner indices through
 * idMap and reads how far the cast has run, usually the ability's age in milliseconds. It then
 * adds a dispatch that resumes at that point, or adds nothing once a per-ability cutoff has
 * passed. Some builders look for TDispatch or MoveStatus entries by name in buildData to recover
 * later phases of a cast.
 */
using System;
using System.Collections.Generic;



namespace Shared.Battle {
    public partial class Trusted {
        protected partial class AiTrusted : Common.Ai {
            protected partial class AbilityAvengerDefault2 : AbilityAbstract, IAbility, IAbilityBuilder {
                /// <summary>
                /// Rebuilds the planner dispatch for a cast already running in the live world. It
                /// takes the caster's planner index, the caster's current facing as a unit vector
                /// and the ability's age as the elapsed tick. It adds nothing when there is no
                /// ability, when the caster has no planner index, or once the age reaches 200 ms.
                /// For example, an age of 150 gives a dispatch resumed at tick 150, while an age of
                /// 200 gives none.
                /// </summary>
                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    // Without a live ability there is no cast to mirror, so the output list is
                    // left unchanged.
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    // idMap translates live entity ids into indices of the planner's unit array; a
                    // caster that is absent from it cannot be referenced by any dispatch.
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    // The direction comes from the caster's facing, not from the target, and is
                    // normalized so only its heading matters.
                    var direction = WorldStateBuilder.Convert(buildData.ability.Caster.Unit.Direction).Normalize();
                    // The age in milliseconds is passed on as the elapsed tick count, so the
                    // rebuilt dispatch picks up partway through the cast rather than from its
                    // start.
                    var primalTickCount = buildData.ability.Age.MilliSeconds;

                    if (primalTickCount >= 200)
                        return;

                    var dispatch = new DispatchAvengerDefault2(primalTargetIndex, direction, primalTickCount);
                    dispatches.Add(dispatch);
                }

                #region AbilityAbstract
                /// <summary>
                /// Explicit interface implementation that forwards to the inherited GetCastTime, so
                /// a call through IAbility returns the base class's value.
                /// </summary>
                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Unit-targeted ability: both the planning dispatch and the rebuilt dispatch carry the
            /// caster index and the target unit index.
            /// </summary>
            protected class AbilityAvengerDefault3 : AbilityAbstract, IAbility, IAbilityBuilder {
                /// <summary>
                /// The cast time is handed straight to AbilityAbstract; this class keeps no state
                /// of its own.
                /// </summary>
                public AbilityAvengerDefault3(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                /// <summary>
                /// Plans a fresh cast by pushing onto the state's dispatch stack, using
                /// target.targetIndex as the unit hit. It always returns true.
                /// </summary>
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    var dispatch = new DispatchAvengerDefault3(unitIndex, target.targetIndex);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                /// <summary>
                /// Needs both the caster and the targeted entity to have planner indices. It drops
                /// the cast once the ability's age reaches 450 ms.
                /// </summary>
                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    int targetTargetIndex;
                    // If the target entity is not in the planner, the dispatch would have no unit
                    // to point at, so nothing is added.
                    if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out targetTargetIndex))
                        return;

                    int primalTickCount = buildData.ability.Age.MilliSeconds;
                    // Example: an age of 449 ms is rebuilt with tick 449; an age of 450 ms is
                    // treated as finished.
                    if (primalTickCount >= 450)
                        return;

                    var dispatch = new DispatchAvengerDefault3(primalTargetIndex, targetTargetIndex, primalTickCount);
                    dispatches.Add(dispatch);
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Unit-targeted ability rebuilt in two phases. The first 350 ms are timed by the
            /// ability's own age, and after that the timing comes from the first live TDispatch in
            /// buildData.
            /// </summary>
            protected class AbilityAvenger1 : AbilityAbstract, IAbility, IAbilityBuilder {
                public AbilityAvenger1(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    // -1 in the third argument marks that no earlier dispatch lifetime is known;
                    // the second phase of BuildDispatches passes a real lifetime there instead.
                    var dispatch = new DispatchAvenger1(unitIndex, target.targetIndex, -1);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                /// <summary>
                /// Looks up the caster and the target in idMap, as the other unit-targeted builders
                /// do, then chooses a phase from the ability's age.
                /// </summary>
                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    int targetTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out targetTargetIndex))
                        return;

                    int primalTickCount = buildData.ability.Age.MilliSeconds;
                    // First phase: the age is below 350 ms, so the dispatch is built like a fresh
                    // cast with -1 and resumed at that age.
                    if(primalTickCount < 350) {
                        var dispatch = new DispatchAvenger1(primalTargetIndex, targetTargetIndex, -1, primalTickCount);
                        dispatches.Add(dispatch);
                    }
                    else {
                        // From 350 ms on, the cast can only be resumed from an existing dispatch;
                        // if there is none, nothing is added.
                        if (buildData.dispatches.Count == 0)
                            return;

                        // Only the first entry of buildData.dispatches is consulted, whatever the
                        // other entries are.
                        var tDispatch = buildData.dispatches[0];
                        // A dispatch whose life is complete has nothing left to resume, so no
                        // planner dispatch is made.
                        if (tDispatch.IsLifeComplete)
                            return;

                        var prevLifeTime = tDispatch.LifeTime.MilliSeconds;
                        // Here the tick passed is the live dispatch's own age, not the ability's.
                        // For example, an ability aged 500 whose first dispatch has lifetime 300
                        // and age 120 yields DispatchAvenger1(caster, target, 300, 120).
                        var dispatch = new DispatchAvenger1(primalTargetIndex, targetTargetIndex, prevLifeTime, tDispatch.Age.MilliSeconds);
                        dispatches.Add(dispatch);
                    }
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Point-targeted ability: the dispatch carries a world position, and the boolean flag
            /// is false on both the planning and the rebuild path.
            /// </summary>
            protected class AbilityAvenger2 : AbilityAbstract, IAbility, IAbilityBuilder {
                public AbilityAvenger2(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    // target.targetPoint is already in planner coordinates, so no conversion is
                    // needed here.
                    var dispatch = new DispatchAvenger2(unitIndex, target.targetPoint, false);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    int primalTickCount = buildData.ability.Age.MilliSeconds;
                    // This cast is kept alive much longer than the others, up to 6200 ms of age.
                    if (primalTickCount >= 6200)
                        return;

                    // The live target position is converted into the planner's Vector2D before it
                    // goes into the dispatch.
                    var target = WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawPosition);
                    var dispatch = new DispatchAvenger2(primalTargetIndex, target, false, primalTickCount);
                    dispatches.Add(dispatch);
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Direction-based ability with two phases, a targeting phase tracked by a "Target
            /// Finder" dispatch and a jumping phase tracked by a "Jump Status" move status. The
            /// boolean flag passed to the dispatch is true only for the jumping phase.
            /// </summary>
            protected class AbilityAvenger3 : AbilityAbstract, IAbility, IAbilityBuilder {
                public AbilityAvenger3(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                /// <summary>
                /// Plans a fresh cast from the caster's current position, aimed from there toward
                /// the target point, in the targeting phase (flag false).
                /// </summary>
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    StateUnit unit = state.GetUnit(unitIndex);
                    Vector2D direction = (target.targetPoint - unit.Position).Normalize();
                    DispatchAvenger3 dispatch = new DispatchAvenger3(unitIndex, direction, unit.Position, false);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                /// <summary>
                /// Rebuilds the current phase. Whether the target finder is alive decides between
                /// targeting and jumping, and each phase puts a different kind of time into the
                /// dispatch.
                /// </summary>
                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    var primalTickCount = buildData.ability.Age.MilliSeconds;

                    TDispatch targetFinder = null;
                    // The loop does not stop at a match, so if several dispatches share the name,
                    // the last one wins.
                    for (int i = 0; i < buildData.dispatches.Count; i++) {
                        var dispatch = buildData.dispatches[i];
                        if (dispatch.Name.Equals("Target Finder"))
                            targetFinder = dispatch;
                    }
                    // Without a target finder neither phase can be reconstructed, so nothing is
                    // added.
                    if (targetFinder == null)
                        return;

                    // The position is where the finder is now, and the direction is the finder's
                    // whole path, end minus start, normalized, rather than the caster's facing.
                    Vector2D position = WorldStateBuilder.Convert(targetFinder.Trajectory.Position);
                    Vector2D direction = WorldStateBuilder.Convert(targetFinder.Trajectory.EndPosition - targetFinder.Trajectory.StartPosition).Normalize();
                    // A live finder means the cast is still targeting; once the finder has
                    // expired, the cast is treated as jumping.
                    if (targetFinder.IsAlive) {
                        // Targeting
                        DispatchAvenger3 dispatch = new DispatchAvenger3(primalTargetIndex, direction, position, false, primalTickCount);
                        dispatches.Add(dispatch);
                    }
                    else {
                        // Jumping
                        MoveStatus jumpStatus = null;
                        // Only statuses that are MoveStatus and named "Jump Status" qualify; as
                        // with the finder, the last match wins.
                        for (int i = 0; i < buildData.statuses.Count; i++) {
                            var status = buildData.statuses[i];
                            if (status is MoveStatus && status.Name.Equals("Jump Status"))
                                jumpStatus = status as MoveStatus;
                        }
                        // With the finder gone and no jump status, the cast is treated as over.
                        if (jumpStatus == null)
                            return;

                        // In this branch the last argument is the jump's remaining time
                        // (TimeToEnd), not elapsed time, while the targeting branch passes elapsed
                        // age.
                        DispatchAvenger3 dispatch = new DispatchAvenger3(primalTargetIndex, direction, position, true, jumpStatus.Trajectory.LifeTimeProvider.TimeToEnd.MilliSeconds);
                        dispatches.Add(dispatch);
                    }
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Follows the same two-phase logic as AbilityAvenger3, the finder-driven targeting
            /// phase and the jump-status phase, but produces DispatchAvenger31.
            /// </summary>
            protected class AbilityAvenger31 : AbilityAbstract, IAbility, IAbilityBuilder {
                public AbilityAvenger31(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                /// <summary>
                /// Plans from the caster's position toward the target point with the jump flag
                /// false, like AbilityAvenger3.Apply.
                /// </summary>
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    StateUnit unit = state.GetUnit(unitIndex);
                    Vector2D direction = (target.targetPoint - unit.Position).Normalize();
                    DispatchAvenger31 dispatch = new DispatchAvenger31(unitIndex, direction, unit.Position, false);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                /// <summary>
                /// Rebuilds by the same rules as AbilityAvenger3: the last "Target Finder" dispatch
                /// decides the phase, and the jumping phase needs a "Jump Status" move status.
                /// </summary>
                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    var primalTickCount = buildData.ability.Age.MilliSeconds;

                    TDispatch targetFinder = null;
                    for (int i = 0; i < buildData.dispatches.Count; i++) {
                        var dispatch = buildData.dispatches[i];
                        if (dispatch.Name.Equals("Target Finder"))
                            targetFinder = dispatch;
                    }
                    if (targetFinder == null)
                        return;

                    Vector2D position = WorldStateBuilder.Convert(targetFinder.Trajectory.Position);
                    Vector2D direction = WorldStateBuilder.Convert(targetFinder.Trajectory.EndPosition - targetFinder.Trajectory.StartPosition).Normalize();
                    // While the finder is alive the dispatch uses elapsed age; otherwise the
                    // jump's remaining time is used with the flag set to true.
                    if (targetFinder.IsAlive) {
                        // Targeting
                        DispatchAvenger31 dispatch = new DispatchAvenger31(primalTargetIndex, direction, position, false, primalTickCount);
                        dispatches.Add(dispatch);
                    }
                    else {
                        // Jumping
                        MoveStatus jumpStatus = null;
                        for (int i = 0; i < buildData.statuses.Count; i++) {
                            var status = buildData.statuses[i];
                            if (status is MoveStatus && status.Name.Equals("Jump Status"))
                                jumpStatus = status as MoveStatus;
                        }
                        if (jumpStatus == null)
                            return;

                        // Example: if the jump status has 180 ms left to end, the dispatch is
                        // built with jumping true and 180 as its time value.
                        DispatchAvenger31 dispatch = new DispatchAvenger31(primalTargetIndex, direction, position, true, jumpStatus.Trajectory.LifeTimeProvider.TimeToEnd.MilliSeconds);
                        dispatches.Add(dispatch);
                    }
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }

            /// <summary>
            /// Directional ability: the plan aims from the caster toward the target point, and the
            /// rebuild uses the live target's raw direction.
            /// </summary>
            protected class AbilityCaptainDefault3 : AbilityAbstract, IAbility, IAbilityBuilder {
                public AbilityCaptainDefault3(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                /// <summary>
                /// The direction is normalized, so only the heading toward the target point
                /// matters, not its distance.
                /// </summary>
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    StateUnit unit = state.GetUnit(unitIndex);
                    var direction = (target.targetPoint - unit.Position).Normalize();
                    var dispatch = new DispatchCaptainDefault3(unitIndex, direction);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    // The live rebuild takes its heading from the primal target's RawDirection
                    // instead of recomputing it from positions.
                    var direction = WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawDirection).Normalize();

                    var primalTickCount = buildData.ability.Age.MilliSeconds;
                    // The cast is dropped once the ability's age reaches 600 ms.
                    if (primalTickCount >= 600)
                        return;

                    IDispatch dispatch = new DispatchCaptainDefault3(primalTargetIndex, direction, primalTickCount);
                    dispatches.Add(dispatch);
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Directional charge with a clash point at 400 ms. After the clash, it tries to find
            /// another hero being moved and ties the dispatch's timing to that hero's move status.
            /// </summary>
            protected class AbilityCaptain1 : AbilityAbstract, IAbility, IAbilityBuilder {
                public AbilityCaptain1(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                /// <summary>
                /// Plans only the heading from the caster toward the target point; the clash target
                /// is left to the dispatch itself.
                /// </summary>
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    StateUnit unit = state.GetUnit(unitIndex);
                    Vector2D direction = (target.targetPoint - unit.Position).Normalize();
                    var dispatch = new DispatchCaptain1(unitIndex, direction);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                /// <summary>
                /// Produces DispatchCaptain1(caster, direction, tickCount, primalTickCount,
                /// targetTargetIndex). Before the clash the tick is the full age and
                /// primalTickCount is 0; after the clash both are recomputed from the matched
                /// mover, if there is one.
                /// </summary>
                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    // The heading runs from the caster's current position to the live target
                    // position, so it follows the caster as it moves.
                    var direction = WorldStateBuilder.Convert(
                            buildData.ability.PrimalTarget.Target.RawPosition - buildData.ability.Caster.Unit.Position)
                            .Normalize();

                    int primalTickCount = 0;
                    // int.MinValue means no clash has been reached yet. -1 means the clash has
                    // passed but no hero mover was matched. Any value of zero or more is the
                    // planner index of the unit that is being moved.
                    int targetTargetIndex = int.MinValue;

                    int tickCount = buildData.ability.Age.MilliSeconds;
                    const int ClashTickCount = 400;
                    // Example: an age of 700 becomes a tickCount of 300 measured from the clash,
                    // and targetTargetIndex switches to -1 until a mover is matched.
                    if (tickCount >= ClashTickCount) {
                        tickCount -= ClashTickCount;
                        targetTargetIndex = -1;
                        // The scan stops at the first hero mover that has a planner index. Heroes
                        // without one are passed over, and the search goes on.
                        for (int i = 0; i < buildData.statuses.Count; i++) {
                            var status = buildData.statuses[i];
                            var moveStatus = status as MoveStatus;
                            if (moveStatus == null)
                                continue;
                            // The caster is skipped, so only a hero other than the caster can
                            // become the target of the clash.
                            if (!moveStatus.Target.Unit.ClassType.Matches(UnitClassType.Hero))
                                continue;
                            if (moveStatus.Target.Id.Equals(buildData.ability.Caster.UnitId))
                                continue;
                            int index;
                            // On a match, the time since the clash is split: primalTickCount is
                            // the part before the mover's status began and tickCount is the
                            // mover's age. For example, 300 ms since the clash with a mover aged
                            // 100 gives primalTickCount 200 and tickCount 100.
                            if (idMap.TryGetValue(moveStatus.Target.Id, out index)) {
                                targetTargetIndex = index;
                                primalTickCount = tickCount - moveStatus.Age.MilliSeconds;
                                tickCount = moveStatus.Age.MilliSeconds;
                                break;
                            }
                        }
                        // With no mover, the cast lasts 250 ms past the clash. An age of 600 (200
                        // after the clash) is kept; an age of 700 (300 after) is dropped.
                        if (targetTargetIndex < 0 && tickCount > 250)
                            return;
                        // With a mover, the cast is dropped once the mover's age exceeds the time
                        // before it started. In effect the mover must be no older than half the
                        // time since the clash: aged 100 of 300 is kept, aged 200 of 300 is
                        // dropped.
                        if (targetTargetIndex >= 0 && tickCount > primalTickCount)
                            return;
                    }

                    IDispatch dispatch = new DispatchCaptain1(primalTargetIndex, direction, tickCount, primalTickCount, targetTargetIndex);
                    dispatches.Add(dispatch);
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Self-centred ability whose dispatch needs only the caster index and, when rebuilt,
            /// the elapsed time.
            /// </summary>
            protected class AbilityCaptain2 : AbilityAbstract, IAbility, IAbilityBuilder {
                public AbilityCaptain2(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    // There is no target data; the dispatch is keyed on the caster index alone.
                    var dispatch = new DispatchCaptain2(unitIndex);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    var primalTickCount = buildData.ability.Age.MilliSeconds;
                    // The cast is rebuilt only for ages below 400 ms.
                    if (primalTickCount >= 400)
                        return;

                    IDispatch dispatch = new DispatchCaptain2(primalTargetIndex, primalTickCount);
                    dispatches.Add(dispatch);
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Point-targeted ability with two phases. Before 250 ms it is timed by the ability's
            /// age; after that it needs a live "Target Chase TDispatch", whose trajectory lifetime
            /// it passes on.
            /// </summary>
            protected class AbilityCaptain3 : AbilityAbstract, IAbility, IAbilityBuilder {
                public AbilityCaptain3(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    // -1 in the third argument means no chase lifetime is known yet, the same
                    // value the first rebuild phase uses.
                    var dispatch = new DispatchCaptain3(unitIndex, target.targetPoint, -1);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    var primalTickCount = buildData.ability.Age.MilliSeconds;

                    // Both phases use the live primal target position, converted to planner
                    // coordinates.
                    var primalProjectileDeactivationPoint = WorldStateBuilder.Convert(buildData.ability.PrimalTarget.Target.RawPosition);
                    if (primalTickCount < 250) {
                        var dispatch = new DispatchCaptain3(primalTargetIndex, primalProjectileDeactivationPoint, -1, primalTickCount);
                        dispatches.Add(dispatch);
                    }
                    else {
                        // The loop keeps the last dispatch with the matching name.
                        TDispatch dispatch = null;
                        for (int i = 0; i < buildData.dispatches.Count; i++) {
                            var d = buildData.dispatches[i];
                            if (d.Name.Equals("Target Chase TDispatch"))
                                dispatch = d;
                        }
                        // If the chase dispatch is missing or no longer alive, the later phase
                        // adds nothing.
                        if (dispatch != null && dispatch.IsAlive) {
                            // The third argument now carries the chase trajectory's lifetime in
                            // place of the -1 from the first phase, while the elapsed ability age
                            // is still passed as the tick.
                            var targetProjectileDespawnTime = dispatch.Trajectory.LifeTime.MilliSeconds;
                            var detonateDispatch = new DispatchCaptain3(primalTargetIndex, primalProjectileDeactivationPoint, targetProjectileDespawnTime, primalTickCount);
                            dispatches.Add(detonateDispatch);
                        }
                    }
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Caster-only ability, rebuilt from the ability's age while that age is below 300 ms.
            /// </summary>
            protected class AbilityCaptain31 : AbilityAbstract, IAbility, IAbilityBuilder {
                public AbilityCaptain31(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    var dispatch = new DispatchCaptain31(unitIndex);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    var primalTickCount = buildData.ability.Age.MilliSeconds;
                    // For example, an age of 299 is kept and an age of 300 is dropped.
                    if (primalTickCount >= 300)
                        return;

                    IDispatch dispatch = new DispatchCaptain31(primalTargetIndex, primalTickCount);
                    dispatches.Add(dispatch);
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }

            /// <summary>
            /// Holotrap, rebuilt from a separate dispatch named "Holotrap TDispatch" rather than
            /// from the ability's own age, and built as a DispatchCaptain3.
            /// </summary>
            protected class AbilityCaptainHolotrap : AbilityAbstract, IAbility, IAbilityBuilder {
                public AbilityCaptainHolotrap(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                /// <summary>
                /// Planning this ability pushes no dispatch onto the state, yet it still reports
                /// success.
                /// </summary>
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    return true;
                }

                /// <summary>
                /// Uses the caster's planner index and the position of the last "Holotrap
                /// TDispatch". The timing comes from that dispatch's age, and there is a 5000 ms
                /// cutoff.
                /// </summary>
                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    int holotrapIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out holotrapIndex))
                        return;

                    TDispatch holotrapDispatch = null;
                    for (int i = 0; i < buildData.dispatches.Count; i++) {
                        var candidate = buildData.dispatches[i];
                        if (candidate.Name.Equals("Holotrap TDispatch"))
                            holotrapDispatch = candidate;
                    }
                    if (holotrapDispatch == null)
                        return;

                    // The age of the holotrap dispatch, not of the ability, sets both the cutoff
                    // and the resumed tick.
                    var primalTickCount = holotrapDispatch.Age.MilliSeconds;
                    const int MaxDispatchTickCount = 5000;
                    if (primalTickCount >= MaxDispatchTickCount)
                        return;

                    // Built as a DispatchCaptain3 at the holotrap's current position, with 0 in
                    // the lifetime slot and the tick shifted by 250 ms. A holotrap aged 1000 ms
                    // gives tick 1250.
                    IDispatch dispatch = new DispatchCaptain3(holotrapIndex, WorldStateBuilder.Convert(holotrapDispatch.Trajectory.Position), 0, primalTickCount + 250);
                    dispatches.Add(dispatch);
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            
            /// <summary>
            /// Unit-targeted ability that needs planner indices for both the caster and its target,
            /// and is dropped at 600 ms of age.
            /// </summary>
            protected class DemolisherDefaultAbility3 : AbilityAbstract, IAbility, IAbilityBuilder {
                public DemolisherDefaultAbility3(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    // The dispatch carries the caster index and the planned target unit index.
                    var dispatch = new DispatchDemolisherDefault3(unitIndex, target.targetIndex);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    int targetTargetIndex;
                    // The cast is skipped when its target entity has no planner index.
                    if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out targetTargetIndex))
                        return;

                    int primalTickCount = buildData.ability.Age.MilliSeconds;
                    if(primalTickCount >= 600)
                        return;

                    var dispatch = new DispatchDemolisherDefault3(primalTargetIndex, targetTargetIndex, primalTickCount);
                    dispatches.Add(dispatch);
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Caster-only ability rebuilt while its age is below 300 ms.
            /// </summary>
            protected class DemolisherAbility1 : AbilityAbstract, IAbility, IAbilityBuilder {
                public DemolisherAbility1(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    var dispatch = new DispatchDemolisher1(unitIndex);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    if (buildData.ability == null)
                        return;

                    int primalTargetIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out primalTargetIndex))
                        return;

                    var primalTickCount = buildData.ability.Age.MilliSeconds;
                    if(primalTickCount >= 300)
                        return;

                    IDispatch dispatch = new DispatchDemolisher1(primalTargetIndex, primalTickCount);
                    dispatches.Add(dispatch);
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            /// <summary>
            /// Directional charge rebuilt from the caster's own move status rather than from the
            /// ability. It can also name another hero whose movement runs roughly along the same
            /// line.
            /// </summary>
            protected class DemolisherAbility2 : AbilityAbstract, IAbility, IAbilityBuilder {
                public DemolisherAbility2(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                /// <summary>
                /// Plans a fresh charge toward the target point with an elapsed tick of 0.
                /// </summary>
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    StateUnit unit = state.GetUnit(unitIndex);
                    Vector2D direction = (target.targetPoint - unit.Position).Normalize();
                    var dispatch = new DispatchDemolisher2(unitIndex, direction, 0);
                    state.dispatches.Push(dispatch);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData,
                                            Dictionary<ID<IEntity>, int> idMap, World world, StateUnit[] unitsStates) {
                    // Takes the first status whose target is the caster. If that status is not a
                    // MoveStatus, the cast conversion yields null and the method returns below.
                    MoveStatus myStatus = null;
                    for (int i = 0; i < buildData.statuses.Count; i++) {
                        var status = buildData.statuses[i];
                        if (!buildData.ability.Caster.UnitId.Equals(status.Target.Id))
                            continue;
                        myStatus = status as MoveStatus;
                        break;
                    }
                    if (myStatus == null)
                        return;

                    int primalTargetIndex;
                    // The caster's index comes from the status's CasterId, not from the ability.
                    if (!idMap.TryGetValue(myStatus.CasterId, out primalTargetIndex))
                        return;

                    var primalTickCount = myStatus.Age.MilliSeconds;
                    // The cutoff of 428 ms applies to the move status's age.
                    if (primalTickCount >= 428)
                        return;

                    // The heading is the tangent of the caster's current move trajectory.
                    Vector2D direction = WorldStateBuilder.Convert(myStatus.Trajectory.Tangent);
                    direction.Normalize();

                    // This is the threshold for the squared cosine between the two headings.
                    const float MinCollisionSquareLength = 0.8f;
                    
                    // int.MinValue marks that no aligned hero mover was found.
                    int targetTargetIndex = int.MinValue;
                    // Searches the other move statuses for a hero whose path lies along the
                    // caster's heading.
                    for (int i = 0; i < buildData.statuses.Count; i++) {
                        var status = buildData.statuses[i];
                        // The caster's own status is skipped by reference so it cannot match
                        // itself.
                        if (status == myStatus)
                            continue;
                        var moveStatus = status as MoveStatus;
                        if (moveStatus == null)
                            continue;
                        if (!moveStatus.Target.ClassType.Matches(UnitClassType.Hero))
                            continue;

                        Vector2D otherDirection = WorldStateBuilder.Convert(moveStatus.Trajectory.Tangent);
                        
                        // The squared dot product is compared with 0.8 times the other tangent's
                        // squared length. For a unit direction, this is the squared cosine of the
                        // angle between the paths exceeding 0.8, about 26.6 degrees, with either
                        // the same or the opposite heading, since squaring drops the sign.
                        float angleIn = Vector2D.Dot(direction, otherDirection);
                        // Example with direction (0,1): another tangent (0,2) gives 4 > 3.2 and
                        // matches, while (2,2) gives 4 > 6.4, which fails.
                        if (angleIn * angleIn > MinCollisionSquareLength * otherDirection.Magnitude2()) {
                            // The first aligned hero ends the search. If it has no planner index,
                            // the result stays int.MinValue and no later hero is tried.
                            if (!idMap.TryGetValue(moveStatus.Target.Id, out targetTargetIndex))
                                targetTargetIndex = int.MinValue;
                            break;
                        }
                    }

                    // The dispatch is still added when no aligned hero was found, with
                    // int.MinValue as the target.
                    IDispatch dispatch = new DispatchDemolisher2(primalTargetIndex, direction, primalTickCount, targetTargetIndex);
                    dispatches.Add(dispatch);
                }

                int IAbility.GetCastTime() {
                    return GetCastTime();
                }
                #endregion
            }
            protected partial class DemolisherAbility3 : AbilityAbstract, IAbility, IAbilityBuilder {
                /// <summary>
                /// This is the lifetime handed to every planned DispatchDemolisher3.
                /// </summary>
                const int MaxLifeTime = 400;
                /// <summary>
                /// Scales the caster-to-target offset into the vector given to the dispatch; an
                /// offset of (100, 0) becomes (0.225, 0).
                /// </summary>
                public const float SpeedScale = 0.00225f;

                public DemolisherAbility3(int castTime) : base(castTime) {
                }

                #region AbilityAbstract
                /// <summary>
                /// Plans a cast at another unit. The vector is the raw offset to that unit times
                /// SpeedScale, not normalized, so its length grows with distance.
                /// </summary>
                public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world) {
                    StateUnit unit = state.GetUnit(unitIndex);
                    // target.targetIndex must be a valid planner unit index, since it is used both
                    // to read the target's position and as the dispatch's target.
                    StateUnit primalTarget = state.GetUnit(target.targetIndex);
                    Vector2D direction = (primalTarget.Position - unit.Position) * SpeedScale;
                    var dispatch = new DispatchDemolisher3(unitIndex, target.targetIndex, direction, MaxLifeTime);
                    state.dispatches.Push(dispatch);
                    return true;
                }
                #endregion
            }
        }
    }
}
