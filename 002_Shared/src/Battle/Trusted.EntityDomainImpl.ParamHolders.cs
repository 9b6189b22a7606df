/*
 * Builds unit and dispatch repositories over the shared base sources, and defines holders that
 * turn per-impact modifier values into a unit's final values. Each holder keeps a base value plus
 * one or two IUnitParameter collections keyed by LogicImpact id. SetValue pushes a contribution
 * under that id. The parameters are built with a callback into the holder, which recomputes and
 * hands the result to the owner through a delegate given to its constructor. Percent inputs are
 * divided by 100 on the way in, so 25 becomes 0.25, and RpgParamHelper holds the folding rules the
 * holders share.
 */
using Shared;
using Shared.Battle;
using Shared.Pool;
using System;
using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        protected partial class EntityDomainImpl : Common.EntityDomain
        {
            public EntityDomainImpl()
            {
            }

            /// <summary>
            /// The as cast yields null when baseRepository is null or is some other
            /// IUnitRepositorySource implementation, and that null is handed to the UnitRepository
            /// constructor unchanged.
            /// </summary>
            public static IUnitRepository ConstructUnitRepository(IServerWorld world, IUnitEventNotifier eventNotifier, IUnitRepositorySource baseRepository)
            {
                EntityDomain.UnitRepositorySource baseRepositorySource = baseRepository as Common.EntityDomain.UnitRepositorySource;
                return new UnitRepository(world, eventNotifier, baseRepositorySource);
            }

            /// <summary>
            /// Same cast as ConstructUnitRepository: a source of another type arrives at
            /// DispatchRepository as null.
            /// </summary>
            public static IDispatchRepository ConstructDispatchRepository(IServerWorld world, IDispatchRepositorySource baseRepository)
            {
                EntityDomain.DispatchRepositorySource source = baseRepository as Common.EntityDomain.DispatchRepositorySource;
                return new DispatchRepository(world, source);
            }

            #region ParamHolder
            /// <summary>
            /// Root of the holders: it owns the base value and calls the subclass's UpdateParam
            /// whenever that base actually changes.
            /// </summary>
            protected abstract class RpgParamHolder
            {
                protected abstract void UpdateParam();
                protected Single mBase;
                protected RpgParamHolder()
                {
                }

                public Single Base
                {
                    get
                    {
                        return this.mBase;
                    }
                    // Private, so InitBaseValue is the only way to set it; the equality check
                    // means re-initializing to the same number triggers no recalculation.
                    private set
                    {
                        if (this.mBase != value)
                        {
                            this.mBase = value;
                            UpdateParam();
                        }
                    }
                }

                public virtual void InitBaseValue(Single baseValue, Boolean isRelative = false)
                {
                    // Relative bases are given in percent: InitBaseValue(150, true) stores 1.5,
                    // while InitBaseValue(150) stores 150.
                    Base = isRelative ? baseValue / 100f : baseValue;
                }
            }

            /// <summary>
            /// Holds an absolute and a relative parameter; how the two combine into a final value
            /// is left to subclasses.
            /// </summary>
            protected abstract class RpgParamHolderPairContainer : RpgParamHolder
            {
                protected IUnitParameter<float> mAbsolute;
                protected IUnitParameter<float> mRelative;
                protected RpgParamHolderPairContainer()
                {
                }

                /// <summary>
                /// Lazily yields both parameters, absolute first; either is null until a subclass
                /// constructor assigns it.
                /// </summary>
                public IEnumerable<IUnitParameter> Parameters()
                {
                    yield return mAbsolute;
                    yield return mRelative;
                }

                /// <summary>
                /// Each impact id gets its own entry; relative values arrive in percent and are
                /// stored as fractions, so 20 becomes 0.2.
                /// </summary>
                public virtual void SetValue(ID<Trusted.LogicImpact> impactId, Single value, Boolean isRelative)
                {
                    if (isRelative == false)
                    {
                        mAbsolute.Push(impactId, value);
                    }
                    else
                    {
                        mRelative.Push(impactId, value / 100f);
                    }
                }
            }

            /// <summary>
            /// Adds the recompute step: both parameters are created with DataChanged as their
            /// callback, and Base changes route there too, so Calculate reruns and its result is
            /// forwarded.
            /// </summary>
            protected abstract class RpgParamHolderPairEvaluator : RpgParamHolderPairContainer
            {

                public delegate void SetValueDelegate(Single val);
                protected readonly SetValueDelegate mSetValueDelegate;
                protected Single mValueActive;
                /// <summary>
                /// Stays false until both parameters exist, so a DataChanged call made while the
                /// constructor is still running skips Calculate instead of reading a parameter that
                /// is still null.
                /// </summary>
                private Boolean mInited = false;

                protected abstract float Calculate();

                protected RpgParamHolderPairEvaluator(SetValueDelegate setVal)
                    : base()
                {
                    mSetValueDelegate = setVal;
                    mAbsolute = new UnitParameter<Single>(DataChanged, ParamUseMode.Custom);
                    mRelative = new UnitParameter<Single>(DataChanged, ParamUseMode.Custom);
                    mInited = true;
                }

                public Single Value
                {
                    get
                    {
                        return this.mValueActive;
                    }
                    // Only a real change reaches the delegate; because mValueActive starts at 0, a
                    // first Calculate result of 0 is never forwarded.
                    private set
                    {
                        if (this.mValueActive != value)
                        {
                            this.mValueActive = value;
                            UpdateParamInternal();
                        }
                    }
                }

                protected override void UpdateParam()
                {
                    // Base changes reuse the parameter callback path; the argument is ignored
                    // because Calculate reads the parameters directly.
                    DataChanged(val: 0f);
                }

                private void DataChanged(Single val)
                {
                    if (mInited)
                    {
                        Value = Calculate();
                    }
                }

                /// <summary>
                /// With a null delegate the holder still computes and stores Value but notifies no
                /// one.
                /// </summary>
                private void UpdateParamInternal()
                {
                    if (mSetValueDelegate != null)
                    {
                        mSetValueDelegate.Invoke(val: mValueActive);
                    }
                }
            }
            /// <summary>
            /// Single-parameter counterpart of the pair container, exposing its one parameter for
            /// registration.
            /// </summary>
            protected abstract class RpgParamHolderSingleContainer : RpgParamHolder
            {
                protected IUnitParameter<float> mValue;
                protected RpgParamHolderSingleContainer()
                {
                }

                public IUnitParameter<float> Parameter
                {
                    get { return mValue; }
                }
                /// <summary>
                /// Unlike the pair container, isRelative defaults to true here, so a caller that
                /// omits it has its value divided by 100.
                /// </summary>
                public virtual void SetValue(ID<Trusted.LogicImpact> impactId, Single value, Boolean isRelative = true)
                {
                    mValue.Push(impactId, isRelative ? value / 100f : value);
                }
            }

            /// <summary>
            /// Same recompute-on-change scheme as the pair evaluator with one parameter;
            /// DataChanged is virtual, so subclasses can change when recalculation happens.
            /// </summary>
            protected abstract class RpgParamHolderSingleEvaluator : RpgParamHolderSingleContainer
            {

                public delegate void SetValueDelegate(Single val);
                protected readonly SetValueDelegate mSetValueDelegate;
                protected Single mValueActive;
                /// <summary>
                /// Guards DataChanged until mValue is assigned, as in the pair evaluator.
                /// </summary>
                private Boolean mInited = false;

                protected abstract float Calculate();


                public RpgParamHolderSingleEvaluator(SetValueDelegate setVal)
                    : base()
                {
                    mSetValueDelegate = setVal;
                    mValue = new UnitParameter<Single>(DataChanged, ParamUseMode.Custom);
                    mInited = true;
                }

                public Single Value
                {
                    get
                    {
                        return this.mValueActive;
                    }
                    private set
                    {
                        if (this.mValueActive != value)
                        {
                            this.mValueActive = value;
                            UpdateParamInternal();
                        }
                    }
                }

                protected override void UpdateParam()
                {
                    DataChanged(val: 0f);
                }

                protected virtual void DataChanged(Single val)
                {
                    if (mInited)
                    {
                        Value = Calculate();
                    }
                }

                private void UpdateParamInternal()
                {
                    if (mSetValueDelegate != null)
                    {
                        mSetValueDelegate.Invoke(val: mValueActive);
                    }
                }
            }

            /// <summary>
            /// Folding rules shared by the holders; each Calculate method returns its identity
            /// value (0 for the sums, 1 for the multiplier) when the parameter has no values.
            /// </summary>
            protected static class RpgParamHelper
            {
                /// <summary>
                /// SumValue and MaxValue fit the evaluator signature taken by RpgParamHolderSingle
                /// and RpgParamHolderPair; SumValue is RpgParamHolderSingle's default.
                /// </summary>
                public static Single SumValue(Single a, Single b)
                {
                    return a + b;
                }

                public static Single MaxValue(Single a, Single b)
                {
                    return Math.Max(val1: a, val2: b);
                }

                /// <summary>
                /// Plain sum of the active values: {5, -2, 10} gives 13.
                /// </summary>
                public static Single CalculateAdditive(IUnitParameter<Single> values)
                {
                    Single out_Result = 0;
                    if (values.HasValues)
                    {
                        foreach (Single value in values.ActiveValues())
                        {
                            out_Result += value;
                        }
                    }
                    return out_Result;
                }

                /// <summary>
                /// Only the largest non-negative value and the most negative value count, so
                /// same-sign modifiers do not stack: {0.2, 0.5, -0.1, -0.3} gives 0.5 + (-0.3) =
                /// 0.2. Both trackers start at 0, so all-positive input yields just its maximum.
                /// </summary>
                public static Single CalculateMinMaxSumm(IUnitParameter<Single> values)
                {
                    Single result = 0;
                    if (values.HasValues)
                    {
                        Single out_MaxValue = 0;
                        Single out_MinValue = 0;
                        foreach (Single value in values.ActiveValues())
                        {
                            if (value >= 0)
                            {
                                out_MaxValue = Math.Max(val1: out_MaxValue, val2: value);
                            }
                            else
                            {
                                out_MinValue = Math.Min(val1: out_MinValue, val2: value);
                            }
                        }
                        result = (out_MaxValue + out_MinValue);
                    }
                    return result;
                }

                /// <summary>
                /// Non-negative values add to one shared bonus, while each negative scales the
                /// result by (1 + value), so penalties compound instead of summing: {0.2, 0.3,
                /// -0.5, -0.2} gives (1 + 0.5) * (0.5 * 0.8) = 0.6. A value of -1 drives the result
                /// to 0.
                /// </summary>
                public static Single CalculateMultiplicator(IUnitParameter<Single> values)
                {
                    Single multiplicator = 1f;
                    Single divisor = 1f;
                    if (values.HasValues)
                    {
                        foreach (Single value in values.ActiveValues())
                        {
                            if (value >= 0)
                            {
                                multiplicator += value;
                            }
                            else
                            {
                                divisor *= 1f + value;
                            }
                        }
                    }
                    return (multiplicator * divisor);
                }
            }

            /// <summary>
            /// Combines both parameters: the base is scaled by the relative multiplier, then the
            /// flat absolute values are added.
            /// </summary>
            protected class RpgParamHolderComplex : RpgParamHolderPairEvaluator
            {
                public RpgParamHolderComplex(SetValueDelegate setVal)
                    : base(setVal)
                {
                }

                protected override Single Calculate()
                {
                    Single add = RpgParamHelper.CalculateAdditive(values: mAbsolute);
                    Single multiplicator = RpgParamHelper.CalculateMultiplicator(values: mRelative);
                    // Multiplying before adding keeps flat bonuses out of the percentage: base
                    // 100, relative {0.2} and absolute {5, 10} give 100 * 1.2 + 15 = 135.
                    Single out_Result = (mBase * multiplicator + add);
                    return out_Result;
                }
            }

            /// <summary>
            /// Объединяет 4 параметра модификации урона.
            /// </summary>
            protected class RpgParamHolderDamageModify
            {
                /// <summary>
                /// SetValue files each DamageModifyData entry into one of these four by two flags:
                /// absolute or relative, and amplifier or reduction.
                /// </summary>
                IUnitParameter<DamageModifyData> mAbsoluteAmplifier;
                IUnitParameter<DamageModifyData> mRelativeAmplifier;
                IUnitParameter<DamageModifyData> mAbsoluteReduction;
                IUnitParameter<DamageModifyData> mRelativeReduction;
                /// <summary>
                /// Passed to every DamageModifyData helper call, so one class can be built for
                /// either direction.
                /// </summary>
                private Boolean mIsIncoming;
                private IServerWorld mWorld;

                public RpgParamHolderDamageModify(IServerWorld world, Boolean isIncoming)
                {
                    mWorld = world;
                    mIsIncoming = isIncoming;
                    mAbsoluteAmplifier = new UnitParameter<DamageModifyData>();
                    mRelativeAmplifier = new UnitParameter<DamageModifyData>();
                    mAbsoluteReduction = new UnitParameter<DamageModifyData>();
                    mRelativeReduction = new UnitParameter<DamageModifyData>();
                }

                public IEnumerable<IUnitParameter> Parameters()
                {
                    yield return mAbsoluteAmplifier;
                    yield return mRelativeAmplifier;
                    yield return mAbsoluteReduction;
                    yield return mRelativeReduction;
                }

                /// <summary>
                /// Absolute entries are pushed as given; relative ones are rewritten through
                /// value.SetValue before being pushed.
                /// </summary>
                public virtual void SetValue(ID<Trusted.LogicImpact> impactId, DamageModifyData value, Boolean isRelative, Boolean isAmplifier)
                {
                    if (isRelative == false)
                    {
                        if (isAmplifier)
                        {
                            mAbsoluteAmplifier.Push(impactId, value);
                        }
                        else
                        {
                            mAbsoluteReduction.Push(impactId, value);
                        }
                    }
                    else
                    {
                        if (isAmplifier)
                        {
                            Single val = value.Value / 100f;
                            mRelativeAmplifier.Push(impactId, value.SetValue(value: val));
                        }
                        else
                        {
                            // Relative reductions are stored as the fraction of damage kept,
                            // capped at 100: 30 becomes 0.7 and 150 becomes 0, while a relative
                            // amplifier of 30 becomes 0.3.
                            Single val = (100f - Math.Min(val1: value.Value, val2: 100f)) / 100f;
                            mRelativeReduction.Push(impactId, value.SetValue(value: val));
                        }
                    }
                }

                /// <summary>
                /// Applies the slots in a fixed order, each only when it has values: flat
                /// amplification, relative amplification, relative reduction, then flat reduction.
                /// With helper results 20, 0.5, 0.8 and 10, base 100 becomes ((100 + 20) * 1.5) *
                /// 0.8 - 10 = 134, and another order would give a different number. targetClass is
                /// passed by ref to every helper.
                /// </summary>
                public Single Calculate(Single baseValue, ID<IEntity> targetId, Boolean isAttack, ref UnitClassValue targetClass, DamageModifyType damageType)
                {
                    Single result = baseValue;
                    if (mAbsoluteAmplifier.HasValues)
                    {
                        result += DamageModifyData.GetAbsoluteDamageModification(mWorld, targetId, isAttack, ref targetClass, mIsIncoming, damageType, mAbsoluteAmplifier);

                    }
                    if (mRelativeAmplifier.HasValues)
                    {
                        // The amplifier result is applied as 1 plus the result, while the
                        // reduction result below is used directly as the factor; the last argument
                        // tells the helper which list it is reading.
                        result *= (1f + DamageModifyData.GetRelativeDamageModification(mWorld, targetId, isAttack, ref targetClass, mIsIncoming, damageType, mRelativeAmplifier, false));
                    }
                    if (mRelativeReduction.HasValues)
                    {
                        result *= DamageModifyData.GetRelativeDamageModification(mWorld, targetId, isAttack, ref targetClass, mIsIncoming, damageType, mRelativeReduction, true);
                    }
                    if (mAbsoluteReduction.HasValues)
                    {
                        result -= DamageModifyData.GetAbsoluteDamageModification(mWorld, targetId, isAttack, ref targetClass, mIsIncoming, damageType, mAbsoluteReduction);
                    }
                    return result;
                }
            }

            /// <summary>
            /// Unlike the evaluators, this holder computes no final value: UnitParamEvaluator folds
            /// each parameter into Absolute and Relative, and a parameterless delegate tells the
            /// owner to read them itself.
            /// </summary>
            protected class RpgParamHolderPair : RpgParamHolderPairContainer
            {
                public delegate void UpdateValuesDelegate();
                protected readonly UpdateValuesDelegate mUpdateValuesDelegate;
                protected Single mAbsoluteActive;
                protected Single mRelativeActive;

                public RpgParamHolderPair(UpdateValuesDelegate setVal,
                                          UnitParamEvaluator<Single>.Evaluator absEval = null,
                                          UnitParamEvaluator<Single>.Evaluator relEval = null)
                    : base()
                {
                    mUpdateValuesDelegate = setVal;
                    mAbsolute = new UnitParamEvaluator<Single>(UpdateAbs, absEval);
                    // A missing relative evaluator falls back to the absolute one, so an evaluator
                    // passed alone serves both parameters.
                    mRelative = new UnitParamEvaluator<Single>(UpdatRel, (relEval == null) ? absEval : relEval);
                }

                public Single Absolute
                {
                    get
                    {
                        return this.mAbsoluteActive;
                    }
                    private set
                    {
                        if (this.mAbsoluteActive != value)
                        {
                            this.mAbsoluteActive = value;
                            UpdateParam();
                        }
                    }
                }

                public Single Relative
                {
                    get
                    {
                        return this.mRelativeActive;
                    }
                    private set
                    {
                        if (this.mRelativeActive != value)
                        {
                            this.mRelativeActive = value;
                            UpdateParam();
                        }
                    }
                }

                private void UpdateAbs(Single abs)
                {
                    Absolute = abs;
                }
                private void UpdatRel(Single rel)
                {
                    Relative = rel;
                }

                /// <summary>
                /// Also reached through the Base setter, so a base change notifies the owner the
                /// same way a parameter change does.
                /// </summary>
                protected override void UpdateParam()
                {
                    if (mUpdateValuesDelegate != null)
                    {
                        mUpdateValuesDelegate.Invoke();
                    }
                }
            }
            /// <summary>
            /// Calculates one parameter value with the specified calculation type.
            /// </summary>
            protected class RpgParamHolderSingle : RpgParamHolderSingleContainer
            {
                public delegate void SetValueDelegate(Single val);
                protected readonly SetValueDelegate mSetValueDelegate;
                protected Single mValueActive;

                /// <summary>
                /// Defaults are ParamUseMode.FirstUse, additive combination, and
                /// RpgParamHelper.SumValue when no evaluator is given.
                /// </summary>
                public RpgParamHolderSingle(SetValueDelegate setVal,
                                            ParamUseMode usingMode = ParamUseMode.FirstUse,
                                            Boolean isAdditive = true,
                                            UnitParamEvaluator<Single>.Evaluator valuEval = null)
                {
                    mSetValueDelegate = setVal;
                    IsAdditive = isAdditive;
                    mValue = new UnitParamEvaluator<Single>(UpdateValue, (valuEval != null) ? valuEval : RpgParamHelper.SumValue, usingMode);
                }

                public Boolean IsAdditive
                {
                    get;
                    private set;
                }

                public Single Value
                {
                    get
                    {
                        return this.mValueActive;
                    }
                    private set
                    {
                        if (this.mValueActive != value)
                        {
                            this.mValueActive = value;
                            UpdateParam();
                        }
                    }
                }

                private void UpdateValue(Single val)
                {
                    Value = val;
                }

                /// <summary>
                /// Combines Base with the evaluated value whenever either changes: base 50 and
                /// value 0.2 give 50.2 when additive and 50 * 1.2 = 60 otherwise. With a null
                /// delegate the combined value is not computed.
                /// </summary>
                protected override void UpdateParam()
                {
                    if (mSetValueDelegate != null)
                    {
                        Single val = mBase;
                        if (IsAdditive)
                        {
                            val += mValueActive;
                        }
                        else
                        {
                            val *= (1f + mValueActive);
                        }
                        mSetValueDelegate.Invoke(val: val);
                    }
                }
            }

            /// <summary>
            /// Relative-only holder: the base times the multiplier of its single parameter, so base
            /// 200 with {0.25, -0.2} gives 200 * 1.25 * 0.8 = 200.
            /// </summary>
            protected class RpgParamHolderSingleComplex : RpgParamHolderSingleEvaluator
            {
                public RpgParamHolderSingleComplex(SetValueDelegate setVal)
                    : base(setVal)
                {
                }

                protected override Single Calculate()
                {
                    Single multiplicator = RpgParamHelper.CalculateMultiplicator(values: mValue);
                    return mBase * multiplicator;
                }
            }

            protected class RpgParamHolderSingleMinMax : RpgParamHolderSingleEvaluator
            {
                public RpgParamHolderSingleMinMax(SetValueDelegate setVal)
                    : base(setVal)
                {
                }

                protected override Single Calculate()
                {
                    Single minMaxSumm = RpgParamHelper.CalculateMinMaxSumm(values: mValue);
                    // Only the strongest bonus and the strongest penalty apply: base 100 with
                    // {0.5, 0.2, -0.3} gives 100 * (1 + 0.5 - 0.3) = 120.
                    Single result = mBase * (1f + minMaxSumm);
                    return result;
                }
            }

            protected partial class RpgParamShieldHolder
            {
                private EntityDomain.UnitHealthComponent mCore;
                private IUnitLogicSet mLogicSet;
                private RpgParamHolderSingle mShieldModifier;

                /// <summary>
                /// Wraps an additive RpgParamHolderSingle in LastUse mode whose result is written
                /// into the health component's Shield.
                /// </summary>
                public RpgParamShieldHolder(EntityDomain.UnitHealthComponent core, IUnitLogicSet logicSet)
                {
                    mCore = core;
                    mLogicSet = logicSet;
                    var shieldModifier = new RpgParamHolderSingle(UpdateShieldModifier, ParamUseMode.LastUse);
                    mShieldModifier = shieldModifier;
                }

                public IUnitParameter<Single> Parameter
                {
                    get { return mShieldModifier.Parameter; }
                }

                public void AddShield(ID<Trusted.LogicImpact> impactId, float value)
                {
                    // Shield amounts are pushed as absolute values, which bypasses the percent
                    // conversion that the single container's SetValue applies by default.
                    mShieldModifier.SetValue(impactId, value, false);
                }

                private void UpdateShieldModifier(Single shield)
                {
                    // Shield is an integer, so fractional results round up: 12.1 becomes 13.
                    mCore.Shield = (Int32)Math.Ceiling(shield);
                }
            }
            #endregion
        }
    }
}
