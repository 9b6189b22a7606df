/*
 * Server-side battle logic: commands that validate and apply player or AI requests (cast or cancel
 * an ability, run a cheat, refresh aggro data), plus the algorithm and trajectory data-source
 * types that abilities are built from. Each command wrapper resolves its units through the world,
 * runs a chain of checks, and only then changes world state (adding an ability, completing a slot,
 * queuing a cheat code). The trajectory sources read start targets and parameters from the shared
 * dynamic-data context when they are built, turn them into one trajectory object, and expose it
 * through ITrajectoryProvider. Their copy constructors back Clone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DBG;
using Geom2d;
using System.Runtime.InteropServices;
using Shared.BinarySerializer;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        #region internal protected
        protected static partial class ServerSideCommands
        {
            #region TryCastAbility

            public partial class TryCastAbility : CommandWrapper<TryCastAbilityCommand>, IDynamicData,
                IUnitProvider, IAbilityDData, IFatAlgorithmContextProvider
            {
                #region private

                /// <summary>
                /// Runs the cast checks in a fixed order and stops at the first failure, so a
                /// rejected command changes nothing in the world. Init must succeed first, because
                /// the slot, ability id and caster checked below are read only after it. Only when
                /// every gate passes does it build the ability algorithm, and its result is
                /// whatever world.AddAbility returns.
                /// </summary>
                private bool ApplyInternal(ITrustedWorldController world)
                {
                    if (!Init(world))
                        return false;

                    if (mSlotInfo == null || mAbilityId < 0)
                        return false;

                    if (!mCaster.IsAlive)
                        return false;

                    // Non-public slots can be cast only when the command was created with
                    // permission for them.
                    if (!mCanCastNonPublicSlot && !mSlotInfo.IsPublic)
                        return false;

                    // CanCast is asked about the end of the current tick, not its start.
                    if (!mSlotInfo.CanCast(world.TickEnd))
                        return false;

                    // A self-moving ability is refused while the caster cannot move, unless the
                    // slot explicitly ignores that restriction.
                    if (mSlotInfo.IsSelfMove && !mSlotInfo.CanIgnoreSelfMoveRestriction && !mCaster.UnitParams.CanSelfMove)
                        return false;

                    if (Data.SlotType == AbilitySlotType.Active)
                    {
                        // For active slots, slot type id 0 is gated by NoAttack and every other id
                        // by NoCast. So a unit that may attack but not cast can still use slot 0.
                        if (Data.SlotTypeId == 0)
                        {
                            if (mCaster.UnitParams.NoAttack)
                                return false;
                        }
                        else
                        {
                            if (mCaster.UnitParams.NoCast)
                                return false;
                        }

                        // A unit that is already casting can start another active ability only if
                        // the slot is marked force-cast.
                        if (mCaster.UnitParams.Casting && !mSlotInfo.IsForceCast)
                            return false;
                    }

                    if (Data.SlotType == AbilitySlotType.SummonersPower)
                    {
                        if (mCaster.UnitParams.NoCast)
                            return false;
                    }

                    // Passive slots skip target validation entirely. For the others, an entity
                    // target must exist and must accept the caster's role as a valid targeter.
                    if (!mSlotInfo.IsPassive)
                    {
                        if (Data.AbilityTarget.HasEntity)
                        {
                            IUnitImpl target = world.FindUnit(Data.AbilityTarget.TargetAsEntity);
                            if (target == null || !target.CanBeTargetFor(mCaster.Role))
                                return false;
                        }
                    }

                    AlgorithmID nodeId, chainId;
                    // The ability id maps to two algorithm ids: the node that builds the ability
                    // and the chain used to create its root context. Only the node id is checked
                    // for validity.
                    StaticDataFactory.Instance.GetAbilityAlgorithmId(mSlotInfo.AbilityId, out nodeId, out chainId);

                    if (!nodeId.IsValid)
                        return false;

                    // The primal target and root context must be set before BuildFat, because this
                    // command is passed in as both unit provider and context provider and the
                    // ability reads them during construction.
                    mPrimalTarget = new PrimalTarget(Data.AbilityTarget);

                    mRootContext = FatAlgorithmContext.CreateRootContext(chainId, world);

                    var ability = AlgoFactory.Instance.BuildFat<Ability>(mRootContext, nodeId, this, this, false);

                    if (ability != null)
                        return world.AddAbility(ability);

                    return false;
                }

                #endregion

                #region properties

                public int AbilityId
                {
                    get { return mAbilityId; }
                }

                public AbilitySlotType SlotType
                {
                    get { return Data.SlotType; }
                }

                public int SlotTypeId
                {
                    get { return Data.SlotTypeId; }
                }

                #endregion

                #region IDynamicData

                public IDynamicData Clone()
                {
                    return null;
                }

                #endregion

                #region PrimalTarget

                /// <summary>
                /// Immutable holder that exposes the command's original target as dynamic data.
                /// Clone returns a new wrapper around the same target value.
                /// </summary>
                class PrimalTarget : IDynamicData, IPrimalTargetDData
                {
                    readonly UniversalTarget mTarget;

                    public PrimalTarget(UniversalTarget target)
                    {
                        mTarget = target;
                    }

                    #region IPrimalTargetDData

                    public UniversalTarget Target
                    {
                        get { return mTarget; }
                    }

                    #endregion

                    #region IDynamicData

                    public IDynamicData Clone()
                    {
                        return new PrimalTarget(Target);
                    }

                    #endregion
                }

                #endregion
            }

            #endregion

            #region TryCancelAbility

            /// <summary>
            /// Cancels whatever is running in one of the caster's ability slots, identified by slot
            /// type and slot type id.
            /// </summary>
            public class TryCancelAbility : CommandWrapper<TryCancelAbilityCommand>
            {
                private IUnitImpl mCaster;
                readonly bool mCanCancelNonPublicSlot;

                #region ctor's

                public TryCancelAbility() : base()
                {
                }

                /// <summary>
                /// canCancelNonPublicSlot decides whether slots that are not public may be
                /// cancelled through this command.
                /// </summary>
                public TryCancelAbility(TryCancelAbilityCommand src, bool canCancelNonPublicSlot)
                    : base(src)
                {
                    mCanCancelNonPublicSlot = canCancelNonPublicSlot;
                }

                #endregion

                private bool Init(IServerWorld world)
                {
                    mCaster = world.FindUnit(Data.Caster);
                    return mCaster != null;
                }

                /// <summary>
                /// Fails only when the caster or the slot is missing, or the slot is non-public
                /// without permission. Otherwise it completes the slot's abilities with false and
                /// reports success, whether or not anything was running.
                /// </summary>
                public override bool Apply(ITrustedWorldController world)
                {
                    if (!Init(world))
                        return false;

                    IAbilitySlotInfo slot = mCaster.AbilitySet.GetSlotInfo(this.Data.SlotType, this.Data.SlotTypeId);
                    if (slot == null)
                        return false;

                    if (!mCanCancelNonPublicSlot && !slot.IsPublic)
                        return false;

                    world.CompleteAbilities(mCaster.Id, slot.SlotType, slot.SlotTypeId, false);

                    return true;
                }
            }

            #endregion

            #region class TryExecuteCheat

            /// <summary>
            /// Parses a text cheat line and turns it into a cheat code queued on the world. Any
            /// line that cannot be turned into a cheat gets a failed CheatResponce sent back to the
            /// sending player role.
            /// </summary>
            public class TryExecuteCheat : CommandWrapper<CheatCommand>
            {
                #region private

                private IUnitImpl mCaster;

                #endregion private

                #region protected

                /// <summary>
                /// Maps the second token of a cheat line to the constructor that builds that cheat.
                /// Each command instance fills its own dictionary.
                /// </summary>
                protected Dictionary<string, AbstractCheatConstructor> mCheatConstructors
                    = new Dictionary<string, AbstractCheatConstructor>();

                #endregion protected

                #region ctor's

                public TryExecuteCheat() : base()
                {
                    InitCheatConstructors();
                }

                public TryExecuteCheat(CheatCommand src) : base(src)
                {
                    InitCheatConstructors();
                }

                #endregion ctor's

                #region private methods

                /// <summary>
                /// Dictionary.Add throws on a repeated key, so every cheat name registered here
                /// must be unique.
                /// </summary>
                private void InitCheatConstructors()
                {
                    mCheatConstructors.Add("killallunits", new CheatKillAllUnits.Constructor());
                    mCheatConstructors.Add("finishbattle", new CheatForceWinn.Constructor());
                    mCheatConstructors.Add("killentity", new CheatKillEntity.Constructor());
                    mCheatConstructors.Add("respawn", new CheatRespawn.Constructor());
                    mCheatConstructors.Add("progress", new CheatTeamProgress.Constructor());
                    mCheatConstructors.Add("creeplevel", new CheatCreepLevel.Constructor());
                    mCheatConstructors.Add("subscribe", new CheatSubscribe.Constructor());
                    mCheatConstructors.Add("unsubscribe", new CheatUnsubscribe.Constructor());
                    mCheatConstructors.Add("resetdps", new CheatResetDpsCounter.Constructor());
                    mCheatConstructors.Add("stopstrategies", new CheatPauseStrategies.Constructor());
                    mCheatConstructors.Add("stopai", new CheatStopAi.Constructor());
                    mCheatConstructors.Add("win", new CheatWin.Constructor());
                }

                /// <summary>
                /// A cheat needs a caster unit that exists in the world. Without one, the command
                /// is logged and rejected before parsing, and no failure response is sent.
                /// </summary>
                private bool Init(IServerWorld world)
                {
                    mCaster = world.FindUnit(Data.CasterId);

                    if (mCaster == null)
                    {
                        Log.w("Unspecified caster from cheat command {0}", Data.CommandLine);
                        return false;
                    }

                    return true;
                }

                public override bool Apply(ITrustedWorldController world)
                {
                    if (!Init(world))
                        return false;

                    // Example: "/cmd respawn 5" splits to ["/cmd", "respawn", "5"]. The first
                    // token must be exactly "/cmd", and "respawn" selects the constructor.
                    string[] command = parseCommand();

                    bool result = false;

                    if (command != null)
                        if (command.Length > 0 && command[0] == "/cmd")
                            result = ProcessCommand(command, world);

                    // Every failure path of parsing or processing ends here, so the sender always
                    // receives a STATUS_FAILED response that echoes the original line and sequence
                    // id.
                    if (!result) // check and response unrecognized or bad command or bullshit
                    {
                        Log.e("Trying execute wrong cheat command {0}  - playerRole {1}",
                            Data.CommandLine, Data.SourcePlayerRole);

                        world.SendBluePrint(Data.SourcePlayerRole,
                            Blueprints.CheatResponce.Construct(
                                ID<IEntity>.Invalid, Data.SequenceId,
                                Blueprints.CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_FAILED,
                                Data.CommandLine));
                    }

                    return result;
                }

                /// <summary>
                /// Returns null for a null or empty line. Otherwise it trims the ends and splits on
                /// each single space or tab, so two separators in a row produce an empty token in
                /// the array.
                /// </summary>
                private string[] parseCommand()
                {
                    if (string.IsNullOrEmpty(Data.CommandLine))
                    {
                        Log.e("Trying execute empty cheat command - playerRole {0}", Data.SourcePlayerRole);
                        return null;
                    }

                    string line = Data.CommandLine.Trim();
                    string[] args = line.Split(new char[] { ' ', '\t' });

                    if (args.Length < 1)
                    {
                        Log.e("Cant parse - playerRole {0}", Data.SourcePlayerRole);
                        return null;
                    }

                    return args;
                }

                /// <summary>
                /// At least two tokens are needed: the "/cmd" marker and the cheat name. The
                /// constructor receives the whole token array, so any further arguments are parsed
                /// by the cheat itself.
                /// </summary>
                private bool ProcessCommand(string[] command, ITrustedWorldController world)
                {
                    AbstractCheatConstructor constructor = null;

                    if (command.Length < 2)
                    {
                        Log.e("Mailformed cheat command {0}", Data.CommandLine);
                        return false;
                    }

                    if (mCheatConstructors.TryGetValue(command[1].Trim(), out constructor))
                    {
                        AbstractCheatCode cheat = constructor.Construct(Data, command, world);

                        if (cheat == null)
                        {
                            Log.e("Cant create cheat code for command {0}", Data.CommandLine);
                        }
                        else
                        {
                            // The cheat is only queued through AddCheatCode here, not executed.
                            // True means the cheat was accepted, not that it has already taken
                            // effect.
                            world.AddCheatCode(cheat);
                            Log.i("Cheat code {0} added to process on next step", Data.CommandLine);
                            return true;
                        }
                    }
                    else
                    {
                        Log.e("Cant parse cheat code arguments from command line {0}, cheat {1}",
                            Data.CommandLine, command[1]);
                    }

                    return false;
                }

                #endregion
            }

            #endregion

            #region class UpdateAggroData

            /// <summary>
            /// Carries a unit's aggro inputs (attack range, visible units, possible targets,
            /// current target) and hands them to that unit when applied.
            /// </summary>
            public class UpdateAggroData : CommandWrapper<UpdateAggroDataCommand>
            {
                #region ctor's

                public UpdateAggroData() : base()
                {
                }

                public UpdateAggroData(UpdateAggroDataCommand src)
                    : base(src)
                {
                }

                /// <summary>
                /// Builds the underlying UpdateAggroDataCommand from its parts. The time argument
                /// is stored in the command, but Apply does not read it.
                /// </summary>
                public UpdateAggroData(ID<IEntity> target, Time time, float attackRange,
                    IEnumerable<ID<IEntity>> visibleUnits, IEnumerable<ID<IEntity>> possibleTargets,
                    ID<IEntity> currentTarget)
                    : base(new UpdateAggroDataCommand(target, time, attackRange, visibleUnits,
                        possibleTargets, currentTarget))
                {
                }

                #endregion ctor's

                public override bool Apply(ITrustedWorldController world)
                {
                    // If the target unit is no longer in the world, the data is dropped without
                    // any update.
                    IUnitImpl target = world.FindUnit(Data.Target);

                    if (target != null)
                    {
                        target.UpdateAggroData(
                            Data.AttackRange, Data.VisibleUnits, Data.PossibleTargets, Data.CurrentTarget);
                    }

                    return false;
                }
            }

            #endregion
        }

        #endregion

        #region internal protected abstract

        #region class Function

        /// <summary>
        /// Adds nothing to Algorithm beyond its constructor. The Guid attribute fixes the value
        /// that Type.GUID reports for this type.
        /// </summary>
        [Guid("1A082327-E76D-4289-BC26-5D5E87A71101")]
        protected class Function : Algorithm
        {
            #region ctor's

            public Function(IBaseConstantSData staticData, IFatAlgorithmContextProvider provider) : base(staticData, provider)
            {
            }
            #endregion
        }

        #endregion

        #region class Variable

        /// <summary>
        /// Like Function, an Algorithm with only a constructor and a fixed Guid.
        /// </summary>
        [Guid("060BD12F-25B5-4FBE-94A0-E8613BBBA658")]
        protected class Variable : Algorithm
        {
            #region ctor's

            public Variable(IBaseConstantSData staticData, IFatAlgorithmContextProvider provider) : base(staticData, provider)
            {
            }
            #endregion
        }

        #endregion

        #region class BaseConstant
        /// <summary>
        /// A named float constant. The value is evaluated once, when the object is built, from a
        /// float rune parameter in the provider's dynamic-data context.
        /// </summary>
        [Guid("F05231D8-1182-481F-8D0B-672451A0B1D2")]
        protected class BaseConstant : Algorithm
        {
            #region protected

            protected float mValue;
            protected string mName;

            #endregion

            #region ctor's

            public BaseConstant(IBaseConstantSData staticData, IFatAlgorithmContextProvider provider)
                : base(staticData, provider)
            {
                // The parameter is built and evaluated immediately, so later changes to the
                // context do not affect mValue unless a subclass overrides Value.
                mValue = AlgoFactory.Instance.Build<FloatRuneParameter>
                    (staticData.Value, provider.DDataContext, false).Evaluate();
                mName = staticData.Name;
            }

            #endregion

            #region virtual methods

            public virtual float Value()
            {
                return mValue;
            }

            #endregion

            #region Properties

            public string Name
            {
                get { return mName; }
            }

            #endregion
        }
        #endregion

        #region FDispatch

        /// <summary>
        /// One-shot dispatcher: once its predicate holds, it invokes every configured macroaction
        /// list against a target unit taken from the parent context, then finishes in the same
        /// update.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("Name = {Name}")]
        [Guid("4575D850-347A-42EA-B4B8-7F69281027F5")]
        protected class FDispatch : FatAlgorithm, IAlgorithmConstructor<Action>
        {
            #region UseCaseNumber

            /// <summary>
            /// Takes the base class's use-case counter and reserves the next number for this
            /// class's "Main" use case. UseCaseNumber then holds the highest number used, so a
            /// subclass can keep counting from it.
            /// </summary>
            static FDispatch()
            {
                UseCaseNumber = FatAlgorithm.UseCaseNumber;
                mUseCaseMain = ++UseCaseNumber;
            }

            protected static int UseCaseNumber { get; private set; }

            [UseCaseField("Main")]
            protected static readonly int mUseCaseMain;

            #endregion

            #region private

            private readonly IUnitProvider mTarget;
            private readonly Predicates.BasePredicate mPredicate;
            private readonly List<ActionSets.FDispatchMacroaction> mActions = new List<ActionSets.FDispatchMacroaction>();

            #endregion

            #region IAlgorithmConstructor

            /// <summary>
            /// Lets slots inside the macroactions build their Action algorithms with this
            /// dispatcher's context provider. A null build trips the assert instead of being
            /// silently accepted.
            /// </summary>
            Action IAlgorithmConstructor<Action>.CreateAction(AlgorithmID actionId)
            {
                Action action = AlgoFactory.Instance.Build<Action>(actionId, ContextProvider, false);
                DBG.Diagnostics.Assert(action != null, "Unable to create Action {0}", actionId);

                return action;
            }

            #endregion

            #region ctor's

            /// <summary>
            /// The target is resolved from the parent context's dynamic data. If it has no unit,
            /// construction fails and returns early, so the predicate stays null and CanStart can
            /// never succeed.
            /// </summary>
            public FDispatch(IFDispatchSData staticData, IFatAlgorithmContextProvider contextProvider)
                : base(staticData, contextProvider)
            {
                IUnitProvider target = contextProvider.DDataContext.Parent.GetDData<IUnitProvider>(staticData.TargetDData);
                mTarget = target.Unit;

                if (mTarget == null)
                {
                    FailConstruct("FDispatch", contextProvider.DDataContext.World);
                    return;
                }

                mPredicate = AlgoFactory.Instance.Build<Predicates.BasePredicate>(staticData.Predicate, contextProvider, false);

                // The target must be registered before the macroactions are built, since they are
                // built with this algorithm's context and may look the target up there.
                RegisterDynamicDatas(this.Context, this);

                foreach (AlgorithmID id in staticData.ActionLists)
                {
                    ActionSets.FDispatchMacroaction action =
                        AlgoFactory.Instance.Build<ActionSets.FDispatchMacroaction>(id, this.ContextProvider, false);

                    // Macroaction lists that fail to build are skipped, so the dispatcher runs
                    // with fewer lists instead of failing.
                    if (action != null)
                        mActions.Add(action);
                }

                // Registers this instance as the external action constructor, which routes action
                // creation through CreateAction.
                SetSlotExternalAlgoConstructor(this);
            }

            #endregion ctor's

            #region private static methods

            /// <summary>
            /// Static so it can register under the same key and name even without an instance.
            /// Passing null registers a null target.
            /// </summary>
            private static void RegisterDynamicDatas(IDDataRegistrator registrator, FDispatch self)
            {
                DynamicDataHelper.RegisterDData(registrator,
                    self != null ? self.mTarget : null,
                    "7B8CA4A7-59A2-413C-8B5D-952EFD6585FD", "FDispatch Target", 0);
            }

            #endregion

            /// <summary>
            /// A missing predicate counts as false. The base check runs only after the predicate
            /// passes, because &amp;&amp; short-circuits.
            /// </summary>
            protected override bool CanStart()
            {
                return (mPredicate != null && mPredicate.Evaluate()) && base.CanStart();
            }

            /// <summary>
            /// Invokes the lists in configured order, then calls Done. The dispatch therefore runs
            /// once per start rather than once per tick.
            /// </summary>
            protected override void Update()
            {
                for (int i = 0; i < mActions.Count; i++)
                {
                    mActions[i].InvokeActions();
                }

                Done();
            }

            public virtual IDataStruct GetBluePrint()
            {
                return null;
            }
        }

        #endregion

        #region Impact

        /// <summary>
        /// Base for effects applied to a target unit. It remembers the caster id, the status it
        /// belongs to, and at most one logic impact currently placed on the target's LogicSet.
        /// </summary>
        [Guid("3F6E4B01-FA07-4021-97ED-D51D76B6BA58")]
        protected abstract class Impact : Algorithm
        {
            #region private

            private readonly IUnitProvider mTarget;
            private readonly IServerWorld mWorld;
            private readonly ID<IEntity> mCasterId;

            private LogicImpact mLogicImpact;

            #endregion

            #region protected

            protected readonly IStatusInfo mStatus;

            #endregion

            #region public

            public ID<IEntity> CasterId
            {
                get { return mCasterId; }
            }

            #endregion

            #region Protected methods

            protected Impact(IStaticData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider, IStatusInfo status, IUnitProvider targetProvider, IServerWorldProvider worldProvider)
                : base(staticData, targetProvider)
            {
                mTarget = targetProvider;
                mWorld = worldProvider.World;
                // The caster id is copied when the impact is constructed, so it keeps the original
                // caster even if the context changes later.
                mCasterId = fatAlgorithmContextProvider.DDataContext.Caster.UnitId;
                mStatus = status;
                mNeedTerminateStatus = false;
            }

            /// <summary>
            /// Swaps the held logic impact for a new one. The new impact is applied before the old
            /// one is cleared, and it is kept only if the LogicSet returns a valid id. A null or
            /// rejected impact leaves nothing held, and the old impact is removed in every case.
            /// </summary>
            protected void TryApplyLogicImpact(LogicImpact logicImpact)
            {
                LogicImpact oldImpact = mLogicImpact;
                mLogicImpact = null;

                if (logicImpact != null)
                {
                    var impactID = Target.LogicSet.TryApplyImpact(logicImpact);
                    if (impactID.IsValid)
                        mLogicImpact = logicImpact;
                }

                ClearLogic(ref oldImpact);
            }

            #endregion

            #region ILogicImpactHolder

            public void ClearLogic()
            {
                ClearLogic(ref mLogicImpact);
            }

            /// <summary>
            /// An impact that is still active is removed from the target's LogicSet by its id. An
            /// inactive one is terminated directly. The reference is nulled either way, so a second
            /// call does nothing.
            /// </summary>
            private void ClearLogic(ref LogicImpact logicImpact)
            {
                if (logicImpact != null)
                {
                    if (logicImpact.IsActive)
                        Target.LogicSet.RemoveImpact(logicImpact.Id);
                    else
                        logicImpact.Terminate();

                    logicImpact = null;
                }
            }

            #endregion

            #region IStatusHolder

            public IStatusInfo Status
            {
                get { return mStatus; }
            }

            #endregion

            #region IUnitProvider

            public IUnitImpl Target
            {
                get { return mTarget.Unit; }
            }

            #endregion

            #region IServerWorldProvider

            protected IServerWorld World
            {
                get { return mWorld; }
            }

            #endregion

            #region IImpact

            public LogicImpact LogicImpact
            {
                get { return mLogicImpact; }
            }

            #endregion

            #region IStackeable

            public virtual void ActualizeStack()
            {
            }

            /// <summary>
            /// Stacking applies only to a stackable status with at least one stack and a
            /// coefficient whose absolute value is at least 1e-05. Smaller coefficients are treated
            /// as zero.
            /// </summary>
            public bool CanModifyValueByStack(float coeff)
            {
                return mStatus.StackableState.IsStackable() && mStatus.StackableState.CurStackCount >= 1 &&
                       Math.Abs(coeff) >= 1e-05f;
            }

            /// <summary>
            /// The value is scaled by 1 + (stacks - 1) * coeff. Example: value 10, 3 stacks, coeff
            /// 0.5 gives 10 * (1 + 2 * 0.5) = 20. A single stack leaves the value unchanged.
            /// </summary>
            public float TryModifyValueByStack(float value, float coeff)
            {
                if(CanModifyValueByStack(coeff))
                    value *= 1 + ((mStatus.StackableState.CurStackCount - 1) * coeff);
                return value;
            }

            #endregion

            #region public state flags

            /// <summary>
            /// Starts false in the constructor. Subclasses can set it to report through
            /// NeedTerminateStatus that the owning status should end.
            /// </summary>
            protected bool mNeedTerminateStatus;

            public bool NeedTerminateStatus
            {
                get { return mNeedTerminateStatus; }
            }

            #endregion
        }

        #endregion

        #region LineTrajectoryDDataSource

        /// <summary>
        /// Base for data sources whose trajectory is a LineTrajectory. Subclasses set mTrajectory
        /// through Init during construction.
        /// </summary>
        [Guid("9C303A85-8BD7-4415-AFB9-5E0F30C6ACCA")]
        protected abstract class LineTrajectoryDDataSource : TrajectoryDDataSource
        {
            #region protected

            protected LineTrajectory mTrajectory;

            #endregion

            #region ctor's

            [MainCtor()]
            public LineTrajectoryDDataSource(IStaticData staticData, IFatAlgorithmContextProvider contextData)
                : base(staticData, contextData)
            {
            }

            /// <summary>
            /// Copy path used by Clone. It has no static data or context, and it wraps a new
            /// LineTrajectory constructed from the given one.
            /// </summary>
            public LineTrajectoryDDataSource(LineTrajectory from)
                : base(null, null)
            {
                Init(new LineTrajectory(from));
            }

            #endregion

            #region ITrajectoryProvider

            public override Trajectory Trajectory
            {
                get { return mTrajectory; }
            }

            #endregion

            #region protected methods

            protected void Init(LineTrajectory trajectory)
            {
                mTrajectory = trajectory;
            }

            #endregion
        }

        #endregion

        #region MoveToTargetTrajectoryDDataSource

        /// <summary>
        /// Builds a trajectory that moves from a start target toward an end target with a given
        /// velocity and acceleration. The trajectory is limited either by a lifetime or by a
        /// maximum distance.
        /// </summary>
        [Guid("066627D7-C627-41FD-BA05-B07F1EDF1CFA")]
        protected class MoveToTargetTrajectoryDDataSource : TrajectoryDDataSource
        {
            #region protected

            protected MoveToTargetTrajectory mTrajectory;

            #endregion

            #region ctor's
            /// <summary>
            /// Copy path used by Clone. The new source holds a MoveToTargetTrajectory constructed
            /// from the given one.
            /// </summary>
            public MoveToTargetTrajectoryDDataSource(MoveToTargetTrajectory from)
                : base(null, null)
            {
                Init(new MoveToTargetTrajectory(from));
            }

            /// <summary>
            /// Resolves the start and end target providers from the current context by their
            /// static-data ids, then delegates to the private constructor.
            /// </summary>
            [MainCtor()]
            public MoveToTargetTrajectoryDDataSource(IMoveToTargetTrajectoryDDataSourceSData staticData, IFatAlgorithmContextProvider contextData)
                : this(staticData, contextData,
                    contextData.DDataContext.GetDData<IUniversalTargetProvider>(staticData.StartUniversalTargetProviderId),
                    contextData.DDataContext.GetDData<IUniversalTargetProvider>(staticData.EndUniversalTargetProviderId))
            {
            }

            private MoveToTargetTrajectoryDDataSource(IMoveToTargetTrajectoryDDataSourceSData staticData, IFatAlgorithmContextProvider contextData,
                IUniversalTargetProvider startPositionProvider,
                IUniversalTargetProvider endPositionProvider)
                : base(staticData, contextData)
            {
                IServerWorld world = contextData.DDataContext.World;

                UniversalTarget startTarget = startPositionProvider.Target;
                UniversalTarget endTarget = endPositionProvider.Target;
                DeltaTime lifeTime = DeltaTime.Infinity;
                float maxDistance = Single.MaxValue;

                // Exactly one limit is read from static data. With UseLifeTime, maxDistance stays
                // Single.MaxValue. Otherwise, lifeTime stays DeltaTime.Infinity.
                if (staticData.UseLifeTime)
                    lifeTime = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(
                        staticData.LifeTime, contextData, false).Evaluate();
                else
                    maxDistance = AlgoFactory.Instance.Build<FloatRuneParameter>(
                        staticData.MaxDistance, contextData, false).Evaluate();

                float velocity = AlgoFactory.Instance.Build<FloatRuneParameter>(
                    staticData.Velocity, contextData, false).Evaluate();

                float acceleration = AlgoFactory.Instance.Build<FloatRuneParameter>(
                    staticData.Acceleration, contextData, false).Evaluate();

                // The start offset is evaluated as a time and passed to the builder as the
                // trajectory's start offset.
                DeltaTime offsetTime = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(
                    staticData.StartOffset, contextData, false).Evaluate();

                // A fixed start is snapshotted to its current world position. An entity target
                // keeps its entity id but is pinned to that position, so later movement of the
                // entity does not shift the start.
                if (staticData.FixedStartPosition)
                {
                    Vector pos = startTarget.Position(world);

                    if (startTarget.HasEntity)
                        startTarget = UniversalTarget.CreateEntityPosition(startTarget.TargetAsEntity, pos);
                    else
                        startTarget = UniversalTarget.CreatePosition(pos);
                }

                // The same snapshotting is applied to the end target when FixedEndPosition is set.
                if (staticData.FixedEndPosition)
                {
                    Vector pos = endTarget.Position(world);

                    if (endTarget.HasEntity)
                        endTarget = UniversalTarget.CreateEntityPosition(endTarget.TargetAsEntity, pos);
                    else
                        endTarget = UniversalTarget.CreatePosition(pos);
                }

                MoveToTargetTrajectoryBuilder builder = new MoveToTargetTrajectoryBuilder(
                    startTarget, endTarget, lifeTime, offsetTime, maxDistance,
                    velocity, acceleration);

                Init(new MoveToTargetTrajectory(builder, world));
            }

            #endregion

            #region IDynamicData

            /// <summary>
            /// Clones through the copy constructor, so the clone holds its own trajectory object
            /// built from this one.
            /// </summary>
            public override IDynamicData Clone()
            {
                return new MoveToTargetTrajectoryDDataSource(this.mTrajectory);
            }
            #endregion

            #region ITrajectoryProvider

            public override Trajectory Trajectory
            {
                get { return mTrajectory; }
            }

            #endregion

            #region protected methods

            protected void Init(MoveToTargetTrajectory trajectory)
            {
                mTrajectory = trajectory;
            }

            #endregion
        }

        #endregion

        #region PointTrajectoryDDataSource

        /// <summary>
        /// Builds a short trajectory that ends on a single target point and lasts a fixed lifetime,
        /// for effects that stay at a point yet need a trajectory with a direction.
        /// </summary>
        [Guid("BB8BE4C6-E846-4402-AC12-9D36CD50EFF0")]
        protected class PointTrajectoryDDataSource : TrajectoryDDataSource
        {
            #region private

            private PointTrajectory mTrajectory;

            #endregion

            #region ctor's

            public PointTrajectoryDDataSource(PointTrajectory from)
                : base(null, null)
            {
                Init(new PointTrajectory(from));
            }

            [MainCtor()]
            public PointTrajectoryDDataSource(IPointTrajectoryDDataSourceSData staticData, IFatAlgorithmContextProvider contextData)
                : this(staticData, contextData,
                    contextData.DDataContext.GetDData<IUniversalTargetProvider>(staticData.GeomProviderId))
            {
            }

            /// <summary>
            /// The start point is placed just behind the target, so start and end differ and the
            /// segment points along the target's direction.
            /// </summary>
            private PointTrajectoryDDataSource(IPointTrajectoryDDataSourceSData staticData, IFatAlgorithmContextProvider contextData,
                IUniversalTargetProvider universalTargetProvider)
                : base(staticData, contextData)
            {
                IServerWorld world = contextData.DDataContext.World;

                DeltaTime lifeTime = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(
                    staticData.LifeTime, contextData, false).Evaluate();

                UniversalTarget baseTarget = universalTargetProvider.Target;
                Vector position = baseTarget.Position(world);

                Vector basePosition = position;

                // For targets with a direction or an entity, the start is pulled back 0.05 along
                // the normalized direction. If that direction is zero, start and end coincide.
                // Other targets are offset by subtracting Vector.Abscissa.
                if (baseTarget.HasDirection || baseTarget.HasEntity)
                {
                    Vector direction = baseTarget.Direction(world);
                    if (direction != Vector.Zero)
                        basePosition -= direction.Normalized() * 0.05f;
                }
                else
                {
                    basePosition -= Vector.Abscissa;
                }

                UniversalTarget endTarget = UniversalTarget.None;

                // A fixed position pins the end target to the position read above, keeping its
                // entity id if it has one.
                if (staticData.FixedPosition)
                {
                    if (baseTarget.HasEntity)
                        baseTarget = UniversalTarget.CreateEntityPosition(baseTarget.TargetAsEntity, position);
                    else
                        baseTarget = UniversalTarget.CreatePosition(position);
                }

                // The start target takes the same kind as the end target: entity plus offset
                // position, or a bare position.
                if (baseTarget.HasEntity)
                    endTarget = UniversalTarget.CreateEntityPosition(baseTarget.TargetAsEntity, basePosition);
                else
                    endTarget = UniversalTarget.CreatePosition(basePosition);

                // The offset point is the start and the base target the end. The trajectory runs
                // over lifeTime with no start offset and linear easing.
                FixedLifeTimeTrajectoryBuilder builder = new FixedLifeTimeTrajectoryBuilder(
                    endTarget, baseTarget, lifeTime, DeltaTime.Zero, EaseCurve.Linear);

                Init(new PointTrajectory(builder, contextData.DDataContext.World));
            }

            #endregion

            #region ITrajectoryProvider

            public override Trajectory Trajectory
            {
                get { return mTrajectory; }
            }

            #endregion

            #region IDynamicData

            public override IDynamicData Clone()
            {
                return new PointTrajectoryDDataSource(this.mTrajectory);
            }

            #endregion

            #region private methods

            /// <summary>
            /// Sets the trajectory exposed through Trajectory. Every constructor calls it exactly
            /// once.
            /// </summary>
            private void Init(PointTrajectory trajectory)
            {
                mTrajectory = trajectory;
            }

            #endregion
        }

        #endregion

        #region TrajectoryConstructorDDataSource

        /// <summary>
        /// Builds a straight line that starts at a target position and heads in a direction derived
        /// from a parent trajectory. Subclasses choose that direction and how a barrier shortens
        /// the line.
        /// </summary>
        [Guid("CDA54C82-9DDF-4370-9905-C29647709780")]
        protected abstract class TrajectoryConstructorDDataSource : LineTrajectoryDDataSource
        {
            #region abstract methods

            /// <summary>
            /// For barrier lines, returns the length to use in place of the configured one, given
            /// the parent trajectory and the start point.
            /// </summary>
            protected abstract float GetBarierDistance(Trajectory trajectory, Vector startPosition, float length);

            protected abstract Vector GetDirection(Trajectory trajectory, Vector startPosition, float angle);

            #endregion

            #region ctor's
            public TrajectoryConstructorDDataSource(LineTrajectory from) : base(from)
            {
            }

            [MainCtor()]
            public TrajectoryConstructorDDataSource(ITrajectoryConstructorDDataSourceSData staticData, IFatAlgorithmContextProvider contextData)
                : this(staticData, contextData,
                    contextData.DDataContext.GetDData<ITrajectoryProvider>(staticData.TrajectoryProviderId),
                    contextData.DDataContext.GetDData<IUniversalTargetProvider>(staticData.StartUniversalTargetProviderId))
            {
            }

            /// <summary>
            /// Reads the parent trajectory and start position first, because both GetDirection and
            /// the lifetime calculation depend on them.
            /// </summary>
            public TrajectoryConstructorDDataSource(ITrajectoryConstructorDDataSourceSData staticData, IFatAlgorithmContextProvider contextData,
                ITrajectoryProvider trajectoryProvider, IUniversalTargetProvider targetProvider)
                    : base(staticData, contextData)
            {
                Trajectory trajectory = trajectoryProvider.Trajectory;
                UniversalTarget baseTarget = targetProvider.Target;
                Vector startPosition = baseTarget.Position(contextData.DDataContext.World);
                float angle = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Angle, contextData, false).Evaluate();

                Vector direction = GetDirection(trajectory, startPosition, angle);

                DeltaTime lifeTime;
                float length;
                // With LifeByParent, the line lasts the parent's remaining time and is as long as
                // the parent's remaining distance to its end point. Otherwise the length comes
                // from static data and lifeTime = length / velocity. Example: length 6, velocity 3
                // gives 2 seconds.
                if (staticData.LifeByParent)
                {
                    lifeTime = trajectory.TimeLeft;
                    length = (trajectory.EndPosition - trajectory.Position).Magnitude();
                }
                else
                {
                    length = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Length, contextData, false).Evaluate();

                    if (staticData.IsBarier)
                        length = GetBarierDistance(trajectory, startPosition, length);
                    double velocity = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Velocity, contextData, false).Evaluate();
                    lifeTime = DeltaTime.FromSeconds((length) / velocity);
                }

                // The 0.05 floor is applied after lifeTime is computed. A zero length therefore
                // still yields zero lifetime, but the end point is never exactly the start.
                length = Math.Max(0.05f, length);

                DeltaTime offsetTime = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.StartOffset, contextData, false).Evaluate();

                // A fixed start pins the start target to the position already read, so the line
                // does not follow a moving entity.
                if (staticData.FixedStartPosition)
                {
                    if (baseTarget.HasEntity)
                        baseTarget = UniversalTarget.CreateEntityPosition(baseTarget.TargetAsEntity, startPosition);
                    else
                        baseTarget = UniversalTarget.CreatePosition(startPosition);
                }

                // The end is always a bare position computed once from start + direction * length,
                // so only the start can track an entity.
                FixedLifeTimeTrajectoryBuilder builder = new FixedLifeTimeTrajectoryBuilder(
                    baseTarget, 
                    UniversalTarget.CreatePosition(startPosition + direction * length), 
                    lifeTime, offsetTime, EaseCurve.Linear);

                Init(new LineTrajectory(builder, contextData.DDataContext.World));

            }
            #endregion
        }

        #endregion

        #region TrajectoryDDataSource

        /// <summary>
        /// Common base for trajectory data sources. It exposes the trajectory through
        /// ITrajectoryProvider and forwards timeline resets to it.
        /// </summary>
        [Guid("1C0471A7-BDE6-46D5-BDBC-883B7D680E6A")]
        protected abstract class TrajectoryDDataSource : DDataSource, IDynamicData, ITimeLine, ITrajectoryProvider
        {
            public TrajectoryDDataSource(IStaticData staticData, IFatAlgorithmContextProvider contextData)
                : base(staticData, contextData)
            {
                // The source registers itself as its own data stream.
                mDataStream = this;
            }

            #region IDynamicData

            public abstract IDynamicData Clone();

            #endregion

            #region ITimeline

            /// <summary>
            /// Does nothing while no trajectory has been built yet.
            /// </summary>
            public void ResetStartTime(Time time)
            {
                if (Trajectory != null)
                    Trajectory.ResetStartTime(time);
            }

            #endregion

            #region ITrajectoryProvider

            public abstract Trajectory Trajectory { get; }

            #endregion
        }

        #endregion

        #region TrajectoryNormalDDataSource

        /// <summary>
        /// Line constructor whose direction is the parent trajectory's normal, turned by the
        /// configured angle and mirrored to the side of the parent on which the start point lies.
        /// </summary>
        [Guid("36B4942C-284F-4AB5-956F-32D98E235B8A")]
        protected class TrajectoryNormalDDataSource : TrajectoryConstructorDDataSource, IDynamicData, ITimeLine, ITrajectoryProvider
        {
            #region ctor's

            public TrajectoryNormalDDataSource(LineTrajectory from) : base(from)
            {
            }

            [MainCtor()]
            public TrajectoryNormalDDataSource(ITrajectoryNormalDDataSourceSData staticData, IFatAlgorithmContextProvider contextData)
                : base(staticData, contextData)
            {
            }

            /// <summary>
            /// Clones through the copy constructor, which wraps a LineTrajectory constructed from
            /// mTrajectory.
            /// </summary>
            public override IDynamicData Clone()
            {
                return new TrajectoryNormalDDataSource(mTrajectory);
            }
            #endregion

            /// <summary>
            /// The side is decided by the dot product of the normal with the vector from the
            /// parent's current position to the start. A start that coincides with the parent's
            /// position is measured against Vector.Abscissa. On the negative side the angle becomes
            /// 180 - angle, so 30 turns into 150, and 0 turns into 180, reversing the normal to
            /// point toward the start's side.
            /// </summary>
            protected override Vector GetDirection(Trajectory trajectory, Vector startPosition, float angle)
            {
                Vector direction = trajectory.Normal;

                Vector delta = startPosition - trajectory.Position;
                if (delta.NearZero())
                    delta = Vector.Abscissa;

                bool isLeftSide = Vector.Dot(direction, delta) < 0;
                if (isLeftSide)
                    angle = 180 - angle;

                if (angle != 0)
                    direction = direction.RotateDegrees(angle);

                return direction;
            }

            /// <summary>
            /// Shortens the line by the start point's absolute distance from the parent's ray,
            /// flooring the result at 0. Example: length 5 with the start 2 units from the ray
            /// gives 3.
            /// </summary>
            protected override float GetBarierDistance(Trajectory trajectory, Vector startPosition, float distance)
            {
                return Math.Max(0, distance - Math.Abs(trajectory.DistanceToRay(startPosition)));
            }
        }

        #endregion

        #region TranslatedTrajectoryDDataSource

        [Guid("3F78DB4A-811B-402D-AA8F-3BF95902A7DE")]
        protected partial class TranslatedTrajectoryDDataSource : TrajectoryConstructorDDataSource, IDynamicData, ITimeLine, ITrajectoryProvider
        {
            #region ctor's
            /// <summary>
            /// Copy path used for cloning. The base wraps a new LineTrajectory constructed from the
            /// given one, with no static data or context.
            /// </summary>
            public TranslatedTrajectoryDDataSource(LineTrajectory from) : base(from)
            {
            }
            #endregion
        }

        #endregion

        #endregion
    }
}
