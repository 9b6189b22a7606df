/*
 * Holds the AI's fixed view of one unit: identity, owner, team, spawner, type and ability slots.
 * UnitStates holds values copied from the engine unit. The constructor does not set player,
 * strategy, ownerIndex or states. The helper methods answer team, control and creep-kind questions
 * from these fields.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class Unit
            {
                public readonly Spawner spawner;
                public readonly Map map;

                public readonly ID<IEntity> id;
                public readonly ID<IEntity> ownerId;
                public readonly string tag;
                public readonly UnitDesc description;
                /// <summary>
                /// Stays -1 until something assigns it; the constructor leaves it unset.
                /// </summary>
                public int ownerIndex = -1;

                public readonly Team team;
                public readonly UnitType unitType;
                public readonly AbilitySlot[] activeSlots;
                public readonly IAbilityDescription summonersPower;

                /// <summary>
                /// The constructor does not assign this, so it holds zero health, size and radius
                /// until it is set.
                /// </summary>
                public UnitStates states;

                public Player player;

                public IEngineStrategy strategy;

                public Unit(string tag, Team hTeam, Spawner spawner, Map map, IUnit unitImpl, ID<IEntity> ownerId, UnitDesc description, UnitType unitType, IAbilityDescription summonersPower)
                {
                    id = unitImpl.Id;
                    this.ownerId = ownerId;
                    this.tag = tag;
                    this.team = hTeam;
                    this.spawner = spawner;
                    this.map = map;
                    this.description = description;
                    this.unitType = unitType;
                    // The array gets one slot per active slot type of the engine unit, but its
                    // entries stay null here.
                    activeSlots = new AbilitySlot[unitImpl.AbilitySet.GetSlotTypeIds(AbilitySlotType.Active).Length];
                    this.summonersPower = summonersPower;
                }

                public bool IsControlled()
                {
                    // A unit counts as controlled exactly when a player is attached.
                    return player != null;
                }

                public bool IsFountain()
                {
                    // A case-insensitive substring match on the tag.
                    return tag.ToLower().Contains("fountain");
                }

                public bool IsInTeam(Unit unit)
                {
                    // Compares the one-bit team ids, so any two units of the same team index
                    // match.
                    return team.id == unit.team.id;
                }

                public bool IsInTeam(Team team)
                {
                    return this.team.id == team.id;
                }

                public AbilitySlot GetActiveSlot(int index)
                {
                    return activeSlots[index];
                }

                public int GetActiveSlotsCount()
                {
                    return activeSlots.Length;
                }


                public Vector2D[] GetWayPoints()
                {
                    // A unit without a spawner has no waypoints and gets null.
                    return spawner == null ? null : spawner.wayPoints;
                }

                public CreepType GetCreepType()
                {
                    if (description == UnitDesc.Red_Melee_Creep || description == UnitDesc.Blue_Melee_Creep)
                        return CreepType.Melee;
                    if (description == UnitDesc.Red_Range_Creep || description == UnitDesc.Blue_Range_Creep)
                        return CreepType.Range;
                    // Every description not listed above, including non-creep units, falls through
                    // to Heavy.
                    return CreepType.Heavy;
                }

            }

            /// <summary>
            /// Copies the engine unit's maximum health, size, visibility radius and attack speed
            /// when it is built, so later engine changes do not reach it.
            /// </summary>
            protected struct UnitStates
            {
                public readonly int maxHealth;
                public readonly float size;
                public readonly float visibilityRadius;
                public readonly float attackSpeed;

                public UnitStates(IUnit unit)
                {
                    this.maxHealth = unit.MaxHealth;
                    this.size = unit.Size;
                    this.visibilityRadius = unit.VisibilityRadius;
                    this.attackSpeed = unit.AttackSpeed;
                }
            }

        }
    }
}
