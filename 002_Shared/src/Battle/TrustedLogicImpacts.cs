/*
 * Defines the battle impacts that a status applies to a unit, plus the tables that decide whether
 * a new impact may coexist with ones already on the unit. Each impact comes from a static
 * Construct that takes a pooled instance and fills it through ConstructInternal, which records
 * type, caster, target and owner in the LogicImpact base. LogicImpact.Activate assigns the impact
 * id and runs Apply, which registers restrictions or modifiers on the target keyed by that id.
 * Terminate runs Clear, which notifies the owner once, then releases the instance; Collect resets
 * every field. ImmutableRulesTable holds a fixed type-by-type matrix, and UnitRulesTable adds
 * per-unit overrides that can only reject.
 */
using UnityEngine;
using System.Collections.Generic;

using Shared.Pool;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        protected partial class InvisibilityImpact : LogicImpact
        {
            /// <summary>
            /// Takes an instance from the pool rather than allocating, so every field must be set
            /// again by ConstructInternal; the same pattern repeats in each impact class below.
            /// </summary>
            public static InvisibilityImpact Construct(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner = null)
            {
                InvisibilityImpact impact = ObjectPool<InvisibilityImpact>.Allocate();
                impact.ConstructInternal(casterId, target, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.Invisibility, casterId, target, owner);
            }

            protected override void Apply()
            {
                // Hides the target under this impact's Id, so the effect is tied to this impact
                // and can be matched to it later.
                mTarget.TrustedUnitParams.Hide(Id);
            }
        }
        
        protected class InvulnerabilityImpact : LogicImpact
        {
            public static InvulnerabilityImpact Construct(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner = null)
            {
                InvulnerabilityImpact impact = ObjectPool<InvulnerabilityImpact>.Allocate();
                impact.ConstructInternal(casterId, target, owner);
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.Invulnerability, casterId, target, owner);
            }

            protected override void Apply()
            {
                // Blocks incoming damage for as long as the entry under this impact's Id stays on
                // the target.
                mTarget.TrustedUnitParams.RestrictTakeDamage(Id);
            }
        }
        
        protected class JumpImpact : ForceMovementImpact
        {
            public static JumpImpact Construct(MoveStatus status)
            {
                JumpImpact impact = ObjectPool<JumpImpact>.Allocate();
                // All timing, caster and target data comes from the MoveStatus; the status is also
                // passed as the owner, so it is the one notified when the jump terminates.
                impact.ConstructInternal(ImpactType.Jump, status.CasterId, status.Target, status.StartTime, status.LifeTime, status.MoveStatusData.Animaton, true, status);
                
                return impact;
            }

            protected override void Apply()
            {
                // The ForceMovementImpact base is applied first, and then the target is lifted
                // until mTillTime with false as the last flag.
                base.Apply();

                mTarget.TrustedUnitParams.ToTheSky(Id, mTillTime, false);
            }
        }
        
        protected class KnockImpact : ForceMovementImpact
        {
            /// <summary>
            /// Convenience overload that unpacks caster, target, start time and lifetime from the
            /// MoveStatus and makes the status the owner.
            /// </summary>
            public static KnockImpact Construct(ImpactType type, MoveStatus status)
            {
                return Construct(type, status.CasterId, status.Target, status.StartTime, status.LifeTime, status);
            }
            
            public static KnockImpact Construct(ImpactType type, ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner = null)
            {
                KnockImpact impact = ObjectPool<KnockImpact>.Allocate();
                // Animation 0 and true are passed to the ForceMovementImpact base; unlike
                // JumpImpact, the caller chooses the impact type.
                impact.ConstructInternal(type, casterId, target, time, lifeTime, 0, true, owner);
                
                return impact;
            }

            protected override void Apply()
            {
                base.Apply();

                // Same call as JumpImpact but with true as the last flag, which is the only
                // difference between the two Apply methods.
                mTarget.TrustedUnitParams.ToTheSky(Id, mTillTime, true);
            }
        }
        
        protected class PolymorphImpact : LogicImpact
        {
            /// <summary>
            /// World reference used only to complete the target's active abilities when the
            /// polymorph is applied.
            /// </summary>
            private IServerWorld mWorld;
            
            private IPolymorphSData mData;
            
            /// <summary>
            /// End time of the casting and attacking locks, derived from start time and lifetime
            /// when the impact is built.
            /// </summary>
            protected Time mTillTime;

            public static PolymorphImpact Construct(IServerWorld world, ID<IEntity> casterId, ITrustedUnit target, IPolymorphSData data, Time time, DeltaTime lifeTime, ILogicImpactOwner owner = null)
            {
                PolymorphImpact impact = ObjectPool<PolymorphImpact>.Allocate();
                impact.ConstructInternal(world, casterId, target, data, time, lifeTime, owner);

                return impact;
            }

            private void ConstructInternal(IServerWorld world, ID<IEntity> casterId, ITrustedUnit target, IPolymorphSData data, Time time, DeltaTime lifeTime, ILogicImpactOwner owner)
            {
                // The base fields are set first, then the polymorph-specific ones; mTillTime is
                // computed once here, not on each Apply.
                ConstructInternal(ImpactType.Polymorph, casterId, target, owner);

                mWorld = world;
                mTillTime = Time.CropInfinity(time, lifeTime);
                mData = data;
            }
            
            protected override void Collect()
            {
                base.Collect();

                // Clears the references so a pooled instance holds on to neither the world nor the
                // data between uses.
                mWorld = null;
                mData = null;
                mTillTime = Time.Zero;
            }

            protected override void Apply()
            {
                // Swaps the target's unit description and death animation first; the
                // LockUseAbilities flag is also passed to the target, and it controls the two
                // restrictions below.
                mTarget.ApplyPolymorhp(mData.UnitDescriptionID, mData.DeathAnimationID, mData.LockUseAbilities);
                if (mData.LockUseAbilities)
                {
                    // Both locks use the same mTillTime and CasterId, so casting and attacking
                    // become available again at the same moment.
                    mTarget.TrustedUnitParams.RestrictCasting(Id, CasterId, mTillTime);
                    mTarget.TrustedUnitParams.RestrictAttacking(Id, CasterId, mTillTime);
                }
                // Abilities already in progress are completed by id on the world, so a cast
                // started before the polymorph does not go on afterwards.
                mWorld.CompleteActiveAbilities(mTarget.UnitUntrusted.Id);
                // A StartAnimationID of 0 is treated as none, and no animation is set.
                if (mData.StartAnimationID != 0)
                {
                    mTarget.TrustedUnitParams.SetAnimation(Id, CasterId, mData.StartAnimationID, false);
                }
                // This runs inside Apply, which Activate calls after assigning Id, so the applier
                // sees a valid id; with an invalid id it would return without applying anything.
                InitRestrictionApplier.Apply(Id, mTarget, mData.Restrictions);
            }

            protected override void Clear()
            {
                // The target's polymorph is undone before base.Clear, so the unit has its own form
                // again by the time the owner is told the impact terminated.
                mTarget.ClearPolymorhp();

                base.Clear();
            }
        }

        /// <summary>
        /// Revive reuses the TotalRestrictionImpact locks for the revive time and adds four more
        /// restrictions on top.
        /// </summary>
        protected class ReviveImpact : TotalRestrictionImpact
        {
            public static ReviveImpact Construct(IUnitImpl target, Time time, DeltaTime reviveTime, ILogicImpactOwner owner = null)
            {
                ReviveImpact impact = ObjectPool<ReviveImpact>.Allocate();
                impact.ConstructInternal(target, time, reviveTime, owner);

                return impact;
            }

            protected void ConstructInternal(IUnitImpl target, Time time, DeltaTime reviveTime, ILogicImpactOwner owner)
            {
                // The target's own Id is used as the caster, and 6 and true go to the
                // TotalRestrictionImpact ConstructInternal as the animation and force-moving flag.
                ConstructInternal(ImpactType.Revive, target.Id, target, time, reviveTime, 6, true, owner);
            }

            protected override void Apply()
            {
                // base.Apply first sets animation, self-move, force-move, casting and attacking
                // locks; the lines below then make the reviving unit immune to damage, targeting,
                // control and affects.
                base.Apply();

                mTarget.TrustedUnitParams.RestrictTakeDamage(Id);
                mTarget.TrustedUnitParams.RestrictTargeting(Id);
                mTarget.TrustedUnitParams.RestrictControl(Id);
                mTarget.TrustedUnitParams.RestrictAffects(Id);
            }
        }
        
        protected class RootImpact : LogicImpact
        {
            public static RootImpact Construct(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner = null)
            {
                RootImpact impact = ObjectPool<RootImpact>.Allocate();
                impact.ConstructInternal(casterId, target, time, lifeTime, owner);
                
                return impact;
            }

            /// <summary>
            /// Time until which the target cannot move on its own; force movement is blocked with
            /// no end time and lasts until the impact is cleared.
            /// </summary>
            private Time mMoveReadiness;

            protected void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.Root, casterId, target, owner);

                mMoveReadiness = Time.CropInfinity(time, lifeTime);
            }

            protected override void Collect()
            {
                base.Collect();

                mMoveReadiness = Time.Zero;
            }

            protected override void Apply()
            {
                // Self movement is time-limited to mMoveReadiness, while RestrictForceMoving takes
                // no time and depends only on this impact's Id staying registered.
                mTarget.TrustedUnitParams.RestrictSelfMoving(Id, mMoveReadiness);
                mTarget.TrustedUnitParams.RestrictForceMoving(Id);
            }
        }
        
        protected class RpgParameterModifierImpact : LogicImpact
        {
            /// <summary>
            /// Amount of the modifier; whether it is flat or percent depends on mIsPercent, and
            /// only for the parameters that accept that flag.
            /// </summary>
            private float mValue;
            private RpgParameter mRpgParameter;
            private bool mIsPercent;

            public static RpgParameterModifierImpact Construct(ID<IEntity> casterId, ITrustedUnit target, RpgParameter rpgParameter, float value, bool isPercent, ILogicImpactOwner owner = null)
            {
                RpgParameterModifierImpact impact = ObjectPool<RpgParameterModifierImpact>.Allocate();
                impact.ConstructInternal(casterId, target, rpgParameter, value, isPercent, owner);
                
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, RpgParameter rpgParameter, float value, bool isPercent, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.RpgParameterModifier, casterId, target, owner);

                mValue = value;
                mRpgParameter = rpgParameter;
                mIsPercent = isPercent;
            }

            protected override void Collect()
            {
                base.Collect();

                mValue = 0.0f;
                // RpgParameter.MAX is the reset value and has no case in Apply, so it falls to the
                // default branch.
                mRpgParameter = RpgParameter.MAX;
                mIsPercent = false;
            }

            protected override void Apply()
            {
                // Each parameter is routed to the defense, attack, speed or ability component that
                // owns it; all entries are keyed by Id so each impact adds its own modifier.
                switch (mRpgParameter)
                {
                    case RpgParameter.MaxHealth:
                        mTarget.TrustedUnitDefense.SetMaxHealthModifier(Id, mValue, mIsPercent);
                        break;
                    case RpgParameter.Armor:
                        mTarget.TrustedUnitDefense.SetArmorModifier(Id, mValue, mIsPercent);
                        break;
                    case RpgParameter.MagicResistance:
                        mTarget.TrustedUnitDefense.SetMagicResistanceModifier(Id, mValue, mIsPercent);
                        break;
                    case RpgParameter.HealthRegeneration:
                        mTarget.TrustedUnitDefense.SetHealthRegenerationModifier(Id, mValue, mIsPercent);
                        break;
                    case RpgParameter.AttackDamage:
                        mTarget.TrustedUnitAttack.SetAttackDamageModifier(Id, mValue, mIsPercent);
                        break;
                    case RpgParameter.ArmorPenetration:
                        mTarget.TrustedUnitAttack.SetArmorPenetrationModifier(Id, mValue, mIsPercent);
                        break;
                    case RpgParameter.CriticalStrikeChance:
                        // Critical strike chance and damage, attack speed, life steal, cooldown
                        // reduction, spell vamp and speed take no percent flag, so mIsPercent is
                        // ignored for them.
                        mTarget.TrustedUnitAttack.SetCriticalStrikeChanceModifier(Id, mValue);
                        break;
                    case RpgParameter.CriticalStrikeDamage:
                        mTarget.TrustedUnitAttack.SetCriticalStrikeDamageModifier(Id, mValue);
                        break;
                    case RpgParameter.AttackSpeed:
                        mTarget.TrustedUnitSpeed.SetAttackSpeedModifier(Id, mValue);
                        break;
                    case RpgParameter.LifeSteal:
                        mTarget.TrustedUnitDefense.SetLifeStealModifier(Id, mValue);
                        break;
                    case RpgParameter.AbilityPower:
                        mTarget.TrustedUnitAttack.SetAbilityPowerModifier(Id, mValue, mIsPercent);
                        break;
                    case RpgParameter.MagicPenetration:
                        mTarget.TrustedUnitAttack.SetMagicPenetrationModifier(Id, mValue, mIsPercent);
                        break;
                    case RpgParameter.CooldownReduction:
                        mTarget.TrustedUnitAbility.SetCooldownReductionModifier(Id, mValue);
                        break;
                    case RpgParameter.SpellVamp:
                        mTarget.TrustedUnitDefense.SetSpellVampModifier(Id, mValue);
                        break;
                    case RpgParameter.Speed:
                        mTarget.TrustedUnitSpeed.SetSpeedModifier(Id, mValue);
                        break;
                    default:
                        // An unhandled parameter is only logged; nothing is changed on the target
                        // and the impact still becomes active.
                        Log.e("RPG parameter {0} is not supported", mRpgParameter);
                        break;
                }
            }
        }
        
        protected class ShieldImpact : LogicImpact
        {
            /// <summary>
            /// Shield amount handed to the target's defense under this impact's Id.
            /// </summary>
            private float mValue;

            public static ShieldImpact Construct(ID<IEntity> casterId, ITrustedUnit target, float value, ILogicImpactOwner owner = null)
            {
                ShieldImpact impact = ObjectPool<ShieldImpact>.Allocate();
                impact.ConstructInternal(casterId, target, value, owner);
                
                return impact;
            }

            protected void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, float value, ILogicImpactOwner owner)
            {
                // The recorded type is ImpactType.DamageReduce, so interaction tables look this
                // impact up under that type, not a shield type.
                ConstructInternal(ImpactType.DamageReduce, casterId, target, owner);

                mValue = value;
            }

            protected override void Collect()
            {
                base.Collect();

                mValue = 0.0f;
            }

            protected override void Apply()
            {
                mTarget.TrustedUnitDefense.AddShield(Id, mValue);
            }
        }
        
        protected class SilenceImpact : LogicImpact
        {
            /// <summary>
            /// End time of the casting lock, computed once from start time and lifetime.
            /// </summary>
            private Time mTillTime;

            public static SilenceImpact Construct(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner = null)
            {
                SilenceImpact impact = ObjectPool<SilenceImpact>.Allocate();
                impact.ConstructInternal(casterId, target, time, lifeTime, owner);
                
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.Silence, casterId, target, owner);

                mTillTime = Time.CropInfinity(time, lifeTime);
            }

            protected override void Collect()
            {
                base.Collect();
                
                mTillTime = Time.Zero;
            }

            protected override void Apply()
            {
                // Casting is locked until mTillTime for this caster, and Silence is also set under
                // the same Id.
                mTarget.TrustedUnitParams.RestrictCasting(Id, CasterId, mTillTime);
                mTarget.TrustedUnitParams.Silence(Id);
            }
        }
        
        protected class StasisImpact : TotalRestrictionImpact
        {
            public static StasisImpact Construct(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner = null)
            {
                StasisImpact impact = ObjectPool<StasisImpact>.Allocate();
                impact.ConstructInternal(casterId, target, time, lifeTime, owner);
                
                return impact;
            }

            protected void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, ILogicImpactOwner owner)
            {
                // Animation 0, and true so force movement is locked as well as self movement.
                ConstructInternal(ImpactType.Stasis, casterId, target, time, lifeTime, 0, true, owner);
            }

            protected override void Apply()
            {
                // base.Apply sets the animation and the movement, casting and attacking locks;
                // Stasis then freezes the unit and makes it unaffectable and untargetable.
                base.Apply();

                mTarget.TrustedUnitParams.Freeze(Id);
                mTarget.TrustedUnitParams.RestrictAffects(Id);
                mTarget.TrustedUnitParams.RestrictTargeting(Id);
            }
        }
        
        protected class StatusImmunityImpact : LogicImpact
        {
            /// <summary>
            /// Describes which statuses the target becomes immune to; the same object selects which
            /// statuses are cancelled when mDispell is set.
            /// </summary>
            private IStatusCheckParams mImmunityParams;
            /// <summary>
            /// When true, statuses that already match mImmunityParams are cancelled as well as
            /// blocked from now on.
            /// </summary>
            private bool mDispell;
            private IStatusInfo mStatus;
            
            public static StatusImmunityImpact Construct(IStatusInfo status, ID<IEntity> casterId, ITrustedUnit target, IStatusCheckParams immunityParams, bool dispell, ILogicImpactOwner owner = null)
            {
                StatusImmunityImpact impact = ObjectPool<StatusImmunityImpact>.Allocate();
                impact.ConstructInternal(status, casterId, target, immunityParams, dispell, owner);
                
                return impact;
            }

            private void ConstructInternal(IStatusInfo status, ID<IEntity> casterId, ITrustedUnit target, IStatusCheckParams immunityParams, bool dispell, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.StatusImmunity, casterId, target, owner);

                mStatus = status;
                mImmunityParams = immunityParams;
                mDispell = dispell;
            }

            protected override void Collect()
            {
                base.Collect();
                
                mImmunityParams = null;
                mDispell = false;
            }

            protected override void Apply()
            {
                // Immunity is set before the dispel, so the cancel step runs with the immunity
                // already registered under Id.
                mTarget.LogicSet.SetStatusImmunity(Id, mImmunityParams);
                if (mDispell)
                {
                    // The StatusId of mStatus is passed along with the check params to
                    // CancelStatus.
                    mTarget.LogicSet.CancelStatus(mImmunityParams, mStatus.StatusId);
                }
            }
        }

        protected static class InitRestrictionApplier
        {
            /// <summary>
            /// Shared by PolymorphImpact and SummonImpact; each set flag adds one restriction keyed
            /// by impactId, so clearing that id removes them together.
            /// </summary>
            public static void Apply(ID<LogicImpact> impactId, ITrustedUnit target, IInitRestrictions restrictions)
            {
                // An invalid id, null target or null restrictions makes the call a no-op, so a
                // summon or polymorph without restriction data applies nothing here.
                if (!impactId.IsValid || target == null || restrictions == null)
                    return;
                
                if (restrictions.NoSelfMove)
                {
                    // Unlike RootImpact, self movement is locked until Time.Infinity, so it ends
                    // only when the entry for impactId is removed.
                    target.TrustedUnitParams.RestrictSelfMoving(impactId, Time.Infinity);
                }

                if (restrictions.NoForceMove)
                {
                    target.TrustedUnitParams.RestrictForceMoving(impactId);
                }
                
                if (restrictions.Uncontrollable)
                {
                    target.TrustedUnitParams.RestrictControl(impactId);
                }
                
                if (restrictions.Untargetable)
                {
                    target.TrustedUnitParams.RestrictTargeting(impactId);
                }
                
                if (restrictions.Unaffectable)
                {
                    target.TrustedUnitParams.RestrictAffects(impactId);
                }
            }
        }
        
        protected class SummonImpact : LogicImpact
        {
            /// <summary>
            /// Restrictions applied to the summoned unit when the impact is activated; null means
            /// none.
            /// </summary>
            private IInitRestrictions mRestrictions;

            public static SummonImpact Construct(ID<IEntity> casterId, ITrustedUnit target, IInitRestrictions restrictions, ILogicImpactOwner owner = null)
            {
                SummonImpact impact = ObjectPool<SummonImpact>.Allocate();
                impact.ConstructInternal(casterId, target, restrictions, owner);
                
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, IInitRestrictions restrictions, ILogicImpactOwner owner)
            {
                base.ConstructInternal(ImpactType.Summon, casterId, target, owner);

                mRestrictions = restrictions;
            }

            protected override void Collect()
            {
                base.Collect();
                
                mRestrictions = null;
            }

            protected override void Apply()
            {
                // The summon impact does nothing beyond the restriction flags handed to the
                // applier.
                InitRestrictionApplier.Apply(Id, mTarget, mRestrictions);
            }
        }
        
        protected class TotalRestrictionImpact : CustomAnimImpact
        {
            /// <summary>
            /// End time shared by the self-move, casting and attacking locks; protected so
            /// subclasses can read it.
            /// </summary>
            protected Time mTillTime;
            /// <summary>
            /// Set from the propagate argument; when false, only self movement is locked and force
            /// movement stays possible.
            /// </summary>
            private bool mRestrictForceMoving;

            public static TotalRestrictionImpact Construct(ImpactType type, ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, byte animation, bool restrictForceMoving, ILogicImpactOwner owner = null)
            {
                TotalRestrictionImpact impact = ObjectPool<TotalRestrictionImpact>.Allocate();
                impact.ConstructInternal(type, casterId, target, time, lifeTime, animation, restrictForceMoving, owner);
                
                return impact;
            }

            protected void ConstructInternal(ImpactType type, ID<IEntity> casterId, ITrustedUnit target, Time time, DeltaTime lifeTime, byte animation, bool propagate, ILogicImpactOwner owner)
            {
                // The animation reaches CustomAnimImpact with false as the fifth argument;
                // mTillTime is computed once from the start time and lifetime.
                ConstructInternal(type, casterId, target, animation, false, owner);

                mTillTime = Time.CropInfinity(time, lifeTime);
                mRestrictForceMoving = propagate;
            }

            protected override void Collect()
            {
                base.Collect();
                
                mTillTime = Time.Zero;
                mRestrictForceMoving = false;
            }

            protected override void Apply()
            {
                // The CustomAnimImpact base is applied before the locks, then self-move, optional
                // force-move, casting and attacking are all bound to this Id.
                base.Apply();
                
                // Self movement, casting and attacking all end at mTillTime, while force movement
                // has no time argument and stays locked until Id is removed.
                mTarget.TrustedUnitParams.RestrictSelfMoving(Id, mTillTime);
                if (mRestrictForceMoving)
                {
                    mTarget.TrustedUnitParams.RestrictForceMoving(Id);
                }
                mTarget.TrustedUnitParams.RestrictCasting(Id, CasterId, mTillTime);
                mTarget.TrustedUnitParams.RestrictAttacking(Id, CasterId, mTillTime);
            }
        }
        
        protected class UnaffectableImpact : LogicImpact
        {
            public static UnaffectableImpact Construct(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner = null)
            {
                UnaffectableImpact impact = ObjectPool<UnaffectableImpact>.Allocate();
                impact.ConstructInternal(casterId, target, owner);
                
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.Unaffectable, casterId, target, owner);
            }

            protected override void Apply()
            {
                // Makes the target unaffectable for as long as the entry under this Id remains.
                mTarget.TrustedUnitParams.RestrictAffects(Id);
            }
        }
        
        protected class UncontrollableImpact : LogicImpact
        {
            public static UncontrollableImpact Construct(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner = null)
            {
                UncontrollableImpact impact = ObjectPool<UncontrollableImpact>.Allocate();
                impact.ConstructInternal(casterId, target, owner);
                
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.Uncontrollable, casterId, target, owner);
            }

            protected override void Apply()
            {
                // Takes control away from the unit under this Id.
                mTarget.TrustedUnitParams.RestrictControl(Id);
            }
        }
        
        protected class UntargetableImpact : LogicImpact
        {
            public static UntargetableImpact Construct(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner = null)
            {
                UntargetableImpact impact = ObjectPool<UntargetableImpact>.Allocate();
                impact.ConstructInternal(casterId, target, owner);
                
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.Untargetable, casterId, target, owner);
            }

            protected override void Apply()
            {
                // Removes the target from targeting while this impact's Id is registered.
                mTarget.TrustedUnitParams.RestrictTargeting(Id);
            }
        }
        
        protected class VisibleInBushImpact : LogicImpact
        {
            public static VisibleInBushImpact Construct(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner = null)
            {
                VisibleInBushImpact impact = ObjectPool<VisibleInBushImpact>.Allocate();
                impact.ConstructInternal(casterId, target, owner);
                
                return impact;
            }

            private void ConstructInternal(ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner)
            {
                ConstructInternal(ImpactType.VisibleInBush, casterId, target, owner);
            }

            protected override void Apply()
            {
                // Under this Id, the target loses the ability to hide in bushes.
                mTarget.TrustedUnitParams.RestrictHideInBush(Id);
            }
        }
        
        protected class ImmutableRulesTable : IImpactInteractionTable
        {
            // rules[second, first]
            private readonly int[,] mRules = new int[,]
            {
                { 0, 3, 0, 0, 0, 3, 0, 0, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 3, 0, 3, 3, 3, 3, 2, 2, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 0, 3, 0, 0, 0, 3, 0, 0, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 0, 3, 0, 0, 0, 0, 0, 0, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 0, 3, 0, 0, 0, 0, 0, 0, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 3, 3, 3, 0, 0, 0, 0, 3, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 1, 4, 1, 0, 0, 2, 0, 3, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 1, 4, 1, 0, 0, 2, 0, 3, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 1, 3, 1, 3, 3, 3, 0, 3, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 3, 3, 3, 3, 3, 3, 0, 3, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 3, 3, 3, 3, 3, 3, 0, 3, 3, 3, 3, 3, 3, 3, 3, 3 },
                { 3, 3, 3, 3, 3, 3, 0, 3, 3, 3, 3, 4, 4, 4, 4, 3 },
                { 3, 3, 3, 3, 3, 3, 0, 3, 3, 3, 3, 4, 4, 4, 4, 3 },
                { 3, 3, 3, 3, 3, 3, 0, 3, 3, 3, 3, 4, 4, 4, 4, 3 },
                { 3, 3, 3, 3, 3, 3, 0, 3, 3, 3, 3, 4, 4, 4, 4, 3 },
                { 2, 2, 2, 2, 2, 2, 0, 3, 3, 3, 3, 3, 3, 3, 3, 5 },
            };
            /// <summary>
            /// Returned by Rule when either type falls outside the matrix; mRules is 16 by 16, so
            /// any type whose int value is 16 or more gets this rule in both positions.
            /// </summary>
            private InteractionRule mDefaultRule = InteractionRule.Apply;
            
            /// <summary>
            /// Prints the matrix row by row in C# initializer form, each row as "\t{a, b, ...},\n",
            /// for debugging.
            /// </summary>
            public override string ToString()
            {
                string debugString = string.Empty;
                    
                debugString += "{\n";
                for (int i = 0; i < mRules.GetLength(0); i++)
                {
                    debugString += "\t{";
                    for (int j = 0; j < mRules.GetLength(1); j++)
                    {
                        debugString += (j > 0 ? ", " : string.Empty) + mRules[i, j];
                    }
                    debugString += "},\n";
                }
                debugString += "}\n";
                    
                return debugString;
            }

            /// <summary>
            /// Row is the second impact's type and column the first's, matching the rules[second,
            /// first] note; the stored int is cast straight to InteractionRule.
            /// </summary>
            public InteractionRule Rule(ImpactType second, ImpactType first)
            {
                // Only upper bounds are checked, against the actual array dimensions from
                // GetLength, so a larger matrix needs no change here.
                if((int)second >=  mRules.GetLength(0) || (int)first >= mRules.GetLength(1)) return mDefaultRule;
                return (InteractionRule)mRules[(int)second, (int)first];
            }
        }

        protected class UnitRulesTable : IImpactInteractionTable
        {
            /// <summary>
            /// One per-unit override registered by an impact: while enabled, it rejects the listed
            /// types when they meet an impact of type.
            /// </summary>
            protected class Overrides
            {
                public ID<LogicImpact> id;
                public ImpactType type;
                /// <summary>
                /// Int values of ImpactType; kept as an IEnumerable and enumerated on every lookup.
                /// </summary>
                public IEnumerable<int> overrideRules;
                /// <summary>
                /// Overrides start enabled; DisableChanges and EnableChanges toggle this flag
                /// without removing the entry.
                /// </summary>
                public bool enabled;

                public Overrides(ID<LogicImpact> id, ImpactType type, IEnumerable<int> overrideRules)
                {
                    this.id = id;
                    this.type = type;
                    this.overrideRules = overrideRules;
                    this.enabled = true;
                }
            }
            
            /// <summary>
            /// Table consulted when neither the impact itself nor any override rejects, usually an
            /// ImmutableRulesTable.
            /// </summary>
            private IImpactInteractionTable mReference;
            private List<Overrides> mOverrides;

            public UnitRulesTable(IImpactInteractionTable reference)
            {
                mReference = reference;
            }

            /// <summary>
            /// Checks in three steps, stopping at the first result other than Apply: the existing
            /// impact's own CanApplyRule, then the overrides, then the reference table.
            /// </summary>
            public InteractionRule CanApplyRule(LogicImpact secondImpact, ImpactType firsType)
            {
                InteractionRule rule = secondImpact.CanApplyRule(firsType);
                if (rule != InteractionRule.Apply) return rule;
                    
                return Rule(secondImpact.Type, firsType);
            }

            public InteractionRule Rule(ImpactType second, ImpactType first)
            {
                // Overrides can only return Reject or Apply, so they can add rejections but never
                // allow a pair the reference table rejects.
                InteractionRule rule = GetOverridedRule(second, first);
                if (rule != InteractionRule.Apply) return rule;
                    
                return mReference.Rule(second, first);
            }
            
            /// <summary>
            /// Example: after Change(id, ImpactType.Root, new[] { (int)ImpactType.Jump }),
            /// Rule(Jump, Root) returns Reject, while Rule(Jump, Silence) finds no matching
            /// override and falls to the reference table.
            /// </summary>
            public InteractionRule GetOverridedRule(ImpactType second, ImpactType first)
            {
                if (mOverrides != null)
                {
                    foreach (Overrides overrides in mOverrides)
                    {
                        // Disabled entries are skipped, and entries match on the first type only;
                        // the second type is then searched in their list.
                        if (overrides.enabled && overrides.type == first)
                        {
                            foreach (int i in overrides.overrideRules)
                            {
                                if (second == (ImpactType)i)
                                    return InteractionRule.Reject;
                            }
                        }
                    }
                }
                    
                return InteractionRule.Apply;
            }
            
            /// <summary>
            /// Calls with an invalid id or null list are ignored; the list is created on first use,
            /// and repeated calls with the same id add separate entries.
            /// </summary>
            public void Change(ID<LogicImpact> id, ImpactType type, IEnumerable<int> overrideRules)
            {
                if (!id.IsValid || overrideRules == null)
                    return;

                if (mOverrides == null)
                {
                    mOverrides = new List<Overrides>();
                }
                    
                Overrides overrides = new Overrides(id, type, overrideRules);
                mOverrides.Add(overrides);
            }
            
            /// <summary>
            /// Only the first entry with this id is disabled; any later entries added under the
            /// same id stay enabled.
            /// </summary>
            public void DisableChanges(ID<LogicImpact> id)
            {
                if (mOverrides == null || !id.IsValid)
                {
                    return;
                }
                    
                foreach (Overrides overrides in mOverrides)
                {
                    if (overrides.id == id)
                    {
                        overrides.enabled = false;
                        break;
                    }
                }
            }
            /// <summary>
            /// Re-enables only the first entry whose id matches; calls with no list or an invalid
            /// id do nothing.
            /// </summary>
            public void EnableChanges(ID<LogicImpact> id)
            {
                if (mOverrides == null || !id.IsValid)
                {
                    return;
                }
                    
                foreach (Overrides overrides in mOverrides)
                {
                    if (overrides.id == id)
                    {
                        overrides.enabled = true;
                        break;
                    }
                }
            }
            /// <summary>
            /// Removes only the first matching entry; the break right after Remove ends the
            /// foreach, which List&lt;T&gt; would otherwise fail with InvalidOperationException on
            /// its next step.
            /// </summary>
            public void RemoveChanges(ID<LogicImpact> id)
            {
                if (mOverrides == null || !id.IsValid)
                {
                    return;
                }
                    
                foreach (Overrides overrides in mOverrides)
                {
                    if (overrides.id == id)
                    {
                        mOverrides.Remove(overrides);
                        break;
                    }
                }
            }
        }
        
        protected abstract partial class LogicImpact : Collectable
        {
            /// <summary>
            /// Stays Invalid until Activate; every restriction call in Apply uses this value as its
            /// key.
            /// </summary>
            private ID<LogicImpact> mId = ID<LogicImpact>.Invalid;
            public ID<LogicImpact> Id { get { return mId; } }
            
            private ID<IEntity> mCasterId;
            public ID<IEntity> CasterId { get { return mCasterId; } }

            private ImpactType mType;
            public ImpactType Type { get { return mType; } }
            
            /// <summary>
            /// Unit the impact acts on; null after Collect, so Apply and Clear must only run on a
            /// constructed instance.
            /// </summary>
            protected ITrustedUnit mTarget;

            private LogicImpactState mState;
            public LogicImpactState State { get { return mState; } }

            /// <summary>
            /// State moves Constructed to Activated in Activate, to Terminated in Clear, and to
            /// Collected in Collect.
            /// </summary>
            public bool CanActivate  { get { return mState == LogicImpactState.Constructed; } }
            public bool IsActive  { get { return mState == LogicImpactState.Activated; } }

            /// <summary>
            /// Notified once when the impact terminates; may be null, in which case nothing is
            /// notified.
            /// </summary>
            protected ILogicImpactOwner mImpactOwner;

            /// <summary>
            /// Called by every subclass ConstructInternal first; it resets the state to
            /// Constructed, so a pooled instance can be activated again.
            /// </summary>
            protected void ConstructInternal(ImpactType type, ID<IEntity> casterId, ITrustedUnit target, ILogicImpactOwner owner)
            {
                mType = type;
                mCasterId = casterId;
                mTarget = target;
                mImpactOwner = owner;
                mState = LogicImpactState.Constructed;
            }

            public void Activate(ID<LogicImpact> id)
            {
                // The id is assigned before Apply because subclasses key their restrictions and
                // modifiers by Id.
                mId = id;
                Apply();
                // State becomes Activated only after Apply returns, so while Apply runs, IsActive
                // is still false.
                mState = LogicImpactState.Activated;
            }

            public void Terminate()
            {
                // Clear runs first, so subclasses undo their effects and the owner is notified
                // before the instance is released.
                Clear();

                if (!IsCollected)
                {
                    Release();
                }
            }

            protected virtual void Clear()
            {
                // The state check makes Clear idempotent, so the owner hears about a termination
                // only once even if Clear is reached twice.
                if (mState != LogicImpactState.Terminated)
                {
                    mState = LogicImpactState.Terminated;
                    if (mImpactOwner != null)
                    {
                        mImpactOwner.ImpactTerminated(this);
                    }
                }
            }
            
            /// <summary>
            /// Subclass overrides call this through base.Collect and then reset their own fields;
            /// ImpactType.MAX and Invalid ids mark an instance that holds no impact.
            /// </summary>
            protected override void Collect()
            {
                mType = ImpactType.MAX;
                mId = ID<LogicImpact>.Invalid;
                mCasterId = ID<IEntity>.Invalid;
                mTarget = null;
                mImpactOwner = null;
                mState = LogicImpactState.Collected;
            }

            /// <summary>
            /// Empty because all per-use state is set again by ConstructInternal after allocation.
            /// </summary>
            protected override void Restore()
            {
            }
        }
    }
}
