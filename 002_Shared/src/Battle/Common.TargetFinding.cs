/*
 * Picks targets for AI-driven units. TargetFinder keeps per-owner lists of enemies and allies that
 * Refresh fills from the world. It filters them by side, class mask and body distance, and scores
 * candidates by interpolating distance and health weight tables. Priority filters then walk class
 * priorities, taking the finder's best-scoring unit for each class, and decide whether to keep the
 * current target or switch. Refresh must run before the lists hold anything, since the constructor
 * only creates empty ones.
 */
using Geom2d;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        #region Target Finding

        /// <summary>
        /// Used when no priority masks are passed: searches a fixed class order and switches only
        /// to a class ranked before the current target's class.
        /// </summary>
        protected class CreepPriorityFilter : DefaultPriorityFilter
        {
            private readonly UnitClassType[] _creepPriority;
            public CreepPriorityFilter()
            {
                _creepPriority = new UnitClassType[] {UnitClassType.Minion, UnitClassType.Tower, UnitClassType.Hero, UnitClassType.Summoned};
            }

            public override IUnit GetBestTarget(IWorld world, Common.TargetFinder targetFinder, List<IUnit> targets, Geom2d.Vector position, float maxDistance, IUnit currentTarget = null, UnitClassValue[] priorities = null)
            {
                if (priorities != null)
                {
                    return base.GetBestTarget(world, targetFinder, targets, position, maxDistance, currentTarget, priorities);
                }
                // Defaults to searching every class. A current target narrows the search to
                // classes ranked strictly before its own: a Hero target (index 2) leaves only
                // Minion and Tower.
                int lastPriorityIndex = _creepPriority.Length;
                if (currentTarget != null)
                {
                    var unitClassType = currentTarget.ClassType.Value;
                    // The loop does not stop at the first match, so the last matching index wins;
                    // with distinct entries that is the only match.
                    for (int i = 0; i < _creepPriority.Length; i++)
                    {
                        if (unitClassType == _creepPriority[i])
                            lastPriorityIndex = i;
                    }
                }

                for (int i = 0; i < lastPriorityIndex; i++)
                {
                    var target = targetFinder.GetNearestTargetFromTargets(world, targets, position, maxDistance, _creepPriority[i] );
                    if (target != null)
                    {
                        return target;
                    }
                }
                // Nothing of higher rank was found, so the current target, possibly null, stays.
                return currentTarget;
            }
        }

        /// <summary>
        /// Walks caller-supplied class masks in order. The first mask with any candidate decides
        /// the result, and a current target is kept unless GetMorePriorityTarget ranks the
        /// candidate higher.
        /// </summary>
        protected class DefaultPriorityFilter : PriorityFilter
        {
            public DefaultPriorityFilter()
            {
            }

            public override IUnit GetBestTarget(IWorld world, TargetFinder targetFinder, List<IUnit> targets, Geom2d.Vector position, float maxDistance, IUnit currentTarget = null, UnitClassValue[] prioritiesMasks = null)
            {
                var filteredTarget = currentTarget;
                // With no masks, the current target is returned unchanged, which may be null.
                if (prioritiesMasks != null)
                {
                    for (int i = 0; i< prioritiesMasks.Length; i++)
                    {
                        // Passes each mask's Value as the class type, so the candidate is the
                        // best-scoring unit of that class.
                        var potencicalTarget = targetFinder.GetNearestTargetFromTargets(world, targets, position, maxDistance, prioritiesMasks[i].Value);
                        if (potencicalTarget != null)
                        {
                            if (currentTarget != null)
                            {
                                // The best candidate already is the current target, so no
                                // comparison is needed.
                                if (potencicalTarget.Id.Equals(currentTarget.Id))
                                {
                                    filteredTarget = potencicalTarget;    
                                }
                                else
                                {
                                    filteredTarget = GetMorePriorityTarget(currentTarget, potencicalTarget, prioritiesMasks);
                                }
                            }
                            else
                            {
                                filteredTarget = potencicalTarget;
                            }
                            return filteredTarget;
                        }
                    }
                }
                return currentTarget;
            }

            /// <summary>
            /// The candidate wins only when it matches a mask placed before the first mask the
            /// current target matches; a current target that matches no mask is always kept.
            /// Example: with masks [Hero, Minion], current Minion and candidate Hero, the candidate
            /// gets 0 and the current target 1, so the candidate is returned.
            /// </summary>
            private IUnit GetMorePriorityTarget(IUnit currentTarget, IUnit newTarget, UnitClassValue[] prioritiesMasks)
            {
                // Starts past every index, so a candidate that matches no earlier mask can never
                // win.
                int newTargetPriority = prioritiesMasks.Length + 1;
                int currentTargetPriority = 0;
                for (int i = 0; i < prioritiesMasks.Length; i++)
                {
                    if (prioritiesMasks[i].Matches(currentTarget.ClassType, true))
                    {
                        currentTargetPriority = i;
                        break;
                    }
                    if (prioritiesMasks[i].Matches(newTarget.ClassType, true))
                    {
                        newTargetPriority = i    ;
                    }
                }
                if (newTargetPriority < currentTargetPriority)
                {
                    return newTarget;
                }
                return currentTarget;
            }
        }
        
        protected abstract class PriorityFilter
        {
            public abstract IUnit GetBestTarget(IWorld world, TargetFinder targetFinder, List<IUnit>targets, Geom2d.Vector position, float maxDistance, IUnit currentTarget = null, UnitClassValue[] prioritiesMasks= null);
        }
        /// <summary>
        /// Caches the owner's candidate units by side; which lists exist is fixed by the side
        /// passed to the constructor.
        /// </summary>
        protected class TargetFinder
        {
            private IUnit _owner;
            private IEnumerable<IUnit> _enemies;
            private IEnumerable<IUnit> _team;
            public TargetFinder(IUnit unit, UnitSide targetsSide)
            {
                _owner = unit;
                // All creates both lists, Ally only the team list, Enemy only the enemy list, and
                // Self none. The lists stay empty until Refresh.
                switch (targetsSide)
                {
                        case UnitSide.All:
                            _enemies = new List<IUnit>();
                            _team = new List<IUnit>();
                            break;
                        case UnitSide.Ally:
                            _team = new List<IUnit>();
                            break;
                        case UnitSide.Enemy:
                            _enemies = new List<IUnit>();
                            break;
                        case UnitSide.Self:
                            break;
                }
            }

            /// <summary>
            /// Ally returns the team list and Self a fresh one-element list holding the owner.
            /// Every other side, including All, returns the enemy list. A side whose list was never
            /// created logs an error.
            /// </summary>
            private IEnumerable<IUnit> GetUnitsBySide(UnitSide side)
            {
                if (side == UnitSide.Ally)
                {
                    if (_team == null)
                    {
                        Log.e("Team array empty");
                    }
                    return _team;
                }
                else if (side == UnitSide.Self)
                {
                    List<IUnit> result = new List<IUnit>();
                    result.Add(_owner);
                    return result;
                }
                else
                {
                    if (_enemies == null)
                    {
                        Log.e("Enemies array empty");
                    }
                    return _enemies;
                }
            }

            public UnitSide GetUnitSide(IUnit unit, IWorld world)
            {
                // Never stays All: the owner itself is Self, a unit the topology calls hostile is
                // Enemy, and everything else is Ally.
                UnitSide side = UnitSide.All;
                if (unit.Id == _owner.Id)
                {
                    side = UnitSide.Self;
                }
                else if (world.Topology.IsEnemy(_owner.Role, unit.Role))
                {
                    side = UnitSide.Enemy;
                }
                else
                {
                    side = UnitSide.Ally;
                } 

                return side;
            }

            public List<IUnit> GetAllTargets(IWorld world, Geom2d.Vector position, float abilityDistance, UnitSide targetSide, UnitClassValue targetMask)
            {
                List<IUnit> result = new List<IUnit>();
                foreach (var unit in GetUnitsBySide(targetSide))
                {
                    if (unit.ClassType.Matches(targetMask))
                    {
                        // Distance is measured to the unit's body, and the range check is
                        // inclusive.
                        var distance = (world.GeometryManager.DistanceToUnitBody(position, unit));

                        if (distance <= abilityDistance )
                        {
                            result.Add(unit);
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Among units of the given class, returns the highest score, not simply the closest;
            /// maxDistance only normalizes distance and filters nothing. The first matching unit is
            /// taken whatever its score, ties keep the earlier unit, and null means no unit
            /// matched.
            /// </summary>
            public IUnit GetNearestTargetFromTargets(IWorld world, List<IUnit> units, Geom2d.Vector position, float maxDistance, UnitClassType unitType)
            {
                IUnit target = null;
                float maxScore = 0;
                for (int i = 0; i < units.Count(); ++i)
                {
                    var unit = units[i];
                    var isType = unit.ClassType.Matches(unitType);
                    if (!isType)
                        continue;
                    float score = GetTargetPriorityScore(world, unit, position, maxDistance);

                    if (target == null || score > maxScore)
                    {
                        target = unit;
                        maxScore = score;
                    }
                }
                return target;
            }

            public static float GetTargetPriorityScore(IWorld world, IUnit unit, Geom2d.Vector position, float maxDistance)
            {
                float distance = world.GeometryManager.DistanceToUnitBody(position, unit);
                // Distance becomes a fraction of maxDistance (3 of 6 gives 0.5), and a zero
                // maxDistance gives 0 instead of dividing by zero. Health becomes a percentage: 50
                // of 200 gives 25.
                float normalizedDistance = (maxDistance != 0) ?  distance / maxDistance : 0;
                float healthInPercents = (unit.Health / (float)unit.MaxHealth) * 100;

                return calcScore(world.MissionConstants, normalizedDistance, healthInPercents);
            }

            private static float calcScore(MissionConstants missionConstants, float normalizedDistance, float healthInPercents)
            {
                // The score is the product of the two mission table lookups, so a zero weight from
                // either table zeroes it.
                return missionConstants.DistancePriorityWeightTable.Interpolate(normalizedDistance)*missionConstants.HealthPriorityWeightTable.Interpolate(healthInPercents); 
            }

            /// <summary>
            /// Returns the first unit in list order whose class matches and that the optional
            /// predicate accepts. Position is not used, and null means none qualified.
            /// </summary>
            public IUnit GetRandomTargetFromTargets(List<IUnit> units, Geom2d.Vector position, UnitClassType unitType, Predicate<IUnit> selectCondition = null)
            {
                for (int i = 0; i < units.Count(); ++i)
                {
                    var unit = units[i];
                    var isType = unit.ClassType.Matches(unitType);
                    if (!isType)
                        continue;

                    var isValid = selectCondition != null ? selectCondition(unit) : true;

                    if (!isValid)
                        continue;

                    return unit;
                }
                return null;
            }

            public void Refresh(IWorld world)
            {
                    // Only lists the constructor created are refreshed. Each is replaced by the
                    // world's selection of all units (UnitMask) on that side relative to the
                    // owner.
                    if (_enemies != null)
                    {
                        ObjectSelectors.RoleClassSideObjectSelectorPredicate newPredicate = new ObjectSelectors.RoleClassSideObjectSelectorPredicate(world, _owner, UnitClassValue.UnitMask, UnitSide.Enemy);
                        _enemies = world.BaseSelector.TargetsTemp(_owner.Role, newPredicate);
                    }

                    if (_team != null)
                    {   
                        ObjectSelectors.RoleClassSideObjectSelectorPredicate newPredicate = new ObjectSelectors.RoleClassSideObjectSelectorPredicate(world, _owner, UnitClassValue.UnitMask, UnitSide.Ally);
                        _team = world.BaseSelector.TargetsTemp(_owner.Role, newPredicate);
                    }
            }
        }
        #endregion
    }
}
