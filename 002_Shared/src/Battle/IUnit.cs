/*
 * Read-only view of a battle unit and the enums it uses. IUnit extends IEntity with life state,
 * owning role, class, description id, animation, health and movement stats, abilities, runes and
 * aggro, plus targeting and control checks that are asked per role. IUnitParams holds status
 * flags, cast state and the Time until which the move, cast, attack and sky states last, with
 * queries that take a Time.
 */
using System;

namespace Shared.Battle
{
    /// <summary>
    /// Byte-backed; Idle is 0, so a default UnitAnimState reads as Idle.
    /// </summary>
    public enum UnitAnimState : byte
    {
        Idle,
        Runing,
        Dead,
        Revive,
        InCustomAnimation,
    }

	public interface IUnit : IEntity
	{
        bool IsAlive { get; }
        ID<Common.IMovementUser> CollisionCacheId { get; }
		BattleTopology.PlayerRole Role { get; }
		UnitClassValue ClassType { get; }
        short DescriptionId { get; }

        UnitAnimState State { get; }
        string AnimationName { get; }
        float AnimationSpeed { get; }

		int MaxHealth { get; }
		int Health { get; }
		float Speed { get; }
        float AttackSpeed { get; }
		float Size { get; }
		float VisibilityRadius { get; }
        
		IAbilitySet AbilitySet { get; }

        IUnitParams UnitParams { get; }
        IActiveRunes ActiveRunes { get; }
        Components.IAggroComponent Aggro { get; }
        TimeSpan CurrentIdlePeriod { get; }

        /// <summary>
        /// Targeting is asked per PlayerRole rather than stored as one flag, and so is control
        /// further down.
        /// </summary>
        bool CanBeTargetFor(BattleTopology.PlayerRole role);
        bool IsInBush { get; }
        bool IsControlledBy(BattleTopology.PlayerRole role);
    }

    /// <summary>
    /// Unknown is 0, so it is the default UnitMoveType.
    /// </summary>
    public enum UnitMoveType
    {
        Unknown,
        DashPushPull,
        TeleportBlink,
        Jump,
        Knockback,
    }

    public interface IUnitParams
    {
        uint UnitFlags { get; }
        uint VisibilityState { get; }

        bool NoSelfMove { get; }
        bool NoForceMove { get; }
        bool NoAttack { get; }
        bool NoCast { get; }
        bool Untargetable { get; }
        bool Unaffectable { get; }
        bool Invulnerable { get; }
        bool Freeze { get; }
        bool Hidden { get; }
        bool CatchLetalDamage { get; }
        bool InTheSky { get; }
        bool InTheSkyVisual { get; }

        bool Silence { get; }
        bool Blind { get; }
        bool Uncontrollable { get; }

        AbilityCastType CastingType { get; }
        bool Casting { get; }

        bool CanSelfMove { get; }
        bool CanForceMove { get; }

        /// <summary>
        /// Visibility is asked per role; IsVisibleExceptFor takes the one role to leave out.
        /// </summary>
        bool IsVisible(BattleTopology.PlayerRole role);
        bool IsVisibleExceptFor(BattleTopology.PlayerRole excludeRole);

        bool IsInBush { get;}
        bool VisibleInBush { get; }
        
        Time SelfMoveReadiness { get; }
        Time CastingTillTime { get; }
        Time NoCastTillTime { get; }
        Time NoAttackTillTime { get; }
        Time InTheSkyTillTime { get; }
        /// <summary>
        /// Each of these takes a Time, so state can be checked for a given moment that the caller
        /// supplies.
        /// </summary>
        bool ReleaseCastModeByTime(Time time);
        bool CanAttackByTime(Time time);
        bool CanCastByTime(Time time);
        bool CanMoveByTime(Time time);
    }
}
