/*
 * Defines the concrete status impacts a battle status can carry, each built from static data plus
 * context, caster, target and world providers. Continuous impacts override Start, and some
 * override Update, to put a logic impact on the target, usually only after base.Start succeeds.
 * Instantaneous impacts override Apply to act once: change cooldowns, signal or complete
 * abilities, swap ability slots, heal or damage, or cancel statuses. ChangeHP holds most of the
 * logic. It picks configured data or formulas, scales by stack count, then either heals or
 * damages, and raises events and a client blueprint from the resulting HP change.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using FSL;
using FSL.Core;
using JetBrains.Annotations;
using Shared.Battle.Blueprints;
using Object = System.Object;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        protected partial class Impacts
        {
            public partial class Immunity : ContinuousImpact
            {
                /// <summary>
                /// Starts the base continuous impact and then applies an immunity logic impact
                /// built from the static data's impact types and its Dispell setting.
                /// </summary>
                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // When ImpactTypes is null, Start returns false even though base.Start has
                    // already succeeded, and no immunity logic impact is applied.
                    if (mStaticData.ImpactTypes == null)
                        return false;
                    TryApplyLogicImpact(ImmunityImpact.Construct(CasterId,
                        Target,
                        mStaticData.ImpactTypes,
                        mStaticData.Dispell));

                    return true;
                }
            }

            /// <summary>
            /// Puts an invisibility logic impact from the caster onto the target once, during a
            /// successful Start. It keeps no state of its own and does not override Update.
            /// </summary>
            [Guid("65C5691F-CD43-441B-A84F-79E8F6BF4A77")]
            public class Invisibility : ContinuousImpact
            {
                [MainCtor]
                public Invisibility(IImpactSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(InvisibilityImpact.Construct(CasterId, Target));

                    return true;
                }
            }

            /// <summary>
            /// Puts an invulnerability logic impact from the caster onto the target once, during a
            /// successful Start. It has no per-tick behaviour.
            /// </summary>
            [Guid("946B4124-720E-4A89-976A-F5EDAE731ADF")]
            public class Invulnerability : ContinuousImpact
            {
                [MainCtor]
                public Invulnerability(IImpactSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider
                    )
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(InvulnerabilityImpact.Construct(CasterId, Target));

                    return true;
                }
            }

            /// <summary>
            /// Puts a knock logic impact, tagged ImpactType.Knockup, onto the target when the
            /// status starts.
            /// </summary>
            [Guid("5CC20DCA-5573-496D-8B89-62609E4D6334")]
            public class Knockup : ContinuousImpact
            {
                [MainCtor]
                public Knockup(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // The start time and lifeTime are passed through, so the knock logic impact
                    // gets the same timing window as this continuous impact.
                    TryApplyLogicImpact(KnockImpact.Construct(ImpactType.Knockup,
                        CasterId,
                        Target,
                        time,
                        lifeTime));
                    return true;
                }
            }

            /// <summary>
            /// Plays a custom animation on the target, chosen by a byte id read from static data.
            /// </summary>
            [Guid("22489EB3-9F98-4078-8B06-87CA82307961")]
            public class PlayAnimation : ContinuousImpact
            {
                private readonly byte mAnimation;

                [MainCtor]
                public PlayAnimation(IPlayAnimationSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    // The animation id is read once at construction, so later changes to the
                    // static data do not reach this instance.
                    mAnimation = staticData.Animation;
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    base.Start(time, lifeTime);
                    // An id of 0 applies no animation impact, yet Start still returns true.
                    if (mAnimation != 0)
                        TryApplyLogicImpact(CustomAnimImpact.Construct(CasterId, Target, mAnimation, false));
                    return true;
                }
            }

            /// <summary>
            /// Applies a polymorph logic impact that the target may refuse at first. Start builds
            /// the impact, and each Update retries it until the target's logic set accepts it once.
            /// </summary>
            [Guid("CA5B384F-D003-47F9-90EF-798FD7F372C9")]
            public class Polymorph : ContinuousImpact
            {
                /// <summary>
                /// The static data is kept because PolymorphImpact.Construct needs it in Start, not
                /// in the constructor.
                /// </summary>
                private readonly IPolymorphSData mStaticData;
                /// <summary>
                /// Set after the first accepted application and never cleared, so TryApplyInternal
                /// applies the impact at most once per instance.
                /// </summary>
                private bool mIsApplied;
                /// <summary>
                /// The world is read from the provider at construction and passed to
                /// PolymorphImpact.Construct during Start.
                /// </summary>
                private IServerWorld mWorld;
                /// <summary>
                /// Stays null until Start succeeds. TryApplyInternal checks it, so an Update that
                /// comes before Start does nothing.
                /// </summary>
                private PolymorphImpact mImpact;

                [MainCtor]
                public Polymorph(IPolymorphSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mStaticData = staticData;
                    mWorld = worldProvider.World;
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // The impact is built once, with the start time and lifeTime. Later retries in
                    // Update reuse this same instance rather than building a new one.
                    mImpact = PolymorphImpact.Construct(mWorld, CasterId, Target, mStaticData, time, lifeTime);

                    TryApplyInternal();
                    return true;
                }

                /// <summary>
                /// Asks the target's logic set whether the pending impact may be applied. The
                /// impact goes on only for the Apply or PolymorphSpecial rule. Any other rule
                /// leaves mIsApplied false, so the next Update asks again.
                /// </summary>
                private void TryApplyInternal()
                {
                    if (mIsApplied || mImpact == null)
                        return;
                    // The rule is checked again on every attempt, so a target that refuses at
                    // Start can still accept a few ticks later.
                    switch (Target.LogicSet.CanApplyImpact(mImpact))
                    {
                        case InteractionRule.Apply:
                        case InteractionRule.PolymorphSpecial:
                            TryApplyLogicImpact(mImpact);
                            mIsApplied = true;
                            break;
                    }
                }

                /// <summary>
                /// Retries the pending application first, then returns whatever base.Update
                /// reports, so an application in this tick happens before the base decides whether
                /// to continue.
                /// </summary>
                public override bool Update()
                {
                    TryApplyInternal();
                    return base.Update();
                }
            }

            /// <summary>
            /// Puts a root logic impact onto the target when the status starts, passing the start
            /// time and lifeTime for its duration.
            /// </summary>
            [Guid("A4354465-DA5A-4A2C-9F9B-BAE3F72E78DA")]
            public class Root : ContinuousImpact
            {
                [MainCtor]
                public Root(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(RootImpact.Construct(CasterId, Target, time, lifeTime));

                    return true;
                }
            }

            /// <summary>
            /// Turns the target to face along a trajectory's tangent, at start and on every Update.
            /// </summary>
            [Guid("0F498AE2-C35A-4B49-8775-26A95092B953")]
            public class Rotate : ContinuousImpact
            {
                /// <summary>
                /// The trajectory comes from the provider handed to the second constructor.
                /// RotateTo reads its Tangent each time.
                /// </summary>
                protected Trajectory mTrajectory;

                /// <summary>
                /// Looks up the trajectory provider in the DData context by TrajectoryProviderId,
                /// then hands it to the constructor below.
                /// </summary>
                [MainCtor]
                public Rotate(IRotateSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : this(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider,
                        fatAlgorithmContextProvider.DDataContext
                            .GetDData<ITrajectoryProvider>(staticData.TrajectoryProviderId))
                {
                }

                /// <summary>
                /// Lets callers pass a trajectory provider directly. Only the provider's Trajectory
                /// is kept.
                /// </summary>
                public Rotate(IRotateSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider,
                    ITrajectoryProvider trajectory)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mTrajectory = trajectory.Trajectory;
                }

                /// <summary>
                /// Always true for this impact type.
                /// </summary>
                public override bool AlwaysStartNewCicle
                {
                    get { return true; }
                }

                /// <summary>
                /// Does one rotation right after base.Start succeeds. The result of RotateTo is
                /// ignored here, so Start returns true even when the target is unaffectable.
                /// </summary>
                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    RotateTo();

                    return true;
                }

                /// <summary>
                /// Unlike Polymorph, this does not call base.Update. The result is RotateTo's
                /// alone: false once the target is unaffectable, true otherwise.
                /// </summary>
                public override bool Update()
                {
                    return RotateTo();
                }

                /// <summary>
                /// Faces the target along the normalized tangent. It returns false only when the
                /// target's UnitParams mark it unaffectable, in which case no rotation happens.
                /// </summary>
                private bool RotateTo()
                {
                    if (Target.UnitParams.Unaffectable)
                        return false;
                    // A squared length under 0.00001 (a length under about 0.0032) is skipped, so
                    // a zero or near-zero tangent is never normalized. For example, a tangent of
                    // (0.001, 0.002) has squared length 0.000005 and leaves the facing unchanged.
                    if (mTrajectory.Tangent.Magnitude2() >= 0.00001f)
                        Target.Rotate(mTrajectory.Tangent.Normalized());
                    return true;
                }
            }

            /// <summary>
            /// Changes one RPG parameter on the target by a value that a formula computes once at
            /// Start. ActualizeStack can apply it again, scaled by the status stack.
            /// </summary>
            [Guid("54F09686-D058-43C8-9F13-07E6087C9279")]
            public class RpgParameterModifier : ContinuousImpact
            {
                private readonly IRpgParameterModifierSData mData;
                private readonly ExpressionCalculator mExpression;
                /// <summary>
                /// Written once by the expression in Start and reused by every later ApplyImpact,
                /// so the formula is not evaluated again when the stack changes.
                /// </summary>
                private float mValue;

                [MainCtor]
                public RpgParameterModifier(IRpgParameterModifierSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mData = staticData;
                    // The calculator is bound to the DData context and FunctionId at construction.
                    // Only evaluation waits until Start.
                    mExpression = new ExpressionCalculator(fatAlgorithmContextProvider.DDataContext, staticData.FunctionId);
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // A failed evaluation is only logged. ApplyImpact still runs with whatever
                    // value Evaluate wrote to mValue.
                    if (!mExpression.Evaluate(Target, out mValue))
                        Log.e("Failed evaluate in {0}", mStatus.Name);
                    ApplyImpact();

                    return true;
                }

                private void ApplyImpact()
                {
                    // The stored base value is scaled by the stack through TryModifyValueByStack
                    // before each application. A new logic impact is built every time, carrying
                    // the parameter and the IsPercent flag.
                    var value = TryModifyValueByStack(mValue, mData.ModifyValueByStatusStack);
                    TryApplyLogicImpact(RpgParameterModifierImpact.Construct(CasterId,
                        Target,
                        mData.RpgParameter,
                        value,
                        mData.IsPercent));
                }

                /// <summary>
                /// Applies the modifier again only when CanModifyValueByStack allows it for the
                /// configured ModifyValueByStatusStack setting. Otherwise a stack change leaves the
                /// applied value as it is.
                /// </summary>
                public override void ActualizeStack()
                {
                    if (!CanModifyValueByStack(mData.ModifyValueByStatusStack))
                        return;
                    ApplyImpact();
                }
            }

            /// <summary>
            /// Gives the target a shield whose amount comes from a formula evaluated at Start. It
            /// passes itself as owner, so the end of the shield logic impact also ends this status.
            /// </summary>
            [Guid("982EF652-3DDE-4A58-97A5-9EE218DA0B96")]
            public class Shield : ContinuousImpact, ILogicImpactOwner
            {
                protected readonly IShieldSData mData;
                private readonly ExpressionCalculator mExpression;
                private float mValue;

                [MainCtor]
                public Shield(IShieldSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mData = staticData;
                    // The shield formula is set up at construction from ShieldFormulaId and
                    // evaluated against the target in Start.
                    mExpression = new ExpressionCalculator(fatAlgorithmContextProvider.DDataContext, staticData.ShieldFormulaId);
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    if (!mExpression.Evaluate(Target, out mValue))
                        Log.e("Failed evaluate in {0}", mStatus.Name);
                    // The shield is applied only for a positive amount. A value of 0 or below,
                    // such as an evaluation result of 0, applies nothing but Start still returns
                    // true.
                    if (mValue > 0)
                        TryApplyLogicImpact(ShieldImpact.Construct(CasterId, Target, mValue, this));

                    return true;
                }

                /// <summary>
                /// Called back as the ILogicImpactOwner of the shield logic impact. It sets the
                /// base-class flag mNeedTerminateStatus whichever impact is passed in.
                /// </summary>
                public void ImpactTerminated([NotNull] LogicImpact impact)
                {
                    mNeedTerminateStatus = true;
                }
            }

            /// <summary>
            /// Puts a silence logic impact onto the target at Start, timed by the start time and
            /// lifeTime.
            /// </summary>
            [Guid("B2E21673-DCA2-4B2B-8AD8-54EA98FB69EE")]
            public class Silence : ContinuousImpact
            {
                [MainCtor]
                public Silence(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(SilenceImpact.Construct(CasterId, Target, time, lifeTime));

                    return true;
                }
            }

            /// <summary>
            /// Puts a stasis logic impact onto the target at Start, timed by the start time and
            /// lifeTime.
            /// </summary>
            [Guid("D55E5704-166A-4DDB-9815-F9286CB85731")]
            public class Stasis : ContinuousImpact
            {
                [MainCtor]
                public Stasis(IImpactSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(StasisImpact.Construct(CasterId, Target, time, lifeTime));

                    return true;
                }
            }

            /// <summary>
            /// Gives the target immunity to statuses matching the static ImmunityParams. It passes
            /// the current status and its Dispell setting on.
            /// </summary>
            [Guid("D04807A1-B7FD-41E3-B935-4A79AC9587C6")]
            public class StatusImmunity : ContinuousImpact
            {
                private readonly IStatusImmunitySData mStaticData;

                [MainCtor]
                public StatusImmunity(IStatusImmunitySData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mStaticData = staticData;
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // mStatus is passed along with the immunity parameters, so the logic impact
                    // knows which status granted the immunity.
                    TryApplyLogicImpact(StatusImmunityImpact.Construct(mStatus, CasterId, Target,
                        mStaticData.ImmunityParams,
                        mStaticData.Dispell));

                    return true;
                }
            }

            /// <summary>
            /// Stuns the target through a total-restriction logic impact tagged ImpactType.Stun,
            /// timed by the start time and lifeTime.
            /// </summary>
            [Guid("06C86F32-9108-4C44-A18A-101D2E3033BF")]
            public class Stun : ContinuousImpact
            {
                [MainCtor]
                public Stun(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(TotalRestrictionImpact.Construct(ImpactType.Stun, CasterId, Target, time, lifeTime,
                        4, false));

                    return true;
                }
            }

            /// <summary>
            /// Puts an unaffectable logic impact from the caster onto the target at Start. It has
            /// no per-tick behaviour.
            /// </summary>
            [Guid("BFE1B1EC-A96C-43F4-8458-49330AE5F336")]
            public class Unaffectable : ContinuousImpact
            {
                [MainCtor]
                public Unaffectable(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(UnaffectableImpact.Construct(CasterId, Target));

                    return true;
                }
            }

            /// <summary>
            /// Puts an uncontrollable logic impact from the caster onto the target at Start.
            /// </summary>
            [Guid("78A98DAC-928E-4498-B79D-AE753A7BC192")]
            public class Uncontrollable : ContinuousImpact
            {
                [MainCtor]
                public Uncontrollable(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(UncontrollableImpact.Construct(CasterId, Target));

                    return true;
                }
            }

            /// <summary>
            /// Puts an untargetable logic impact from the caster onto the target at Start.
            /// </summary>
            [Guid("F9789B6B-47FB-4C19-9C76-9902CCB5737C")]
            public class Untargetable : ContinuousImpact
            {
                [MainCtor]
                public Untargetable(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(UntargetableImpact.Construct(CasterId, Target));

                    return true;
                }
            }

            /// <summary>
            /// Puts a logic impact onto the target at Start that makes it visible in bushes.
            /// </summary>
            [Guid("FBC57860-5B89-44D7-8F53-140860F203F8")]
            public class VisibleInBush : ContinuousImpact
            {
                [MainCtor]
                public VisibleInBush(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(VisibleInBushImpact.Construct(CasterId, Target));

                    return true;
                }
            }

            /// <summary>
            /// Shortens ability cooldowns once, for the configured slot type and slot type ids. It
            /// can either clear them to zero or reduce them by a flat or percent value.
            /// </summary>
            [Guid("E364A981-E47F-40AC-8D93-F08B03628FAF")]
            public class AbilityCooldownModifier : InstantaneousImpact
            {
                private readonly IAbilityCooldownModifierSData mSData;

                [MainCtor]
                public AbilityCooldownModifier(IAbilityCooldownModifierSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mSData = staticData;
                }

                public override bool Apply(Time time)
                {
                    if (!base.Apply(time))
                        return false;
                    // ReadOnlyCollection wraps the static SlotTypeIds list, so the ability set
                    // gets read-only access to the same ids.
                    var dataIds = new ReadOnlyCollection<Int32>(mSData.SlotTypeIds);
                    // When ToZero is set, Value and IsPercent are ignored and the matching
                    // cooldowns are cleared outright.
                    if (mSData.ToZero)
                        Target.TrustedAbilitySet.ReduceCooldownToZero(mSData.SlotType, dataIds);
                    else
                        Target.TrustedAbilitySet.ReduceCooldown(mSData.SlotType, dataIds, mSData.Value,
                            mSData.IsPercent);
                    return true;
                }
            }

            /// <summary>
            /// For each configured slot type id, it can emit a named signal to the target's
            /// abilities and can complete them. The Signal and CompleteState settings control each
            /// step separately.
            /// </summary>
            [Guid("E29FF4B9-F434-4EF6-8AE5-DDFB4A2E1E2C")]
            public class AbilitySignalAndComplete : InstantaneousImpact
            {
                private IAbilitySignalAndCompleteSData mData;

                [MainCtor]
                public AbilitySignalAndComplete(IAbilitySignalAndCompleteSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mData = staticData;
                }

                public override bool Apply(Time time)
                {
                    // An empty SlotTypeIds list sends nothing and completes nothing, yet Apply
                    // still returns true.
                    foreach (var slotTypeId in mData.SlotTypeIds)
                    {
                        // A null or empty Signal skips the signal, but completion below can still
                        // happen for the same slot type id.
                        if (!String.IsNullOrEmpty(mData.Signal))
                            World.EmitAbilitiesSignal(Target.Id, mData.SlotType, slotTypeId, mData.Signal);
                        // Ignore skips completion. Any other state completes the abilities, and
                        // the flag passed is true only for Done.
                        if (mData.CompleteState != AbilityCompleteState.Ignore)
                            World.CompleteAbilities(Target.Id, mData.SlotType, slotTypeId,
                                mData.CompleteState == AbilityCompleteState.Done);
                    }
                    return true;
                }
            }

            /// <summary>
            /// Swaps one ability slot type for another on the target, for a duration that is worked
            /// out once at construction.
            /// </summary>
            [Guid("4C46EF22-7AC1-453E-9EB6-A7335F0CE0D6")]
            public class AbilitySlotReplace : InstantaneousImpact
            {
                private readonly IAbilitySlotReplaceSData mSData;
                /// <summary>
                /// Built from the ReplaceTime rune parameter at construction, so every Apply on
                /// this instance uses the same duration.
                /// </summary>
                private readonly DeltaTime mReplaceTime;

                [MainCtor]
                public AbilitySlotReplace(IAbilitySlotReplaceSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mSData = staticData;
                    mReplaceTime = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(mSData.ReplaceTime,
                        fatAlgorithmContextProvider).Evaluate();
                }

                public override bool Apply(Time time)
                {
                    if (!base.Apply(time))
                        return false;

                    // The end time of the swap comes from the world's tick start and the stored
                    // duration, through Time.CropInfinity, rather than from the time argument of
                    // Apply.
                    Target.TrustedAbilitySet.ReplaceSlot(mSData.SlotType,
                        mSData.FromSlotTypeId,
                        mSData.ToSlotTypeId,
                        Time.CropInfinity(World.TickStart, mReplaceTime));

                    return true;
                }
            }

            /// <summary>
            /// Heals or damages the target by a physical and a magical amount. The amounts come
            /// either from a DData source or from formulas, and are scaled by the status stack. It
            /// then raises HP events and, unless told not to, sends an HP change blueprint.
            /// </summary>
            [Guid("0DB534EA-32FE-4398-92CC-B55241D26695")]
            public class ChangeHP : InstantaneousImpact
            {
                /// <summary>
                /// Stays null when ChangeHpDataSource is negative. It is read only when neither
                /// formula is configured.
                /// </summary>
                private readonly IChangeHPDData mHpChange;
                private readonly FatAlgorithmContext mContext;
                private readonly float mModifyValueByStatusStack;
                private readonly bool mRestrictNotyfy;
                /// <summary>
                /// Set only when the matching formula id is valid. Either formula can exist without
                /// the other.
                /// </summary>
                private readonly IExpression mPhysicalChangeFormula;
                private readonly IExpression mMagicalChangeFormula;
                /// <summary>
                /// A shared wrapper that GetFormulaValue points at the target just while a formula
                /// is evaluated.
                /// </summary>
                private readonly IUnitProviderWrapper mTargetUnitWrapperInAbility;
                private readonly ChangeHPType mChangeType;

                /// <summary>
                /// Passes the DData context's function set to the private constructor, which builds
                /// the formulas from it.
                /// </summary>
                [MainCtor]
                public ChangeHP(IChangeHPSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : this(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider,
                        fatAlgorithmContextProvider.DDataContext.Functions)
                {
                }

                private ChangeHP(IChangeHPSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider,
                    IFunctionSet funcSet)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    // The wrapper comes from the DData context, so the formulas set up against
                    // FunctionContext below see the target placed in it.
                    mTargetUnitWrapperInAbility = fatAlgorithmContextProvider.DDataContext.FunctionContextTarget;
                    // A source index of 0 or above loads the DData record. A negative index leaves
                    // mHpChange null, so the formulas must supply the values.
                    if (staticData.ChangeHpDataSource >= 0)
                        mHpChange = fatAlgorithmContextProvider.DDataContext.GetDData<IChangeHPDData>(staticData.ChangeHpDataSource);
                    mContext = fatAlgorithmContextProvider.DDataContext;
                    mModifyValueByStatusStack = staticData.ModifyValueByStatusStack;
                    mRestrictNotyfy = staticData.RestrictNotyfy;

                    // Each valid formula is fetched and set up once here, not on every Apply.
                    if (staticData.PhysicalHPChangeFormulaId.IsValid)
                    {
                        mPhysicalChangeFormula = funcSet.GetExpression(staticData.PhysicalHPChangeFormulaId);
                        mPhysicalChangeFormula.Setup(fatAlgorithmContextProvider.DDataContext.FunctionContext);
                    }

                    if (staticData.MagicalHPChangeFormulaId.IsValid)
                    {
                        mMagicalChangeFormula = funcSet.GetExpression(staticData.MagicalHPChangeFormulaId);
                        mMagicalChangeFormula.Setup(fatAlgorithmContextProvider.DDataContext.FunctionContext);
                    }

                    mChangeType = staticData.ChangeType;
                }

                /// <summary>
                /// Evaluates one formula with the wrapper pointed at the target, then clears the
                /// wrapper. A missing, NaT or non-numeric result logs an error and counts as 0.
                /// </summary>
                private float GetFormulaValue(IExpression expr)
                {
                    mTargetUnitWrapperInAbility.Unit = Target;
                    var formulaResult = expr.Evaluate();
                    mTargetUnitWrapperInAbility.Unit = null;
                    if (formulaResult == null || formulaResult.Type == Types.NaT)
                    {
                        Log.e("Error get IValue in ChangeHP status={0}, ability={1}",
                            mStatus.Name, mContext.AbilityId);
                        return 0f;
                    }

                    // A Real result is unboxed as Double and narrowed to float. An Int result is
                    // unboxed as Int32 and widened, so Int 7 becomes 7f.
                    if (formulaResult.Type == Types.Real)
                        return (float)(Double)formulaResult.Value;
                    else if (formulaResult.Type == Types.Int)
                        return (Int32)formulaResult.Value;
                    else
                    {
                        Log.e("Incompatible formula return type. Expected Real/Int, actual {0}, status={1}", formulaResult.Type.ToString(), mStatus.Name);
                        return 0f;
                    }
                }

                /// <summary>
                /// Works out signed physical and magical amounts, where positive means heal and
                /// negative means damage. It then takes exactly one branch: heal, damage, or reject
                /// a mixed sign. Only the heal and damage branches raise events.
                /// </summary>
                public override bool Apply(Time time)
                {
                    if (!base.Apply(time))
                        return false;

                    // With no DData and no formula there is nothing to apply. Apply returns false
                    // before touching the target.
                    if (mHpChange == null && mPhysicalChangeFormula == null && mMagicalChangeFormula == null)
                    {
                        Log.e("All HP datasources are NULL");
                        return false;
                    }

                    // A dead target gets no change and no events, but Apply counts as successful
                    // and returns true.
                    if (!Target.IsAlive)
                        return true;

                    var physical = 0f;
                    var magical = 0f;

                    // Once any formula exists, the DData source is ignored. A missing formula
                    // leaves its amount at 0, so a physical-only formula gives magical = 0.
                    if (mPhysicalChangeFormula == null && mMagicalChangeFormula == null)
                    {
                        physical = mHpChange.Physical;
                        magical = mHpChange.Magical;
                    }
                    else
                    {
                        if (mPhysicalChangeFormula != null)
                            physical = GetFormulaValue(mPhysicalChangeFormula);

                        if (mMagicalChangeFormula != null)
                            magical = GetFormulaValue(mMagicalChangeFormula);
                    }

                    var totalChange = 0;
                    var lethalDamage = false;
                    // The stack scaling is applied before the sign checks below, so it can change
                    // which branch is taken.
                    physical = TryModifyValueByStack(physical, mModifyValueByStatusStack);
                    magical = TryModifyValueByStack(magical, mModifyValueByStatusStack);
                    var headDamageEvent = false;
                    // Amounts that are both 0 or above heal by their sum. For example, physical 10
                    // and magical 5 heal 15, and 0 and 0 call Heal with 0.
                    if (physical >= 0 && magical >= 0)
                    {
                        headDamageEvent = false;
                        var totalHeal = (physical + magical);
                        totalChange = Target.TrustedUnitDefense.Heal(totalHeal, true);
                    }
                    else if (physical <= 0 && magical <= 0)
                    {
                        headDamageEvent = true;
                        var caster = mContext.Caster.Unit;
                        // Self damage is reported as an error except for summoned units. The damage is still
                        // applied either way.
                        if (caster.Id == Target.Id)
                        {
                            if (!Target.ClassType.Matches(UnitClassType.Summoned))
                                Log.e("Damage from itself. TargetId = {0}, Status = [{1}, {2}], Ability = [{3}, {4}]\nPrimal Target: {5}",
                                      Target.Id,
                                      mStatus.AlgorithmId,
                                      mStatus.Name,
                                      mContext.AbilityId,
                                      mContext.Root().Owner.Name,
                                      mContext.Root().PrimalTarget.Target);
                        }
                        // The negated amounts go through the caster's attack modifiers first. Only
                        // the results, with the caster's armor and magic penetration, reach the
                        // target's ApplyDamage.
                        var physicalRes = caster.TrustedUnitAttack.OutgoingPhysicalDamage(Target, -physical, mContext.IsAttack);
                        var magicalRes = caster.TrustedUnitAttack.OutgoingMagicalDamage(Target, -magical, mContext.IsAttack);
                        Single hp, mana;
                        totalChange = Target.TrustedUnitDefense.ApplyDamage(CasterId,
                            mContext.IsAttack,
                            physicalRes,
                            caster.TrustedUnitAttack.ArmorPenetration,
                            magicalRes,
                            caster.TrustedUnitAttack.MagicPenetration,
                            out lethalDamage,
                            out hp,
                            out mana);

                        // Life steal through HealByStealingHP only happens when the target matches
                        // the UnitNotBuilding class mask, using the hp and mana that ApplyDamage reported.
                        if (Target.ClassType.Matches((UnitClassType)UnitClassMask.UnitNotBuilding))
                            caster.TrustedUnitDefense.HealByStealingHP(hp, mana);
                    }
                    else
                    {
                        // Mixed signs, such as physical 5 with magical -3, are rejected. Nothing
                        // is applied, no event is raised, and Apply returns false.
                        Log.e("ChangeHP impact used wrong. It should damage or heal, not both actions the same time: physical: {0} magical: {1}",
                            physical, magical);
                        return false;
                    }

                    // This event is raised for every heal or damage that got this far, even when
                    // totalChange is 0. headDamageEvent tells the two branches apart.
                    mContext.World.EventManager.Rise(new Events.ChangeHPEvent(Target.Id,
                        mContext.Caster.UnitId,
                        mContext.AbilityId,
                        mStatus,
                        totalChange,
                        mChangeType,
                        headDamageEvent));
                    // The lethal, kill and notify steps run only when ApplyDamage or Heal reported
                    // a non-zero change.
                    if (totalChange != 0)
                    {
                        if (lethalDamage)
                            mContext.World.EventManager.Rise(new Events.LethalDamageEvent(Target.Id,
                                mContext.Caster.UnitId,
                                mContext.AbilityId,
                                mStatus));
                        // A target that was alive at the start of Apply but is dead now is
                        // reported as killed by this caster, ability and status.
                        if (!Target.IsAlive)
                            mContext.World.EventManager.Rise(new Events.KillingEvent(Target.Id,
                                mContext.Caster.UnitId,
                                mContext.AbilityId,
                                mStatus));

                        // When RestrictNotyfy is set, the change still happens and its events are
                        // still raised, but no HP change blueprint goes out.
                        if (!mRestrictNotyfy)
                        {
                            var change = HPChange.Construct(mContext.Caster.UnitId, Target.Id, totalChange);
                            World.SendBluePrint(change);
                        }
                    }

                    return true;
                }
            }

            /// <summary>
            /// Cancels statuses on the target that match the static StatusParams. Its own StatusId
            /// is passed along with them.
            /// </summary>
            [Guid("ABD29999-20D9-4C5A-BF63-158B9D3F0382")]
            public class Dispell : InstantaneousImpact
            {
                private readonly IDispellSData mStaticData;

                [MainCtor]
                public Dispell(IDispellSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mStaticData = staticData;
                }

                public override bool Apply(Time time)
                {
                    Target.LogicSet.CancelStatus(mStaticData.StatusParams, mStatus.StatusId);

                    return true;
                }
            }

            /// <summary>
            /// Undoes all ability slot replacements on the target once, after base.Apply succeeds.
            /// </summary>
            [Guid("5F95FCBF-7B86-4025-9237-E6BAAFBF2B11")]
            public class ResetAbilitySlotsReplacement : InstantaneousImpact
            {
                [MainCtor]
                public ResetAbilitySlotsReplacement(IImpactSData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status,
                    IUnitProvider targetProvider,
                    IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Apply(Time time)
                {
                    if (!base.Apply(time))
                        return false;
                    Target.TrustedAbilitySet.ResetSlotsReplacement();
                    return true;
                }
            }
        }
    }
}
