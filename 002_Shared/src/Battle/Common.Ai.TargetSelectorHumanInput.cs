/*
 * Picks and checks attack targets for an AI unit within a fixed range. The constructor turns an
 * ordered list of unit-class masks into a priority per unit type and sorts the types by it.
 * GetBestTarget walks the world's units one type group at a time in that order. It returns the
 * best enemy of the first group that has one, scored by distance and health weight tables.
 * IsTargetValid checks a single unit against type, team validity and range.
 */
using System;
using System.Linq;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class TargetSelectorHumanInput
            {
                public readonly float range;
                private readonly int[] unitTypesPriority;
                private readonly UnitType[] priorityOrderedTypes;

                private readonly MissionConstants.WeightTable distancePriorityWeightTable;
                private readonly MissionConstants.WeightTable healthPriorityWeightTable;

                public TargetSelectorHumanInput(float range, UnitClassValue[] prioritiesMasks,
                    MissionConstants.WeightTable distancePriorityWeightTable,
                    MissionConstants.WeightTable healthPriorityWeightTable)
                {
                    this.range = range;

                    this.distancePriorityWeightTable = distancePriorityWeightTable;
                    this.healthPriorityWeightTable = healthPriorityWeightTable;

                    // Entries stay 0 when prioritiesMasks is null, so then IsTargetValid filters
                    // out no type and the sort keeps the listed order.
                    unitTypesPriority = new int[UnitTypesCount];

                    if (prioritiesMasks != null)
                    {
                        unitTypesPriority[(int) UnitType.Tower] = GetPriority(prioritiesMasks, UnitClassType.Tower);
                        unitTypesPriority[(int) UnitType.Creep] = GetPriority(prioritiesMasks, UnitClassType.Minion);
                        unitTypesPriority[(int) UnitType.Hero] = GetPriority(prioritiesMasks, UnitClassType.Hero);
                        unitTypesPriority[(int) UnitType.Neutral] = GetPriority(prioritiesMasks, UnitClassType.Neutral);
                        unitTypesPriority[(int) UnitType.Summoned] = GetPriority(prioritiesMasks, UnitClassType.Summoned);
                        // Other is excluded whenever masks are given, whatever they contain.
                        unitTypesPriority[(int) UnitType.Other] = -1;
                    }

                    var types = new[] { UnitType.Hero, UnitType.Tower, UnitType.Summoned, UnitType.Creep, UnitType.Neutral, UnitType.Other };
                    // OrderByDescending is stable, so types with equal priority keep the order of
                    // the array above; with no masks the order is Hero, Tower, Summoned, Creep,
                    // Neutral, Other.
                    priorityOrderedTypes = types.OrderByDescending(type => unitTypesPriority[(int) type]).ToArray();
                }

                /// <summary>
                /// The first matching mask wins, and earlier masks score higher: with three masks,
                /// a match at index 0 gives 3, a match at index 2 gives 1, and no match gives -1.
                /// </summary>
                private static int GetPriority(UnitClassValue[] prioritiesMasks, UnitClassType classType)
                {
                    for (int i = 0; i < prioritiesMasks.Length; i++)
                    {
                        if (prioritiesMasks[i].Matches(classType))
                            return prioritiesMasks.Length - i;
                    }
                    return -1;
                }

                public bool IsTargetValid(int targetIndex, int selfIndex, World world, StateWorld state)
                {
                    var self = world.GetUnit(selfIndex);
                    var targetState = state.GetUnit(targetIndex);

                    if (!targetState.IsValidTargetFor(self.team.id)) return false;

                    var target = world.GetUnit(targetIndex);
                    if (unitTypesPriority[(int) target.unitType] < 0) return false;

                    var selfState = state.GetUnit(selfIndex);
                    // The range is widened by the target's size and compared squared to avoid a
                    // square root: range 5 and size 1 accept a squared distance up to 36.
                    float rng = range + target.states.size;
                    float sqDist = (selfState.Position - targetState.Position).Magnitude2();
                    if (sqDist > rng*rng) return false;

                    return true;
                }

                public int GetBestTarget(int selfIndex, World world, StateWorld state)
                {
                    return GetBestTarget(selfIndex, world, state, false);
                }

                public int GetBestTarget(int selfIndex, World world, StateWorld state, bool onlyHeroes)
                {
                    var self = world.GetUnit(selfIndex);
                    var selfState = state.GetUnit(selfIndex);
                    // The first in-range candidate of a group with a finite score beats this start
                    // value and is taken.
                    float bestPriority = Single.MinValue;
                    int target = -1;
                    for (int typeIndex = 0; typeIndex < priorityOrderedTypes.Length; typeIndex++)
                    {
                        var type = priorityOrderedTypes[typeIndex];
                        // This loop does not skip types whose priority is negative; such types
                        // only come later in the order.
                        if (onlyHeroes && type != UnitType.Hero) continue;
                        // Units are grouped by type; unitsIndexByType[t] up to
                        // unitsIndexByType[t+1] is the half-open range of type t. The array needs
                        // UnitTypesCount + 1 entries.
                        int startIndex = world.unitsIndexByType[(int) type];
                        int endIndex = world.unitsIndexByType[(int) type + 1];
                        for (int i = startIndex; i < endIndex; i++)
                        {
                            var unit = world.GetUnit(i);
                            if (unit.IsInTeam(self)) continue;
                            var otherState = state.GetUnit(i);
                            if (!otherState.IsValidTargetFor(self.team.id)) continue;

                            // Distance is measured to the target's edge rather than its centre and
                            // floored at zero, so a unit overlapping the caster counts as distance
                            // 0.
                            float distance = Math.Max(0, (selfState.Position - otherState.Position).Magnitude() - unit.states.size);
                            if (distance > range) continue;

                            // Health as a percentage of maximum, so the health table is read on a
                            // 0 to 100 scale: 250 of 1000 gives 25.
                            float healthPercent = otherState.Helth*100f/unit.states.maxHealth;
                            float priority =
                                distancePriorityWeightTable.Interpolate(distance)
                                *healthPriorityWeightTable.Interpolate(healthPercent);

                            // The strict comparison keeps the lowest unit index among equal
                            // scores.
                            if (priority > bestPriority)
                            {
                                bestPriority = priority;
                                target = i;
                            }
                        }
                        // A higher-priority type group with any candidate ends the search, even if
                        // a later group holds a better-scored unit.
                        if (target >= 0) return target;
                    }

                    return -1;
                }

            }
        }
    }
}
