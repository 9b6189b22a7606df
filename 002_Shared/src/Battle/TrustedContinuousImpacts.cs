/*
 * Implements the lasting effects a status puts on a unit: each override of Start first runs the
 * base check that the target is not unaffectable, then builds one logic impact and hands it to
 * TryApplyLogicImpact. Blind and Hide build theirs with the window's start and length. Charm,
 * Fear, Taunt and Panic build theirs with a movement strategy. The damage and heal modifiers build
 * theirs with a value from a formula, and Singularity and Wind pass themselves as the force.
 * Values come from the shared algorithm context: providers by id, formulas through
 * EvaluateFunction. Stop clears the logic and drops InProgress.
 */
using System;
using Geom2d;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        /// <summary>
        /// An impact that lasts: ContinuousImpactHolder starts it for an active window, updates it
        /// every tick while it is in progress and stops it at the end of the window.
        /// </summary>
        protected abstract class ContinuousImpact : Impact
        {
            protected ContinuousImpact(IImpactSData staticData,
                IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                IStatusInfo status,
                IUnitProvider targetProvider,
                IServerWorldProvider worldProvider)
                : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
            {
                // The provider is kept rather than its context, so each read of Context goes back
                // to the provider's current DDataContext.
                mContextProvider = fatAlgorithmContextProvider;
            }

            private readonly IFatAlgorithmContextProvider mContextProvider;

            /// <summary>
            /// True only from a Start that was not refused until the next Stop; a refused Start
            /// leaves it false.
            /// </summary>
            public bool InProgress { get; private set; }

            /// <summary>
            /// Subclasses may override this to return true; the base and every impact shown here
            /// keep the default false.
            /// </summary>
            public virtual bool AlwaysStartNewCicle
            {
                get { return false; }
            }

            /// <summary>
            /// An unaffectable target refuses the impact, as InstantaneousImpact.Apply does.
            /// </summary>
            public virtual bool Start(Time time, DeltaTime lifeTime)
            {
                // Sets and returns the same flag, so a refused start also leaves InProgress false
                // and every override stops at its base.Start check.
                InProgress = !Target.UnitParams.Unaffectable;
                return InProgress;
            }

            /// <summary>
            /// False ends the impact before its window is over.
            /// </summary>
            public virtual bool Update()
            {
                // The base never ends early: unless a subclass overrides this, the impact runs
                // until Stop at the end of its window.
                return true;
            }

            public virtual void Stop(Time time)
            {
                // Logic is cleared before InProgress is reset; ClearLogic comes from Impact.
                ClearLogic();
                InProgress = false;
            }

            /// <summary>
            /// Returns null when the context holds no IUnitProvider under providerId or the
            /// provider has no unit; callers pass that null straight on as the controller of a
            /// strategy.
            /// </summary>
            protected IUnit ProvidedUnit(int providerId)
            {
                IUnitProvider provider = Context.GetDData<IUnitProvider>(providerId);
                return provider != null ? provider.Unit : null;
            }

            /// <summary>
            /// A function that is not set gives the default value.
            /// </summary>
            protected float EvaluateFunction(ID<IFunctionSet> functionId, float defaultValue)
            {
                float value = defaultValue;
                // An invalid id short-circuits, so value keeps defaultValue. Example: an unset
                // SpeedFunctionId with default 0 gives 0. On a failed evaluation the out parameter
                // has already overwritten value, so the result is whatever Evaluate wrote, not
                // defaultValue; only the log tells the failure apart.
                if (functionId.IsValid && !new ExpressionCalculator(Context, functionId).Evaluate(Target, out value))
                {
                    Log.e("Failed evaluate in {0}", mStatus.Name);
                }
                return value;
            }

            protected FatAlgorithmContext Context
            {
                get { return mContextProvider.DDataContext; }
            }
        }

        protected partial class Impacts
        {
            public partial class Immunity : ContinuousImpact
            {
                /// <summary>
                /// Immunity overrides none of Start, Update or Stop, so it runs with the base
                /// behaviour and only keeps its typed static data.
                /// </summary>
                private readonly IImmunitySData mStaticData;

                [MainCtor]
                public Immunity(IImmunitySData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mStaticData = staticData;
                }
            }

            /// <summary>
            /// Charm, Fear and Taunt hand the target to a strategy that follows the controller unit
            /// of the status; the speed function changes the target's speed while it lasts.
            /// </summary>
            public abstract class ControllerSlaveImpact : ContinuousImpact
            {
                protected readonly IControllerSlaveStrategySData mStaticData;
                /// <summary>
                /// The impact type the subclass passes in, used to tag the BehaviourImpact as
                /// Charm, Fear or Taunt.
                /// </summary>
                private readonly ImpactType mType;

                protected ControllerSlaveImpact(ImpactType type, IControllerSlaveStrategySData staticData,
                    IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mType = type;
                    mStaticData = staticData;
                }

                /// <summary>
                /// Called once per successful Start with the controller from ProvidedUnit, which
                /// may be null.
                /// </summary>
                protected abstract IStrategy CreateStrategy(IUnit controller);

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // The controller is looked up at start time, so the strategy follows whichever
                    // unit the provider gives at that moment.
                    IStrategy strategy = CreateStrategy(ProvidedUnit(mStaticData.ControllerProviderId));
                    // The speed function is evaluated once here with default 0, so a later change
                    // in its inputs does not reach the strategy.
                    TryApplyLogicImpact(BehaviourImpact.Construct(mType, CasterId, Target, strategy,
                        EvaluateFunction(mStaticData.SpeedFunctionId, 0f)));
                    return true;
                }
            }

            public class Charm : ControllerSlaveImpact
            {
                [MainCtor]
                public Charm(IControllerSlaveStrategySData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(ImpactType.Charm, staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                protected override IStrategy CreateStrategy(IUnit controller)
                {
                    // Only Charm passes the keep distance and IgnoreUnitSize from the data; Fear
                    // and Taunt build their strategies from role and controller alone.
                    return new CharmStrategy(Target.Role, controller, mStaticData.Distance, mStaticData.IgnoreUnitSize);
                }
            }

            public class Fear : ControllerSlaveImpact
            {
                [MainCtor]
                public Fear(IControllerSlaveStrategySData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(ImpactType.Fear, staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                protected override IStrategy CreateStrategy(IUnit controller)
                {
                    return new FearStrategy(Target.Role, controller);
                }
            }

            public class Taunt : ControllerSlaveImpact
            {
                [MainCtor]
                public Taunt(IControllerSlaveStrategySData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(ImpactType.Taunt, staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                protected override IStrategy CreateStrategy(IUnit controller)
                {
                    return new TauntStrategy(Target.Role, controller);
                }
            }

            /// <summary>
            /// The target runs about inside a zone around the origin given by the status.
            /// </summary>
            public class Panic : ContinuousImpact
            {
                private readonly IPanicStrategySData mStaticData;

                [MainCtor]
                public Panic(IPanicStrategySData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mStaticData = staticData;
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // Without an origin provider the zone centre is the target's own position at
                    // start; the centre is fixed as a vector here and does not follow either unit
                    // afterwards.
                    IUniversalTargetProvider origin = Context.GetDData<IUniversalTargetProvider>(mStaticData.OriginProviderId);
                    Vector originPosition = origin != null ? origin.Target.Position(World) : Target.Position;
                    // The zone radius and step distance come straight from the static data, unlike
                    // the speed, which goes through a formula.
                    IStrategy strategy = new PanicStrategy(Target.Role, ProvidedUnit(mStaticData.ControllerProviderId), originPosition,
                        mStaticData.MovingZoneRadius, mStaticData.StepDistance);
                    TryApplyLogicImpact(BehaviourImpact.Construct(ImpactType.Panic, CasterId, Target, strategy,
                        EvaluateFunction(mStaticData.SpeedFunctionId, 0f)));
                    return true;
                }
            }

            public class Blind : ContinuousImpact
            {
                [MainCtor]
                public Blind(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // The start time and window length are handed on so the logic impact carries
                    // the same window as this impact.
                    TryApplyLogicImpact(BlindImpact.Construct(CasterId, Target, time, lifeTime));
                    return true;
                }
            }

            public class CatchLethalDamage : ContinuousImpact
            {
                [MainCtor]
                public CatchLethalDamage(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // Takes only the caster and target: the logic impact has no values to compute.
                    TryApplyLogicImpact(CatchLethalDamageImpact.Construct(CasterId, Target));
                    return true;
                }
            }

            /// <summary>
            /// DamageAmplify and DamageReduce: the value function, scaled by the status stack,
            /// amplifies or reduces the incoming or outgoing damage.
            /// </summary>
            public abstract class DamageModify : ContinuousImpact
            {
                protected readonly IDamageModifySData mData;
                /// <summary>
                /// The unscaled formula result, kept so ActualizeStack can rescale it for the
                /// current stack without evaluating the formula again.
                /// </summary>
                protected float mValue;

                protected DamageModify(IDamageModifySData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mData = staticData;
                }

                protected abstract LogicImpact Construct(float value);

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // Evaluated once per Start; a stack change reuses this number and a new Start
                    // evaluates it afresh.
                    mValue = EvaluateFunction(mData.ValueFunctionId, 0f);
                    TryApplyLogicImpact(Construct(TryModifyValueByStack(mValue, mData.ModifyValueByStatusStack)));
                    return true;
                }

                /// <summary>
                /// When stacking does not scale the value, nothing is rebuilt and the impact
                /// applied at Start stays as it was; otherwise a fresh logic impact is built from
                /// mValue scaled for the current stack and applied.
                /// </summary>
                public override void ActualizeStack()
                {
                    if (!CanModifyValueByStack(mData.ModifyValueByStatusStack))
                        return;
                    TryApplyLogicImpact(Construct(TryModifyValueByStack(mValue, mData.ModifyValueByStatusStack)));
                }
            }

            public class DamageAmplify : DamageModify
            {
                [MainCtor]
                public DamageAmplify(IDamageModifySData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                protected override LogicImpact Construct(float value)
                {
                    // Influence, ModifyParams and IsPercent pass through unchanged; only the value
                    // differs between builds. DamageReduce below differs only in the impact it
                    // constructs.
                    return DamageAmplifyImpact.Construct(CasterId, Target, mData.Influence, mData.ModifyParams, value, mData.IsPercent);
                }
            }

            public class DamageReduce : DamageModify
            {
                [MainCtor]
                public DamageReduce(IDamageModifySData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                protected override LogicImpact Construct(float value)
                {
                    return DamageReduceImpact.Construct(CasterId, Target, mData.Influence, mData.ModifyParams, value, mData.IsPercent);
                }
            }

            public class HealReduce : ContinuousImpact
            {
                private readonly IHealModifySData mData;

                [MainCtor]
                public HealReduce(IHealModifySData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mData = staticData;
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // Unlike DamageModify, the value is not kept and ActualizeStack is not
                    // overridden, so stack changes do not rebuild this impact.
                    TryApplyLogicImpact(HealReduceImpact.Construct(CasterId, Target, EvaluateFunction(mData.ValueFunctionId, 0f), mData.IsPercent));
                    return true;
                }
            }

            public class Hide : ContinuousImpact
            {
                [MainCtor]
                public Hide(IImpactSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(HideImpact.Construct(CasterId, Target, time, lifeTime));
                    return true;
                }
            }

            /// <summary>
            /// Pulls the target towards the position of the status trajectory, no nearer than the
            /// border.
            /// </summary>
            public class Singularity : ContinuousImpact, IForce
            {
                /// <summary>
                /// The trajectory object is kept and its Position read on each Delta call, so the
                /// centre may move, while velocity and border are evaluated once here and stay
                /// fixed for the life of the impact.
                /// </summary>
                private readonly Trajectory mCenter;
                private readonly float mVelocity;
                private readonly float mBorder;

                [MainCtor]
                public Singularity(IPositionForceFieldSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    mCenter = fatAlgorithmContextProvider.DDataContext.GetDData<ITrajectoryProvider>(staticData.TrajectoryProviderId).Trajectory;
                    mVelocity = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Velocity, fatAlgorithmContextProvider).Evaluate();
                    mBorder = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Border, fatAlgorithmContextProvider).Evaluate();
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    // Passes itself as the IForce, so the logic impact asks Delta for the pull.
                    TryApplyLogicImpact(ForceImpact.Construct(CasterId, Target, this));
                    return true;
                }

                Vector IForce.Delta(IServerWorld world, DeltaTime deltaTime, Vector position)
                {
                    Vector toCenter = mCenter.Position - position;
                    // Distance left to the border ring, not to the centre; zero or less means the
                    // target is already at or inside the border and is not pulled.
                    float distance = toCenter.Magnitude() - mBorder;
                    if (distance <= 0f)
                        return Vector.Zero;
                    // The step is capped at the remaining distance so it never overshoots the
                    // border. Example: centre 10 away, border 2, velocity 4 and a 0.5 s tick give
                    // distance 8 and step min(8, 2) = 2 towards the centre; at 1.5 away from the
                    // border the step is 1.5.
                    return toCenter.Normalized() * Math.Min(distance, mVelocity * (float)deltaTime.Seconds);
                }
            }

            /// <summary>
            /// Pushes the target along the direction of the status target.
            /// </summary>
            public class Wind : ContinuousImpact, IForce
            {
                private readonly IUniversalTargetProvider mDirection;
                private readonly float mVelocity;

                [MainCtor]
                public Wind(IDirectionForceFieldSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                    IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                    : base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
                {
                    // The `as` cast leaves mDirection null when the built source is not a
                    // universal target provider; Delta then returns no push.
                    mDirection = AlgoFactory.Instance.Build<DDataSource>(staticData.Direction, fatAlgorithmContextProvider) as IUniversalTargetProvider;
                    mVelocity = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Velocity, fatAlgorithmContextProvider).Evaluate();
                }

                public override bool Start(Time time, DeltaTime lifeTime)
                {
                    if (!base.Start(time, lifeTime))
                        return false;
                    TryApplyLogicImpact(ForceImpact.Construct(CasterId, Target, this));
                    return true;
                }

                Vector IForce.Delta(IServerWorld world, DeltaTime deltaTime, Vector position)
                {
                    if (mDirection == null)
                        return Vector.Zero;
                    // The direction is read again on each call, so the push turns with the target
                    // it comes from.
                    Vector direction = mDirection.Target.Direction(world);
                    // A near-zero direction is rejected before Normalized, which would have no
                    // defined direction to return.
                    if (direction.NearZero())
                        return Vector.Zero;
                    // The push length is velocity times tick length: velocity 3 over a 0.2 s tick
                    // moves the target 0.6.
                    return direction.Normalized() * (mVelocity * (float)deltaTime.Seconds);
                }
            }
        }
    }
}
