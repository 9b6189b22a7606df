/*
 * Server-side battle components for a unit: a destroy flag, an attack-stat component, a defense
 * component that owns health, shields and damage intake, and the parameter fields of a unit's
 * param set. Each stat component keeps growth parameters and modifier holders. Init stores the
 * growth parameters and base values; UpdateBaseParamValues then evaluates them with the PVP model,
 * team progress, level and owner class, and feeds the results to the holders as base values. The
 * cached stat fields are written only by the Update* callbacks handed to the holders, each of
 * which limits the value before storing it. Damage goes through two steps: the attacker's
 * Outgoing*Damage applies the crit roll and outgoing modifiers, then the defender's ApplyDamage
 * applies resistances, incoming modifiers, shields, lethal-damage catching and the health change.
 * Init must run before UpdateTeamProgress, because the growth parameters are unset until Init
 * assigns them.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        protected partial class EntityDomainImpl: EntityDomain
        {
            /// <summary>
            /// Wraps the entity core and holds a one-way flag that tells whether the entity may be
            /// destroyed.
            /// </summary>
            protected class TrustedEntityExistenceComponent: ComponentWrapper<EntityCoreComponent, IEntityData>, ITrustedEntityExistenceComponent
            {
                /// <summary>
                /// Starts false. Only MarkForDestroy changes it, and nothing in this class resets
                /// it.
                /// </summary>
                private bool mIsReadyToDestroy;

                public TrustedEntityExistenceComponent(EntityCoreComponent core)
                    : base(core.Owner, core)
                {
                    mIsReadyToDestroy = false;
                }

                #region ITrustedEntityExistenceComponent implementation

                public bool IsReadyToDestroy
                {
                    get
                    {
                        return mIsReadyToDestroy;
                    }
                }

                /// <summary>
                /// Sets the destroy flag for good. Repeated calls have no further effect.
                /// </summary>
                public void MarkForDestroy()
                {
                    mIsReadyToDestroy = true;
                }

                #endregion
            }

            /// <summary>
            /// Unlike the other components here, it does not wrap a core component. It keeps its
            /// owner and world directly and computes the attacker's side of damage.
            /// </summary>
            protected class TrustedUnitAttackComponent:
                ITrustedUnitParamsProvider,
                ITrustedUnitAttack
            {
                #region RpgParams

                /// <summary>
                /// Complex holders for stats whose Set* methods accept either absolute or relative
                /// modifiers. Their base values come from the growth parameters in
                /// UpdateBaseParamValues.
                /// </summary>
                private RpgParamHolderComplex mAbilityPowerModifier;
                private RpgParamHolderComplex mAttackDamageModifier;
                private RpgParamHolderComplex mMagicPenetrationModifier;
                private RpgParamHolderComplex mArmorPenetrationModifier;

                /// <summary>
                /// Single holders created with ParamUseMode.FirstUse. Their Set* methods always
                /// pass isRelative as true, and their base values come straight from Init.
                /// </summary>
                private RpgParamHolderSingle mCriticalStrikeChanceModifier;
                private RpgParamHolderSingle mCriticalStrikeDamageModifier;

                /// <summary>
                /// Combines the outgoing amplifiers and reductions registered by impact id. It is
                /// used by both outgoing damage methods.
                /// </summary>
                private RpgParamHolderDamageModify mOutgoingDamageModifier;

                #endregion

                /// <summary>
                /// Growth parameters assigned in Init and re-evaluated whenever team progress
                /// changes. Until Init runs they are unset.
                /// </summary>
                private FloatGrowParameter mAbilityPowerParam;
                private FloatGrowParameter mAttackDamageParam;
                private FloatGrowParameter mMagicPenetrationParam;
                private FloatGrowParameter mArmorPenetrationParam;

                /// <summary>
                /// Stored as float, although Init and UpdateTeamProgress receive ints. They are
                /// passed unchanged to Evaluate.
                /// </summary>
                private float mTeamProgress;
                private float mLevel;

                /// <summary>
                /// Final stat values that the getters expose. Each is written only by its Update*
                /// callback, after a lower limit of 0.
                /// </summary>
                private float mAbilityPower;
                private float mAttackDamage;
                private float mMagicPenetration;
                private float mArmorPenetration;

                private float mCriticalStrikeChance;
                private float mCriticalStrikeDamage;

                private IUnitImpl mOwner;
                private IServerWorld mWorld;

                public TrustedUnitAttackComponent(IUnitImpl owner, IServerWorld world)
                {
                    mOwner = owner;
                    mWorld = world;

                    mAbilityPowerModifier = new RpgParamHolderComplex(UpdateAbilityPowerModifier);
                    mAttackDamageModifier = new RpgParamHolderComplex(UpdateAttackDamageModifier);
                    mMagicPenetrationModifier = new RpgParamHolderComplex(UpdateMagicPenetrationModifier);
                    mArmorPenetrationModifier = new RpgParamHolderComplex(UpdateArmorPenetrationModifier);

                    mCriticalStrikeChanceModifier = new RpgParamHolderSingle(UpdateCriticalStrikeChanceModifier, ParamUseMode.FirstUse, true);
                    mCriticalStrikeDamageModifier = new RpgParamHolderSingle(UpdateCriticalStrikeDamageModifier, ParamUseMode.FirstUse, true);

                    // The second argument is false here and true for the defense component's
                    // incoming holder. It is what tells the two holder instances apart.
                    mOutgoingDamageModifier = new RpgParamHolderDamageModify(mWorld, false);
                }

                #region ITrustedUnitAttack implementation

                public float AbilityPower { get { return mAbilityPower; } }
                public float AttackDamage { get { return mAttackDamage; } }
                public float MagicPenetration { get { return mMagicPenetration; } }
                public float ArmorPenetration { get { return mArmorPenetration; } }

                public float CriticalStrikeChance { get { return mCriticalStrikeChance; } }
                public float CriticalStrikeDamage { get { return mCriticalStrikeDamage; } }

                public IUnitImpl Owner { get { return mOwner; } }

                #endregion

                #region ITrustedUnitParamsProvider implementation

                /// <summary>
                /// Lazily yields every parameter of every holder in a fixed order: the four complex
                /// stats, the two crit singles, then the outgoing damage holder. Holder state is
                /// read when the caller enumerates, not when the method is called.
                /// </summary>
                public IEnumerable<IUnitParameter> Parameters()
                {
                    foreach (var param in mAbilityPowerModifier.Parameters())
                        yield return param;

                    foreach (var param in mAttackDamageModifier.Parameters())
                        yield return param;

                    foreach (var param in mMagicPenetrationModifier.Parameters())
                        yield return param;

                    foreach (var param in mArmorPenetrationModifier.Parameters())
                        yield return param;

                    yield return mCriticalStrikeChanceModifier.Parameter;
                    yield return mCriticalStrikeDamageModifier.Parameter;

                    foreach (var param in mOutgoingDamageModifier.Parameters())
                        yield return param;
                }

                /// <summary>
                /// The crit bases are set directly. The other four stats need the growth
                /// parameters, so these are assigned before UpdateBaseParamValues evaluates them.
                /// </summary>
                public void Init(IInitRPGParams rpgParams, int level, int teamProgress)
                {
                    mCriticalStrikeChanceModifier.InitBaseValue(rpgParams.CriticalStrikeChanceBase);
                    mCriticalStrikeDamageModifier.InitBaseValue(rpgParams.CriticalStrikeDamageBase);

                    mAbilityPowerParam = rpgParams.AbilityPower;
                    mAttackDamageParam = rpgParams.AttackDamage;
                    mMagicPenetrationParam = rpgParams.MagicPenetration;
                    mArmorPenetrationParam = rpgParams.ArmorPenetration;

                    mLevel = level;
                    mTeamProgress = teamProgress;

                    UpdateBaseParamValues();
                }

                #endregion

                /// <summary>
                /// Re-evaluates only the four growth-based stats. The crit base values set in Init
                /// stay as they were.
                /// </summary>
                public void UpdateTeamProgress(int teamProgress)
                {
                    mTeamProgress = teamProgress;

                    UpdateBaseParamValues();
                }

                /// <summary>
                /// Evaluates each growth parameter and makes the result the new base value of its
                /// holder. Modifiers already registered on the holders are kept. Owner.ClassType is
                /// read again on every call.
                /// </summary>
                private void UpdateBaseParamValues()
                {
                    var ownerClass = Owner.ClassType;

                    mAbilityPowerModifier.InitBaseValue(  mAbilityPowerParam.Evaluate(GrowthModel.PVP, mTeamProgress, mLevel, ownerClass));
                    mAttackDamageModifier.InitBaseValue(  mAttackDamageParam.Evaluate(GrowthModel.PVP, mTeamProgress, mLevel, ownerClass));
                    mMagicPenetrationModifier.InitBaseValue(  mMagicPenetrationParam.Evaluate(GrowthModel.PVP, mTeamProgress, mLevel, ownerClass));
                    mArmorPenetrationModifier.InitBaseValue(  mArmorPenetrationParam.Evaluate(GrowthModel.PVP, mTeamProgress, mLevel, ownerClass));
                }

                #region Modifiers

                #region AbilityPowerModifier
                /// <summary>
                /// Registers or replaces an impact-keyed modifier. The caller chooses whether the
                /// value is absolute or relative to the base.
                /// </summary>
                public void SetAbilityPowerModifier(ID<LogicImpact> impactId, float value, bool isRelative)
                {
                    mAbilityPowerModifier.SetValue(impactId, value, isRelative);
                }

                /// <summary>
                /// Receives the combined value from the holder and runs it through
                /// TrimValueByLowerLimit with limit 0 before caching it for AbilityPower.
                /// </summary>
                private void UpdateAbilityPowerModifier(float power)
                {
                    TrimValueByLowerLimit(ref power, 0);

                    mAbilityPower = power;
                }
                #endregion

                #region AttackDamageModifier
                public void SetAttackDamageModifier(ID<LogicImpact> impactId, float value, bool isRelative)
                {
                    mAttackDamageModifier.SetValue(impactId, value, isRelative);
                }

                private void UpdateAttackDamageModifier(float damage)
                {
                    TrimValueByLowerLimit(ref damage, 0);

                    mAttackDamage = damage;
                }
                #endregion

                #region MagicPenetrationModifier
                public void SetMagicPenetrationModifier(ID<LogicImpact> impactId, float value, bool isRelative)
                {
                    mMagicPenetrationModifier.SetValue(impactId, value, isRelative);
                }

                private void UpdateMagicPenetrationModifier(float penetration)
                {
                    TrimValueByLowerLimit(ref penetration, 0);

                    mMagicPenetration = penetration;
                }
                #endregion

                #region ArmorPenetrationModifier
                public void SetArmorPenetrationModifier(ID<LogicImpact> impactId, float value, bool isRelative)
                {
                    mArmorPenetrationModifier.SetValue(impactId, value, isRelative);
                }

                private void UpdateArmorPenetrationModifier(float penetration)
                {
                    TrimValueByLowerLimit(ref penetration, 0);

                    mArmorPenetration = penetration;
                }
                #endregion

                #region CriticalStrikeChanceModifier
                /// <summary>
                /// Unlike the complex stats, crit chance takes no isRelative argument. The value is
                /// always registered as relative.
                /// </summary>
                public void SetCriticalStrikeChanceModifier(ID<LogicImpact> impactId, float value)
                {
                    mCriticalStrikeChanceModifier.SetValue(impactId, value, true);
                }

                private void UpdateCriticalStrikeChanceModifier(float chance)
                {
                    TrimValueByLowerLimit(ref chance, 0);

                    mCriticalStrikeChance = chance;
                }
                #endregion

                #region CriticalStrikeDamageModifier
                public void SetCriticalStrikeDamageModifier(ID<LogicImpact> impactId, float value)
                {
                    mCriticalStrikeDamageModifier.SetValue(impactId, value, true);
                }

                private void UpdateCriticalStrikeDamageModifier(float damage)
                {
                    TrimValueByLowerLimit(ref damage, 0);

                    mCriticalStrikeDamage = damage;
                }
                #endregion

                #region OutgoingDamageModifier
                /// <summary>
                /// Amplifiers and reductions share one holder. The last argument, true here and
                /// false in SetOutgoingDamageReduction, marks which kind the entry is.
                /// </summary>
                public void SetOutgoingDamageAmplifier(ID<LogicImpact> impactId, DamageModifyData value, bool isRelative)
                {
                    mOutgoingDamageModifier.SetValue(impactId, value, isRelative, true);
                }

                public void SetOutgoingDamageReduction(ID<LogicImpact> impactId, DamageModifyData value, bool isRelative)
                {
                    mOutgoingDamageModifier.SetValue(impactId, value, isRelative, false);
                }

                /// <summary>
                /// Rolls a crit first, so outgoing modifiers act on the critted value. Example:
                /// base 100 with CriticalStrikeDamage 0.5 becomes 150 when the roll is below
                /// CriticalStrikeChance. The modifiers then apply, and the result is floored at 0.
                /// </summary>
                public float OutgoingPhysicalDamage(IUnit target, float baseDamage, bool isAttack)
                {
                    var damage = baseDamage;

                    if (mWorld.Random.NextDouble() < CriticalStrikeChance)
                        damage *= 1 + CriticalStrikeDamage;

                    var targetId = target.Id;
                    // Copied into a local, so the by-ref Calculate call cannot alter the target's
                    // own class value.
                    var targetClass = target.ClassType;

                    damage = mOutgoingDamageModifier.Calculate(damage, targetId, isAttack, ref targetClass, DamageModifyType.Physical);

                    return Math.Max(0, damage);
                }

                /// <summary>
                /// Same as the physical path except there is no crit roll. Magical damage never
                /// crits here.
                /// </summary>
                public float OutgoingMagicalDamage(IUnit target, float baseDamage, bool isAttack)
                {
                    var damage = baseDamage;
                    var targetId = target.Id;
                    var targetClass = target.ClassType;

                    damage = mOutgoingDamageModifier.Calculate(damage, targetId, isAttack, ref targetClass, DamageModifyType.Magical);

                    return Math.Max(0, damage);
                }
                #endregion
                #endregion
            }

            /// <summary>
            /// Wraps the unit's health component. It turns resistances, shields and modifiers into
            /// health changes, and applies heals through ChangeHPRaw.
            /// </summary>
            protected class TrustedUnitDefenseComponent:
                ComponentWrapper<UnitHealthComponent, IUnitData>,
                ITrustedUnitParamsProvider,
                ITrustedUnitDefense
            {
                /// <summary>
                /// Read for the Invulnerable and CatchLetalDamage flags in ApplyDamage.
                /// </summary>
                private IUnitParams mUnitParams;

                #region RpgParams

                private RpgParamHolderComplex mMaxHealthModifier;
                private RpgParamHolderComplex mHealthRegenerationModifier;
                private RpgParamHolderComplex mArmorModifier;
                private RpgParamHolderComplex mMagicResistanceModifier;

                private RpgParamHolderSingle mLifeStealModifier;
                private RpgParamHolderSingle mSpellVampModifier;

                /// <summary>
                /// Created with no update callback. Heal reads its Absolute and Relative values
                /// directly.
                /// </summary>
                private RpgParamHolderPair mHealReduction;

                /// <summary>
                /// The incoming counterpart of the attack component's outgoing holder, applied
                /// after the armor and magic-resistance formulas.
                /// </summary>
                private RpgParamHolderDamageModify mIncomingDamageModifier;

                #endregion

                /// <summary>
                /// Max health grows as an int parameter, while armor and magic resistance grow as
                /// floats.
                /// </summary>
                private IntGrowParameter mMaxHealthParam;
                private FloatGrowParameter mArmorParam;
                private FloatGrowParameter mMagicResistanceParam;

                /// <summary>
                /// Built on the health core and the unit's logic set. ApplyDamage uses it to absorb
                /// damage before health is touched.
                /// </summary>
                private RpgParamShieldHolder mShieldHolder;

                private float mTeamProgress;
                private float mLevel;

                private float mHealthRegeneration;

                private float mArmor;
                private float mMagicResistance;

                private float mLifeSteal;
                private float mSpellVamp;

                private IServerWorld mWorld;

                public TrustedUnitDefenseComponent(UnitHealthComponent unitHealth, IUnitLogicSet logicSet, IUnitParams unitParams, IServerWorld world) :
                    base(unitHealth.Owner, unitHealth)
                {
                    mWorld = world;

                    mMaxHealthModifier = new RpgParamHolderComplex(UpdateMaxHealthModifier);
                    mHealthRegenerationModifier = new RpgParamHolderComplex(UpdateHealthRegenerationModifier);
                    mArmorModifier = new RpgParamHolderComplex(UpdateArmorModifier);
                    mMagicResistanceModifier = new RpgParamHolderComplex(UpdateMagicResistanceModifier);

                    mLifeStealModifier = new RpgParamHolderSingle(UpdateLifeStealModifier, ParamUseMode.FirstUse, true);
                    mSpellVampModifier = new RpgParamHolderSingle(UpdateSpellVampModifier, ParamUseMode.FirstUse, true);

                    mHealReduction = new RpgParamHolderPair(null, RpgParamHelper.MaxValue);

                    mIncomingDamageModifier = new RpgParamHolderDamageModify(mWorld, true);

                    mShieldHolder = new RpgParamShieldHolder(Core, logicSet);

                    mUnitParams = unitParams;
                }
                
                #region ITrustedUnitDefense implementation
                /// <summary>
                /// A negative delta is logged and treated as 0, and a dead unit gains nothing. With
                /// canReduce, the cut is the larger of Absolute and Relative times delta, but at
                /// least 10% of the heal remains. Example: delta 100, Absolute 30, Relative 0.5
                /// gives a cut of 50 and a heal of 50. With Absolute 200 the heal is still 10. The
                /// result is rounded up and ChangeHPRaw caps it at max health.
                /// </summary>
                public int Heal(float delta, bool canReduce)
                {
                    if (delta < 0)
                    {
                        Log.e("Heal delta should be positive value. Current value: {0}", delta);
                        delta = 0;
                    }

                    if (!Core.IsAlive)
                        return 0;

                    var reducedDelta = delta;

                    if (canReduce)
                    {
                        var reduceValue = 0f;

                        reduceValue = Math.Max(reduceValue, mHealReduction.Absolute);
                        reduceValue = Math.Max(reduceValue, mHealReduction.Relative * reducedDelta);

                        reducedDelta = Math.Max(0.1f * reducedDelta, reducedDelta - reduceValue);
                    }

                    return ChangeHPRaw((int)Math.Ceiling(reducedDelta));
                }

                /// <summary>
                /// Heals by LifeSteal times physical damage plus SpellVamp times magical damage,
                /// and heal reduction does not apply. Example: 0.2 of 50 plus 0.1 of 30 heals 13.
                /// </summary>
                public int HealByStealingHP(float incomingPhysicalDamage, float incomingMagicalDamage)
                {
                    return Heal(LifeSteal * incomingPhysicalDamage + SpellVamp * incomingMagicalDamage, false);
                }

                /// <summary>
                /// Explicit implementations that read health, max health and shield straight from
                /// the wrapped core.
                /// </summary>
                float ITrustedUnitDefense.Health { get { return Core.Health; } }
                float ITrustedUnitDefense.MaxHealth { get { return Core.MaxHealth; } }
                float ITrustedUnitDefense.Shield { get { return Core.Shield; } }

                public float HealthRegeneration { get { return mHealthRegeneration; } }

                public float Armor { get { return mArmor; } }
                public float MagicResistance { get { return mMagicResistance; } }

                public float LifeSteal { get { return mLifeSteal; } }
                public float SpellVamp { get { return mSpellVamp; } }
                #endregion

                #region ITrustedUnitParamsProvider implementation
                /// <summary>
                /// Yields the shield parameter between regeneration and armor. Any consumer that
                /// depends on order sees this fixed sequence.
                /// </summary>
                public IEnumerable<IUnitParameter> Parameters()
                {
                    foreach (var param in mMaxHealthModifier.Parameters())
                        yield return param;

                    foreach (var param in mHealthRegenerationModifier.Parameters())
                        yield return param;

                    yield return mShieldHolder.Parameter;

                    foreach (var param in mArmorModifier.Parameters())
                        yield return param;

                    foreach (var param in mMagicResistanceModifier.Parameters())
                        yield return param;

                    yield return mLifeStealModifier.Parameter;
                    yield return mSpellVampModifier.Parameter;

                    foreach (var param in mHealReduction.Parameters())
                        yield return param;

                    foreach (var param in mIncomingDamageModifier.Parameters())
                        yield return param;
                }

                /// <summary>
                /// Assigns the growth parameters and direct base values before evaluating them.
                /// With setupHealth, health is then set to the new max, overriding the ratio that
                /// UpdateBaseParamValues kept.
                /// </summary>
                public void Init(IInitRPGParams rpgParams, int level, int teamProgress, bool setupHealth)
                {
                    mMaxHealthParam = rpgParams.Health;
                    mArmorParam = rpgParams.Armor;
                    mMagicResistanceParam = rpgParams.MagicResistance;

                    mHealthRegenerationModifier.InitBaseValue(rpgParams.HealthRegenerationBase);

                    mLifeStealModifier.InitBaseValue(rpgParams.LifeStealBase);
                    mSpellVampModifier.InitBaseValue(rpgParams.SpellVampBase);

                    mLevel = level;
                    mTeamProgress = teamProgress;

                    UpdateBaseParamValues(setupHealth);

                    if (setupHealth)
                        Core.Health = Core.MaxHealth;
                }
                #endregion

                /// <summary>
                /// Always passes true, so current health is rescaled to keep its fraction of max
                /// health. Example: 300 of 600, new max 800, gives health 400.
                /// </summary>
                public void UpdateTeamProgress(int teamProgress)
                {
                    mTeamProgress = teamProgress;

                    UpdateBaseParamValues(true);
                }

                private void UpdateBaseParamValues(bool setupHealth)
                {
                    // Read before any base value is reset, so it reflects max health as it was
                    // before this update.
                    var healthRatio = (float)Core.Health / Core.MaxHealth;

                    var ownerClass = Owner.ClassType;

                    mMaxHealthModifier.InitBaseValue(    mMaxHealthParam.Evaluate(GrowthModel.PVP, mTeamProgress, mLevel, ownerClass));
                    mArmorModifier.InitBaseValue(        mArmorParam.Evaluate(GrowthModel.PVP, mTeamProgress, mLevel, ownerClass));
                    mMagicResistanceModifier.InitBaseValue(    mMagicResistanceParam.Evaluate(GrowthModel.PVP, mTeamProgress, mLevel, ownerClass));

                    if (setupHealth)
                        Core.Health = (int)Math.Ceiling(healthRatio * Core.MaxHealth);
                }

                #region Modifiers
                #region MaxHealthModifier
                public void SetMaxHealthModifier(ID<LogicImpact> impactId, float value, bool isRelative)
                {
                    mMaxHealthModifier.SetValue(impactId, value, isRelative);
                }

                /// <summary>
                /// Rounds the combined value up, for example 612.3 to 613. Unlike the other
                /// callbacks, it applies no lower limit here.
                /// </summary>
                private void UpdateMaxHealthModifier(float maxHealth)
                {
                    Core.MaxHealth = (int)Math.Ceiling(maxHealth);
                }
                #endregion
                #region ShieldModifier
                /// <summary>
                /// Shields are added per impact id with no relative mode. ApplyDamage consumes
                /// them.
                /// </summary>
                public void AddShield(ID<LogicImpact> impactId, float value)
                {
                    mShieldHolder.AddShield(impactId, value);
                }
                #endregion

                #region HealthRegenerationModifier
                public void SetHealthRegenerationModifier(ID<LogicImpact> impactId, float value, bool isRelative)
                {
                    mHealthRegenerationModifier.SetValue(impactId, value, isRelative);
                }

                /// <summary>
                /// Runs through TrimValueByLimits with limits 0 and 1, unlike the other stats,
                /// which have only a lower limit.
                /// </summary>
                private void UpdateHealthRegenerationModifier(float regen)
                {
                    TrimValueByLimits(ref regen, 0, 1);

                    mHealthRegeneration = regen;
                }
                #endregion

                #region ArmorModifier
                public void SetArmorModifier(ID<LogicImpact> impactId, float value, bool isRelative)
                {
                    mArmorModifier.SetValue(impactId, value, isRelative);
                }

                private void UpdateArmorModifier(float armor)
                {
                    TrimValueByLowerLimit(ref armor, 0);

                    mArmor = armor;
                }
                #endregion

                #region MagicResistanceModifier
                public void SetMagicResistanceModifier(ID<LogicImpact> impactId, float value, bool isRelative)
                {
                    mMagicResistanceModifier.SetValue(impactId, value, isRelative);
                }

                private void UpdateMagicResistanceModifier(float resistance)
                {
                    TrimValueByLowerLimit(ref resistance, 0);

                    mMagicResistance = resistance;
                }
                #endregion

                #region LifeStealModifier
                /// <summary>
                /// Always registered as relative, as with spell vamp.
                /// </summary>
                public void SetLifeStealModifier(ID<LogicImpact> impactId, float value)
                {
                    mLifeStealModifier.SetValue(impactId, value, true);
                }

                private void UpdateLifeStealModifier(float steal)
                {
                    TrimValueByLowerLimit(ref steal, 0);

                    mLifeSteal = steal;
                }
                #endregion

                #region SpellVampModifier
                public void SetSpellVampModifier(ID<LogicImpact> impactId, float value)
                {
                    mSpellVampModifier.SetValue(impactId, value, true);
                }

                private void UpdateSpellVampModifier(float vamp)
                {
                    TrimValueByLowerLimit(ref vamp, 0);

                    mSpellVamp = vamp;
                }
                #endregion

                #region HealReduction
                /// <summary>
                /// Feeds Heal's reduction. Absolute and relative entries are kept apart in the pair
                /// holder and combined only in Heal.
                /// </summary>
                public void SetHealReduction(ID<LogicImpact> impactId, float value, bool isRelative)
                {
                    mHealReduction.SetValue(impactId, value, isRelative);
                }
                #endregion

                #region IncomingDamageModifier
                public void SetIncomingDamageAmplifier(ID<LogicImpact> impactId, DamageModifyData value, bool isRelative)
                {
                    mIncomingDamageModifier.SetValue(impactId, value, isRelative, true);
                }

                public void SetIncomingDamageReduction(ID<LogicImpact> impactId, DamageModifyData value, bool isRelative)
                {
                    mIncomingDamageModifier.SetValue(impactId, value, isRelative, false);
                }

                /// <summary>
                /// Below the attacker's penetration, damage is amplified: armor 0 and penetration
                /// 50 give a factor of 2 − 100/150 ≈ 1.33. Otherwise it is reduced: armor 50 and
                /// penetration 0 give 100/150 ≈ 0.67. Both branches give 1 when armor equals
                /// penetration, so the curve has no jump there. Incoming modifiers apply after this
                /// step.
                /// </summary>
                private float IncomingPhysicalDamage(ID<IEntity> casterId, bool isAttack, ref UnitClassValue casterClass, float outcomingPhysicalDamage, float outcomingArmorPenetration)
                {
                    var incomingDamage = 0.0f;

                    if (Armor < outcomingArmorPenetration)
                        incomingDamage = outcomingPhysicalDamage * (2.0f - 100.0f / (100.0f - Armor + outcomingArmorPenetration));
                    else
                        incomingDamage = outcomingPhysicalDamage * (100.0f / (100.0f + Armor - outcomingArmorPenetration));

                    incomingDamage = mIncomingDamageModifier.Calculate(incomingDamage, casterId, isAttack, ref casterClass, DamageModifyType.Physical);

                    return Math.Max(0, incomingDamage);
                }

                /// <summary>
                /// Same curve as the physical path, with magic resistance and magic penetration in
                /// place of armor and armor penetration.
                /// </summary>
                private float IncomingMagicalDamage(ID<IEntity> casterId, bool isAttack, ref UnitClassValue casterClass, float outcomingMagicalDamage, float outcomingMagicPenetration)
                {
                    var incomingDamage = 0.0f;

                    if (MagicResistance < outcomingMagicPenetration)
                        incomingDamage = outcomingMagicalDamage * (2.0f - 100.0f / (100.0f - MagicResistance + outcomingMagicPenetration));
                    else
                        incomingDamage = outcomingMagicalDamage * (100.0f / (100.0f + MagicResistance - outcomingMagicPenetration));

                    incomingDamage = mIncomingDamageModifier.Calculate(incomingDamage, casterId, isAttack, ref casterClass, DamageModifyType.Magical);

                    return Math.Max(0, incomingDamage);
                }

                /// <summary>
                /// returns negated damage taken by shields and health
                /// </summary>
                public int ApplyDamage(ID<IEntity> casterId, bool isAttack, float physicalDamage, float outcomingArmorPenetration, float magicalDamage, float outcomingMagicalPenetration, out bool catchedLetalDamage, out float deltaPhysicalDamage, out float deltaMagicalDamage)
                {
                    // The outputs are reset first, so every early return leaves them at false and
                    // 0. The return value is minus the total of shield absorption and health lost.
                    catchedLetalDamage = false;
                    deltaPhysicalDamage = 0.0f;
                    deltaMagicalDamage = 0.0f;

                    // Invulnerability blocks damage from others only. Damage whose caster id
                    // equals the owner's own id still applies.
                    if (mUnitParams.Invulnerable && casterId != Owner.Id)
                        return 0;

                    // A single value passed by ref through both the physical and magical
                    // calculations, so whatever the first Calculate writes is seen by the second.
                    var unitClass = new UnitClassValue();

                    // A negative part is logged and zeroed, skipping the resistance and modifier
                    // step for that part.
                    if (physicalDamage < 0)
                    {
                        Log.e("PhysicalDamage should be positive. Current value: {0}", physicalDamage);
                        physicalDamage = 0;
                    }
                    else
                        physicalDamage = IncomingPhysicalDamage(casterId, isAttack, ref unitClass, physicalDamage, outcomingArmorPenetration);

                    if (magicalDamage < 0)
                    {
                        Log.e("MagicalDamage should be positive. Current value: {0}", magicalDamage);
                        magicalDamage = 0;
                    }
                    else
                        magicalDamage = IncomingMagicalDamage(casterId, isAttack, ref unitClass, magicalDamage, outcomingMagicalPenetration);

                    // Both parts are summed before rounding up, for example 40.2 + 10.1 gives 51.
                    var sumedDamage = (int)Math.Ceiling(physicalDamage + magicalDamage);

                    // Shields reduce the summed damage in place and report how much they absorbed.
                    var dischargedShields = mShieldHolder.TryToBreakShields(ref sumedDamage);

                    var health = Core.Health;

                    // When the remaining damage would leave health at 0 or below, it is cut to
                    // leave exactly 1 HP. Example: 30 health and 45 damage gives 29 damage. Max
                    // keeps the cut at 0 when health is already 0.
                    if (mUnitParams.CatchLetalDamage && sumedDamage > health - 1)
                    {
                        sumedDamage = Math.Max(0, health - 1);
                        catchedLetalDamage = true;
                    }

                    health -= sumedDamage;

                    if (health < 0)
                        health = 0;

                    // Health actually lost, after shields, lethal catching and the floor at 0.
                    var healthDelta = Core.Health - health;

                    if (healthDelta != 0)
                    {
                        // Splits the lost health in proportion to the post-resistance parts.
                        // Example: 51 lost with 40.2 physical and 10.1 magical gives about 40.76
                        // and 10.24. This point is reached only when health changed, so the sum is
                        // never 0 here.
                        var physicalPart = physicalDamage / (physicalDamage + magicalDamage);

                        deltaPhysicalDamage = healthDelta * physicalPart;
                        deltaMagicalDamage = healthDelta - deltaPhysicalDamage;

                        Core.Health = health;

                        // Change notification fires only when health changed; damage fully
                        // absorbed by shields does not raise it.
                        OnChanged();
                    }

                    // Example: 20 absorbed by shields and 30 health lost returns −50.
                    return -(dischargedShields + healthDelta);
                }

                /// <summary>
                /// returns restored health count
                /// </summary>
                public int ChangeHPRaw(int delta)
                {
                    // Applies a raw delta in either direction, bounded by 0 and MaxHealth, and
                    // returns the change actually applied. Example: health 90, max 100 and delta
                    // +25 returns 10.
                    var health = Core.Health;

                    health += delta;

                    if (health < 0)
                        health = 0;

                    if (health > Core.MaxHealth)
                        health = Core.MaxHealth;

                    delta = health - Core.Health;

                    if (delta != 0)
                    {
                        Core.Health = health;

                        OnChanged();
                    }

                    return delta;
                }
                #endregion
                #endregion
            }

            protected partial class TrustedUnitParamSetComponent:
                ComponentWrapper<UnitParamSetComponent, IUnitData>,
                ITrustedUnitParamsProvider,
                ITrustedRPGParams,
                ITrustedUnitParams
            {
                /// <summary>
                /// The unit and world references, kept next to the animation-state and speed
                /// components. Only those two are readonly.
                /// </summary>
                private IUnitImpl mUnit;
                private readonly IUnitAnimationStateComponent mAnimationState;
                private readonly IUnitSpeedComponent mSpeedComponent;
                private IServerWorld mWorld;

                #region params
                /// <summary>
                /// Boolean flags for the unit's movement, attack and cast restrictions, held as
                /// unit parameters.
                /// </summary>
                protected IUnitParameter<bool> mNoSelfMoveParam;
                protected IUnitParameter<bool> mNoForceMoveParam;
                protected IUnitParameter<bool> mNoAttackParam;
                protected IUnitParameter<bool> mNoCastParam;

                /// <summary>
                /// Unlike the surrounding flags, this parameter carries an AnimStateParam value
                /// rather than a bool.
                /// </summary>
                private IUnitParameter<AnimStateParam> mCustomAnimation;

                /// <summary>
                /// Boolean flags that mark the unit as unaffectable, untargetable, invulnerable,
                /// frozen, hidden or barred from hiding in bushes.
                /// </summary>
                protected IUnitParameter<bool> mUnaffectableParam;
                protected IUnitParameter<bool> mUntargetableParam;
                protected IUnitParameter<bool> mInvulnerableParam;
                protected IUnitParameter<bool> mFreezeParam;
                protected IUnitParameter<bool> mHiddenParam;
                protected IUnitParameter<bool> mRestrictHideInBush;

                /// <summary>
                /// The lethal-damage catch and control-restriction flags, held as unit parameters.
                /// </summary>
                protected IUnitParameter<bool> mCatchLethalDamage;
                protected IUnitParameter<bool> mRestrictControl;

                protected IUnitParameter<bool> mSilence;
                protected IUnitParameter<bool> mBlind;
                #endregion

                /// <summary>
                /// Plain integers stored alongside the parameter fields rather than as unit
                /// parameters.
                /// </summary>
                private int mBaseDeathExp;
                private int mUnitGeneration;

                #region params
                /// <summary>
                /// Time-valued unit parameters for the self-move, attack and cast restrictions.
                /// </summary>
                protected IUnitParameter<Time> mNoSelfMoveTillTimeParam;
                protected IUnitParameter<Time> mNoAttackTillTimeParam;
                protected IUnitParameter<Time> mNoCastTillTimeParam;

                /// <summary>
                /// A boolean and a Time parameter kept as a pair for the to-the-sky state.
                /// </summary>
                protected IUnitParameter<bool> mToTheSkyVisualParam;
                protected IUnitParameter<Time> mToTheSkyTillTimeParam;
                #endregion
            }
        }
    }
}
