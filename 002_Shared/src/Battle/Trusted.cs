/*
 * Sets up shared battle logic on the trusted side. Static helpers point algorithms at a blob data
 * provider, register wrappers that pair command types with server-side protocol messages, clamp
 * floats, and build battle scripts and the trusted logic object. Nested types hold constant and
 * variable sets for algorithms and evaluate FSL expressions against a unit. Others wire named
 * slot/signal pairs to action sets and record battle events. The rest are serializable unit spawn
 * presets and an AI bot that builds movement and attack strategies from a template plus an
 * optional trigger set.
 */
namespace Shared.Battle
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Runtime.InteropServices;
    using BattleMonitor;
    using DBG;
    using Geom2d;
    using Protocol;
    using UnityEngine;
    using StrategyType = Common.StrategyType;

    // CLASSES

    public partial class Trusted : Common
    {
        // FUNCTIONS

        public static void SetAlgorythmsBlobData(BlobDataProvider dataProvider)
        {
            // Passes the provider straight to StaticDataFactory, which keeps it for later static
            // data lookups.
            StaticDataFactory.SetDataProvider(dataProvider);
        }

        /// <summary>
        /// Registers six wrappers with ModelFactory. Each pairs a client-side command type with the
        /// ServerSideCommands message it maps to: move, set active hero, cast ability, cancel
        /// ability, cheat and ping.
        /// </summary>
        public static void ExtendProtoModels()
        {
            ModelFactory.Extend(new ModelWrapper<MoveToCommand, ServerSideCommands.MoveTo>());
            ModelFactory.Extend(new ModelWrapper<SetActiveHeroCommand, ServerSideCommands.SetActiveHero>());
            ModelFactory.Extend(new ModelWrapper<TryCastAbilityCommand, ServerSideCommands.TryCastAbility>());
            ModelFactory.Extend(new ModelWrapper<TryCancelAbilityCommand, ServerSideCommands.TryCancelAbility>());
            ModelFactory.Extend(new ModelWrapper<CheatCommand, ServerSideCommands.TryExecuteCheat>());
            ModelFactory.Extend(new ModelWrapper<Common.PingCommand, ServerSideCommands.Ping>());
        }

        /// <summary>
        /// Clamps in place: the upper limit is applied first, then the lower. For value 5, low 0,
        /// up 3: Min(5, 3) gives 3, then Max(0, 3) gives 3. If lowLimit is above upLimit, the lower
        /// limit wins: value 3, low 4, up 2 gives Min(3, 2) = 2, then Max(4, 2) = 4.
        /// </summary>
        public static void TrimValueByLimits(ref float value, float lowLimit, float upLimit)
        {
            value = Math.Max(lowLimit, Math.Min(value, upLimit));
        }

        /// <summary>
        /// Raises value to limit when it is below it and leaves it unchanged otherwise. For value
        /// -1 and limit 0, the result is 0.
        /// </summary>
        public static void TrimValueByLowerLimit(ref float value, float limit)
        {
            value = Math.Max(limit, value);
        }

        /// <summary>
        /// Lowers value to limit when it is above it and leaves it unchanged otherwise. For value 7
        /// and limit 5, the result is 5.
        /// </summary>
        public static void TrimValueByUpperLimit(ref float value, float limit)
        {
            value = Math.Min(limit, value);
        }

        /// <summary>
        /// Returns a new BasicBattleScript over the given topology behind the IBattleScript
        /// interface.
        /// </summary>
        public static IBattleScript ConstructBasicBattleScript(BattleTopology gameTopology)
        {
            return new BasicBattleScript(gameTopology);
        }

        /// <summary>
        /// Returns a new PVEBattleScript that gets the extension along with the topology.
        /// </summary>
        public static IBattleScript ConstructPVEBattleScript(BattleTopology gameTopology,
            IPVEBattleScriptExtension extension)
        {
            return new PVEBattleScript(gameTopology, extension);
        }

        /// <summary>
        /// Builds the trusted logic only when the script handler is a BattleScript from this class.
        /// Any other IBattleScript implementation makes the method return null, so callers must
        /// check the result.
        /// </summary>
        public static ITrustedLogic ConstructTrustedLogic(
            IBattleScript battleScriptHandler,
            ISharedDataHandler sharedData,
            ITrustedSideTransportHandler transport,
            MapData mapData,
            Descriptions descriptions,
            bool createNeutrals,
            IBattleServerMonitor monitor,
            IEnumerable<AiTemplateDescData> templateDescriptions,
            PlayerDataSet playersData,
            SummonersPowerDescriptions summonersPower,
            ILogicInfoPresenterProxy lipProxy)
        {
            // The as-cast gives null instead of throwing when the handler is some other
            // implementation; the null check below relies on this.
            BattleScript script = battleScriptHandler as BattleScript;
            if (script != null)
            {
                // Shared data and transport are passed through QueryImplementator to reach their
                // concrete types before the TrustedLogic constructor gets them.
                return new TrustedLogic(
                    sharedData.QueryImplementator<SharedData>(),
                    script, transport.QueryImplementator<ITrustedSideTransport>(),
                    mapData, descriptions, monitor, templateDescriptions, playersData, summonersPower, lipProxy);
            }

            return null;
        }

        #region Nested type: Algorithm

        /// <summary>
        /// Base for algorithms built from static and dynamic data. The constructor ignores both
        /// arguments, and the two informer hooks do nothing unless a subclass overrides them.
        /// </summary>
        [Guid("1ECC41BA-92D5-4057-A391-E8D4695566E5")]
        protected abstract class Algorithm
        {
            protected Algorithm(IStaticData staticData, IDynamicData dynamicData)
            {
            }

            protected static int UseCaseNumber { get; private set; }

            /// <summary>
            /// Virtual hook that receives the algorithm context and the owner id for a logic
            /// informer. The base body is empty.
            /// </summary>
            public virtual void CreateLogicInformer(FatAlgorithmContext context, ID<ILogicInfo> ownerId)
            {
            }

            /// <summary>
            /// Virtual counterpart to CreateLogicInformer. The base body is empty.
            /// </summary>
            public virtual void CLearLogicInformer()
            {
            }
        }

        #endregion

        #region Nested type: ConstantsSet

        /// <summary>
        /// Ordered list of constants built by AlgoFactory. It also acts as the context provider for
        /// those constants, forwarding DDataContext to the provider it was given. A constant's id
        /// is its position in the list.
        /// </summary>
        protected class ConstantsSet : IDynamicData, IConstantsSet, IFatAlgorithmContextProvider
        {
            /// <summary>
            /// Provider that DDataContext forwards to. It is set once in the constructor.
            /// </summary>
            private readonly IFatAlgorithmContextProvider mContextProvider;
            private readonly List<BaseConstant> mConstants = new List<BaseConstant>();

            /// <summary>
            /// A null list leaves the set empty, with the provider still stored. Otherwise each
            /// AlgorithmID is built in order, so list position becomes the constant id used by
            /// GetValue.
            /// </summary>
            public ConstantsSet(IEnumerable<AlgorithmID> constantsLists, IFatAlgorithmContextProvider contextProvider)
            {
                // Stored before the loop so the provider is in place before this instance is
                // handed to the factory as the owner of each constant.
                this.mContextProvider = contextProvider;
                if (constantsLists == null)
                {
                    return;
                }

                foreach (AlgorithmID item in constantsLists)
                {
                    // Passes this set as the owner, so each built constant resolves its context
                    // through this set's DDataContext.
                    BaseConstant constantAlgorithm =
                        AlgoFactory.Instance.Build<BaseConstant>(item, this, false);
                    // A failed build is only asserted. The result is still added, so ids stay
                    // aligned with the input order.
                    Diagnostics.Assert(constantAlgorithm != null);
                    this.mConstants.Add(constantAlgorithm);
                }
            }

            #region IConstantsSet Members

            /// <summary>
            /// Returns the same instance rather than a copy, so every "clone" shares the one
            /// constants list.
            /// </summary>
            ConstantsSet IConstantsSet.Clone()
            {
                return this;
            }

            /// <summary>
            /// Maps each index to its constant's Name, in list order. Constants A and B give (0,
            /// "A") and (1, "B"), and those indices are what GetValue expects.
            /// </summary>
            ReadOnlyCollection<KeyValuePair<int, string>> IConstantsSet.GetIdByNameCollection()
            {
                List<KeyValuePair<int, string>> mapping = new List<KeyValuePair<int, string>>();
                for (int index = 0; index < this.mConstants.Count; ++index)
                {
                    mapping.Add(new KeyValuePair<int, string>(index, this.mConstants[index].Name));
                }

                return mapping.AsReadOnly();
            }

            #endregion

            # region IDynamicData Members

            /// <summary>
            /// Returns null for the IDynamicData clone, as opposed to the IConstantsSet clone
            /// above, which returns this.
            /// </summary>
            IDynamicData IDynamicData.Clone()
            {
                return null;
            }

            #endregion

            #region IConstantsSet Members

            /// <summary>
            /// The id must lie in 0..Count-1. For a set of two constants, id 1 yields the second
            /// constant's Value() and true. Id 2 or -1 asserts, leaves val as NaN and returns
            /// false. Value() is called on every request.
            /// </summary>
            public bool GetValue(int id, out float val)
            {
                // NaN is set first, so callers that ignore the return value still see an unusable
                // number on failure.
                val = float.NaN;

                if (id < 0 || id >= this.mConstants.Count)
                {
                    Diagnostics.Assert(false);
                    return false;
                }

                val = this.mConstants[id].Value();
                return true;
            }

            #endregion

            #region IFatAlgorithmContextProvider Members

            /// <summary>
            /// Passes through to the provider given at construction; the set holds no context of
            /// its own.
            /// </summary>
            public FatAlgorithmContext DDataContext
            {
                get { return this.mContextProvider.DDataContext; }
            }

            #endregion
        }

        #endregion

        #region Nested type: ExpressionCalculator

        /// <summary>
        /// Wraps one FSL expression taken from the context's function set. It evaluates the
        /// expression for a given unit by placing that unit in the shared target wrapper for the
        /// duration of the call.
        /// </summary>
        protected class ExpressionCalculator
        {
            private readonly IUnitProviderWrapper mTargetWrapper;
            private readonly FSL.IExpression mExpression;

            /// <summary>
            /// Setup stops at the first failure, asserting with the ability id. An invalid id, a
            /// missing function set or a missing expression leaves mExpression null, which makes
            /// every later evaluation return false. A failed Setup call only asserts, and the
            /// expression stays stored and in use.
            /// </summary>
            public ExpressionCalculator(FatAlgorithmContext context, ID<IFunctionSet> functionId)
            {
                if (!functionId.IsValid)
                {
                    Diagnostics.Assert(false, "Invalid functionId in ability {0}", context.AbilityId);
                    return;
                }

                // The wrapper is taken from the context; CalcValue puts the target unit into it
                // for each evaluation.
                this.mTargetWrapper = context.FunctionContextTarget;
                IFunctionSet functions = context.Functions;
                if (functions == null)
                {
                    Diagnostics.Assert(false, "Cant get IFunctionSet in ability {0}", context.AbilityId);
                    return;
                }

                this.mExpression = functions.GetExpression(functionId);
                if (this.mExpression == null)
                {
                    Diagnostics.Assert(false, "Cant get IExpression {0} ability {1}", functionId, context.AbilityId);
                    return;
                }

                if (!this.mExpression.Setup(context.FunctionContext))
                {
                    Diagnostics.Assert(false, "Cant setup IExpression {0} ability {1}", functionId, context.AbilityId);
                }
            }

            /// <summary>
            /// Returns false with no expression, or when the result is null or typed NaT. If the
            /// constructor returned early at the functionId check, mExpression is null here, so the
            /// unset wrapper is never touched.
            /// </summary>
            private bool CalcValue(IUnitImpl target, out FSL.IValue value)
            {
                value = null;
                if (this.mExpression == null)
                {
                    return false;
                }

                // The expression reads its target through the wrapper, so the unit must be set
                // before Evaluate. It is cleared to null right after, so the wrapper does not keep
                // pointing at a unit between calls.
                this.mTargetWrapper.Unit = target;
                value = this.mExpression.Evaluate();
                this.mTargetWrapper.Unit = null;

                return value != null && value.Type != FSL.Core.Types.NaT;
            }

            /// <summary>
            /// Converts Int and Real results to float. A Real is stored as a double and is narrowed
            /// here, so 2.5 gives 2.5f. Any other valid type, such as Bool, leaves val at 0 and
            /// still returns true.
            /// </summary>
            public bool Evaluate(IUnitImpl target, out float val)
            {
                val = 0f;
                FSL.IValue value = null;
                if (!this.CalcValue(target, out value))
                {
                    return false;
                }

                if (value.Type == FSL.Core.Types.Int)
                {
                    val = (int) value.Value;
                }
                else if (value.Type == FSL.Core.Types.Real)
                {
                    val = (float) (double) value.Value;
                }

                return true;
            }

            /// <summary>
            /// A Bool result is used directly. Int and Real results count as true when their
            /// absolute value exceeds 1e-5: 0.5 and -2 give true, while 0.00001 and 0 give false.
            /// Any other valid type leaves fVal at 0, giving false, and the method still returns
            /// true.
            /// </summary>
            public bool Evaluate(IUnitImpl target, out bool val)
            {
                val = false;
                FSL.IValue value = null;
                if (!this.CalcValue(target, out value))
                {
                    return false;
                }

                if (value.Type == FSL.Core.Types.Bool)
                {
                    val = (bool) value.Value;
                }
                else
                {
                    float fVal = 0f;
                    if (value.Type == FSL.Core.Types.Int)
                    {
                        fVal = (int) value.Value;
                    }
                    else if (value.Type == FSL.Core.Types.Real)
                    {
                        fVal = (float) (double) value.Value;
                    }

                    val = Math.Abs(fVal) > 1e-5f;
                }

                return true;
            }
        }

        #endregion

        #region Nested type: SlotSignalInfo

        /// <summary>
        /// Handle to one slot/signal pair created in a SlotSignalUnit under a single id. It can
        /// carry a SlotActionSet. After Destroy, every operation on it does nothing.
        /// </summary>
        private class SlotSignalInfo
        {
            private SlotSignalUnit mSlotSignalUnit;
            private string mName;
            private SlotSignalUnit.Slot mSlot;
            private SlotSignalUnit.Signal mSignal;
            private bool mIsValid = true;
            private ActionSets.SlotActionSet mCustomAction;

            /// <summary>
            /// Takes an already-built action set. It chains with AlgorithmID.Invalid so the other
            /// constructor skips the factory build, then stores the given set.
            /// </summary>
            public SlotSignalInfo(IFatAlgorithmContextProvider owner, SlotSignalUnit slotSignalUnit, string name,
                SlotSignalUnit.SlotAction worker, ActionSets.SlotActionSet slotActionSet, bool oneTimeMode)
                : this(owner, slotSignalUnit, name, worker, AlgorithmID.Invalid, oneTimeMode)
            {
                this.mCustomAction = slotActionSet;
            }

            /// <summary>
            /// Creates the pair in the unit and looks up both ends by the returned id. When the
            /// action set id is valid, it builds the SlotActionSet through AlgoFactory with owner
            /// as its context provider.
            /// </summary>
            public SlotSignalInfo(IFatAlgorithmContextProvider owner, SlotSignalUnit slotSignalUnit, string name,
                SlotSignalUnit.SlotAction worker, AlgorithmID slotActionSet, bool oneTimeMode)
            {
                this.mSlotSignalUnit = slotSignalUnit;
                int slotSignalId = this.mSlotSignalUnit.CreateSlotSignalPair(name, worker, oneTimeMode);
                this.mName = name;
                this.mSlot = this.mSlotSignalUnit.FindSlot(slotSignalId);
                this.mSignal = this.mSlotSignalUnit.FindSignal(slotSignalId);
                if (slotActionSet.IsValid)
                {
                    this.mCustomAction = AlgoFactory.Instance.Build<ActionSets.SlotActionSet>(slotActionSet, owner, false);
                }
            }

            public ActionSets.SlotActionSet ActionSet
            {
                get { return this.mCustomAction; }
            }

            public string Name
            {
                get { return this.mName; }
            }

            /// <summary>
            /// Fires this pair's slot; does nothing once destroyed.
            /// </summary>
            public void Invoke()
            {
                if (this.mIsValid)
                {
                    this.mSlot.Invoke();
                }
            }

            /// <summary>
            /// Runs the custom action set if one exists and the pair is still valid; otherwise it
            /// does nothing.
            /// </summary>
            public void InvokeActions(SlotSignalUnit.Signal sender)
            {
                if (this.mIsValid && this.mCustomAction != null)
                {
                    this.mCustomAction.InvokeActions();
                }
            }

            /// <summary>
            /// Destroys the pair in the unit only once. Clearing mIsValid makes repeat calls, and
            /// later Invoke or Connect calls, no-ops.
            /// </summary>
            public void Destroy()
            {
                if (this.mIsValid)
                {
                    this.mSlotSignalUnit.DestroySlotSignalPair(this.mSlot.Id);
                    this.mIsValid = false;
                }
            }

            /// <summary>
            /// Connects this pair's slot to the other pair's signal. It returns false without
            /// trying if either pair has been destroyed; otherwise it returns the slot's own
            /// result.
            /// </summary>
            public bool Connect(SlotSignalInfo pair)
            {
                if (this.mIsValid && pair.mIsValid)
                {
                    return this.mSlot.Connect(pair.mSignal);
                }

                return false;
            }

            /// <summary>
            /// Looks at each input signal listed by the custom action set that belongs to childId.
            /// It connects to every child pair whose Name equals that signal's SlotName, so two
            /// children with the same name are both connected. The result is true if any single
            /// connection succeeded, and false when there is no action set or the pair is
            /// destroyed.
            /// </summary>
            public bool ConnectIfRequired(
                ID<IFatAlgorithmSData> childId,
                List<SlotSignalInfo> childSingalSlots)
            {
                bool res = false;
                if (this.mIsValid && this.mCustomAction != null)
                {
                    foreach (ActionSetsSData.SlotActionSetSData.SlotInfo slotInfo in this.mCustomAction.InputSignals)
                    {
                        if (slotInfo.SlotOwner == childId)
                        {
                            foreach (SlotSignalInfo childSlot in childSingalSlots)
                            {
                                if (childSlot.Name == slotInfo.SlotName)
                                {
                                    res |= this.Connect(childSlot);
                                }
                            }
                        }
                    }
                }

                return res;
            }
        }

        #endregion

        #region Nested type : VariableSet

        /// <summary>
        /// Integer variables addressed by position. A variable's id is its list index, turned into
        /// an ID through DeserializeFrom and back through SerializeTo. Values and names are paired
        /// by index.
        /// </summary>
        protected class VariableSet : IVariablesSet
        {
            protected List<int> mValues;
            protected List<string> mVarNames;

            /// <summary>
            /// Both sequences are copied into new lists, so later changes to the caller's sequences
            /// don't reach this set. There must be at least as many names as values, because the id
            /// mapping indexes names by value position.
            /// </summary>
            public VariableSet(IEnumerable<int> ids,
                IEnumerable<string> names)
            {
                this.mValues = new List<int>(ids);
                this.mVarNames = new List<string>(names);
            }

            #region IVariablesSet Members

            /// <summary>
            /// Iterates over the values count and pairs index i with name i. Values [5, 7] with
            /// names ["hp", "mp"] give ids 0 and 1 for "hp" and "mp".
            /// </summary>
            ReadOnlyCollection<KeyValuePair<ID<IVariablesSet>, string>> IVariablesSet.GetIdByNameCollection()
            {
                List<KeyValuePair<ID<IVariablesSet>, string>> mapping
                    = new List<KeyValuePair<ID<IVariablesSet>, string>>();
                for (int index = 0; index < this.mValues.Count; ++index)
                {
                    mapping.Add(
                        new KeyValuePair<ID<IVariablesSet>, string>(
                            ID<IVariablesSet>.DeserializeFrom(index),
                            this.mVarNames[index]));
                }

                return mapping.AsReadOnly();
            }

            #endregion

            #region IVariablesSet Members

            /// <summary>
            /// Index is the id's serialized integer. A valid index returns the stored value;
            /// anything outside 0..Count-1 asserts and returns 0.
            /// </summary>
            public int GetVariable(ID<IVariablesSet> id)
            {
                int index = id.SerializeTo();
                if (index >= 0 && index < this.mValues.Count)
                {
                    return this.mValues[index];
                }

                Diagnostics.Assert(false);
                return 0;
            }

            /// <summary>
            /// An out-of-range id asserts and leaves every value unchanged.
            /// </summary>
            public void SetVariable(ID<IVariablesSet> id, int var)
            {
                int index = id.SerializeTo();
                if (index >= 0 && index < this.mValues.Count)
                {
                    this.mValues[index] = var;
                }
                else
                {
                    Diagnostics.Assert(false);
                }
            }

            #endregion

            #region IDynamicData Members

            /// <summary>
            /// Goes through the constructor, which copies both lists, so the clone's values can
            /// change without affecting this set.
            /// </summary>
            public IVariablesSet Clone()
            {
                return new VariableSet(this.mValues, this.mVarNames);
            }

            #endregion
        }

        #endregion

        #region Nested type: BattleScript

        /// <summary>
        /// Base for scripts accepted by ConstructTrustedLogic. It holds the battle topology.
        /// Subclasses must implement Init; Tick and PostTick do nothing unless overridden.
        /// </summary>
        protected abstract class BattleScript : IBattleScript
        {
            protected BattleScript(BattleTopology topology)
            {
                this.mTopology = topology;
            }

            protected BattleTopology mTopology;

            #region IBattleScript Members

            /// <summary>
            /// Receives the world controller, map and player data.
            /// </summary>
            public abstract void Init(ITrustedWorldController world, MapData mapData, PlayerDataSet playersData);

            public virtual void Tick()
            {
            }

            public virtual void PostTick()
            {
            }

            #endregion

            #region IBattleScriptData Members

            public BattleTopology Topology
            {
                get { return this.mTopology; }
            }

            #endregion
        }

        #endregion

        #region Nested type: Events

        protected partial class Events
        {
            /// <summary>
            /// Logic event recording that a status was applied, with target, affector, ability id
            /// and status.
            /// </summary>
            public class ApplyStatusEvent : LogicEvent, IApplyStatusEvent
            {
                public ApplyStatusEvent()
                {
                }

                public ApplyStatusEvent(ID<IEntity> targetId, ID<IEntity> affectorId, int abilityId, IStatusInfo status)
                    : base(targetId, affectorId, abilityId, status)
                {
                }

                public override TEventType EventType
                {
                    get { return TEventType.ApplyStatus; }
                }
            }

            /// <summary>
            /// Root of all events, holding target and affector ids. The parameterless constructor
            /// leaves both as Invalid.
            /// </summary>
            public abstract class BaseEvent : IBaseEvent
            {
                /// <summary>
                /// Stays Invalid for events built with the parameterless constructor.
                /// </summary>
                private ID<IEntity> mTargetId = ID<IEntity>.Invalid;
                private ID<IEntity> mAffectorId = ID<IEntity>.Invalid;

                protected BaseEvent()
                {
                }

                public BaseEvent(ID<IEntity> targetId, ID<IEntity> affectorId)
                {
                    this.mTargetId = targetId;
                    this.mAffectorId = affectorId;
                }

                #region IBaseEvent Members

                public abstract TEventType EventType { get; }

                public ID<IEntity> TargetId
                {
                    get { return this.mTargetId; }
                }

                public ID<IEntity> AffectorId
                {
                    get { return this.mAffectorId; }
                }

                #endregion
            }

            /// <summary>
            /// Logic event that carries an HP change amount, its ChangeHPType and a flag saying
            /// whether it is damage. The amount and the damage flag are stored separately, exactly
            /// as passed.
            /// </summary>
            public class ChangeHPEvent : LogicEvent, IChangeHPEvent
            {
                #region Fields

                private int mChangeHP;
                private bool mIsDamage;
                private ChangeHPType mChangeType;

                #endregion Fields

                #region Constructors

                public ChangeHPEvent()
                    : base()
                {
                }

                public ChangeHPEvent(ID<IEntity> targetId, ID<IEntity> affectorId, int abilityId, IStatusInfo status,
                    int changeHP, Common.ChangeHPType changeType, bool isDamage)
                    : base(targetId, affectorId, abilityId, status)
                {
                    this.mChangeHP = changeHP;
                    this.mChangeType = changeType;
                    this.mIsDamage = isDamage;
                }

                #endregion Constructors

                #region IChangeHPEvent Members

                public int ChangeHP
                {
                    get { return this.mChangeHP; }
                }

                public bool IsDamage
                {
                    get { return this.mIsDamage; }
                }

                public ChangeHPType ChangeType
                {
                    get { return this.mChangeType; }
                }

                #endregion

                public override TEventType EventType
                {
                    get { return TEventType.ChangeHP; }
                }
            }

            /// <summary>
            /// Event carrying a level for a created entity. It derives from BaseEvent, so it has no
            /// ability id or status.
            /// </summary>
            public class CreationEvent : BaseEvent
            {
                public CreationEvent()
                {
                }

                public CreationEvent(ID<IEntity> targetId, ID<IEntity> affectorId, int level) : base(targetId, affectorId)
                {
                    this.Level = level;
                }

                public int Level { get; protected set; }

                public override TEventType EventType
                {
                    get { return TEventType.Creation; }
                }
            }

            /// <summary>
            /// Logic event for a kill, with ability id and status.
            /// </summary>
            public class KillingEvent : LogicEvent, IKillingEvent
            {
                public KillingEvent()
                {
                }

                public KillingEvent(ID<IEntity> targetId, ID<IEntity> affectorId, int abilityId, IStatusInfo status)
                    : base(targetId, affectorId, abilityId, status)
                {
                }

                public override TEventType EventType
                {
                    get { return TEventType.Killing; }
                }
            }

            /// <summary>
            /// Logic event for lethal damage, with ability id and status.
            /// </summary>
            public class LethalDamageEvent : LogicEvent, ILethalDamageEvent
            {
                public LethalDamageEvent()
                {
                }

                public LethalDamageEvent(ID<IEntity> targetId, ID<IEntity> affectorId, int abilityId, IStatusInfo status)
                    : base(targetId, affectorId, abilityId, status)
                {
                }

                public override TEventType EventType
                {
                    get { return TEventType.LethalDamage; }
                }
            }

            /// <summary>
            /// Event carrying a new level. It has no ability id or status.
            /// </summary>
            public class LevelUpEvent : BaseEvent
            {
                public LevelUpEvent()
                {
                }

                /// <summary>
                /// The levelling entity is passed as both target and affector.
                /// </summary>
                public LevelUpEvent(ID<IEntity> affectorId, int level) : base(affectorId, affectorId)
                {
                    this.Level = level;
                }

                public int Level { get; protected set; }

                public override TEventType EventType
                {
                    get { return TEventType.LevelUp; }
                }
            }

            /// <summary>
            /// Adds an ability id and status to the base event. The parameterless constructor
            /// leaves the ability id at -1 and the status null.
            /// </summary>
            public abstract class LogicEvent : BaseEvent, ILogicEvent
            {
                private IStatusInfo mStatus;
                private int mAbilityId = -1;

                protected LogicEvent()
                {
                }

                public LogicEvent(ID<IEntity> targetId, ID<IEntity> affectorId, int abilityId, IStatusInfo status)
                    : base(targetId, affectorId)
                {
                    this.mAbilityId = abilityId;
                    this.mStatus = status;
                }

                #region ILogicEvent Members

                public int AbilityId
                {
                    get { return this.mAbilityId; }
                }

                public IStatusInfo Status
                {
                    get { return this.mStatus; }
                }

                #endregion
            }

            /// <summary>
            /// Has only a parameterless constructor, so its target and affector ids always stay
            /// Invalid.
            /// </summary>
            public class StartSpawnMinionsEvent : BaseEvent, IStartSpawnMinionsEvent
            {
                public StartSpawnMinionsEvent()
                {
                }

                public override TEventType EventType
                {
                    get { return TEventType.StartSpawnMinions; }
                }
            }

            /// <summary>
            /// Read-only view of an event's target and affector ids.
            /// </summary>
            public interface IBaseEvent : IEvent
            {
                ID<IEntity> TargetId { get; }
                ID<IEntity> AffectorId { get; }
            }

            /// <summary>
            /// Read-only view of an HP change amount on top of the logic event data.
            /// </summary>
            public interface IChangeHPEvent : ILogicEvent
            {
                int ChangeHP { get; }
            }

            /// <summary>
            /// Read-only view of the ability id and status on top of target and affector.
            /// </summary>
            public interface ILogicEvent : IBaseEvent
            {
                int AbilityId { get; }
                IStatusInfo Status { get; }
            }
        }

        #endregion

        // NESTED TYPES

        #region Nested type: UnitSpawnData

        [Serializable]
        public class UnitSpawnData : ISerializable
        {
            /// <summary>
            /// Name of the child folder that holds the nested UnitPreset.
            /// </summary>
            private const string UNIT_PRESET = "UnitPreset";
            /// <summary>
            /// Item name for the unit count.
            /// </summary>
            private const string FN_UNITS_COUNT = "UnitsCount";

            // FIELDS

            public UnitPreset UnitPreset;
            /// <summary>
            /// Defaults to 1, so a spawn entry built in code spawns a single unit unless changed.
            /// </summary>
            public int UnitsCount = 1;

            // CONSTRUCTORS

            public UnitSpawnData()
            {
                // Starts with an empty preset so UnitPreset is never null after construction.
                this.UnitPreset = new UnitPreset();
            }

            /// <summary>
            /// Builds the preset with only position and angle set; the other preset fields keep
            /// their defaults.
            /// </summary>
            public UnitSpawnData(Vector position, float angle)
            {
                this.UnitPreset = new UnitPreset(position, angle);
            }

            /// <summary>
            /// Reads the count, then replaces the preset with a fresh one loaded from the child
            /// folder.
            /// </summary>
            public virtual void Deserialize(StorageFolder from)
            {
                this.UnitsCount = from.GetItemAsInt(FN_UNITS_COUNT);

                this.DeserializeUnitPreset(from);
            }

            /// <summary>
            /// Writes the count, then the preset as a nested folder, in the reverse order
            /// Deserialize expects to find them by name.
            /// </summary>
            public virtual void Serialize(StorageFolder to)
            {
                to.AddItem(new StorageFloat(FN_UNITS_COUNT, this.UnitsCount));

                this.SerializeUnitPreset(to);
            }

            /// <summary>
            /// A new UnitPreset is created before loading, so nothing from the previous preset
            /// survives.
            /// </summary>
            private void DeserializeUnitPreset(StorageFolder from)
            {
                StorageFolder unitFolder = from.GetFolder(UNIT_PRESET);

                this.UnitPreset = new UnitPreset();
                this.UnitPreset.Deserialize(unitFolder);
            }

            /// <summary>
            /// The preset goes into its own StorageFolder named UNIT_PRESET, which is then added as
            /// one item of the parent folder.
            /// </summary>
            private void SerializeUnitPreset(StorageFolder to)
            {
                StorageFolder unitPreset = new StorageFolder(UNIT_PRESET);
                this.UnitPreset.Serialize(unitPreset);
                to.AddItem(unitPreset);
            }
        }

        #endregion

        #region Nested type: UnitPreset

        /// <summary>
        /// One unit placement: owning player role, description id, position offset, view angle, AI
        /// strategy type and template id, and an optional tag. It is stored as flat named items.
        /// </summary>
        [Serializable]
        public class UnitPreset : ISerializable
        {
            private const string FN_COMMAND_ID = "CommandID";
            private const string FN_PLAYER_IN_COMMAND_ID = "PlayerInCommandID";
            private const string FN_DESCRIPTION_ID = "DescriptionId";
            private const string FN_POSITION_X = "PositionX";
            private const string FN_POSITION_Y = "PositionY";
            private const string FN_VIEW_ANGLE = "ViewAngle";
            private const string FN_STRATEGY_TYPE = "StrategyType";
            private const string FN_STRATEGY_TEMPLATE_ID = "StrategyTemplateId";
            private const string UNITS_TAG = "Tag";

            // FIELDS

            public BattleTopology.PlayerRole PlayerRole;
            /// <summary>
            /// Stored as an int item and narrowed back to short on load.
            /// </summary>
            public short UnitDescriptionID;
            public Vector PositionOffset;
            public float ViewAngle;
            /// <summary>
            /// Stored as a single byte, so its underlying values must fit in 0..255 to survive a
            /// round trip.
            /// </summary>
            public StrategyType StrategyType;
            public int StrategyTemplateId;
            /// <summary>
            /// Written only when non-empty.
            /// </summary>
            public string Tag;

            // CONSTRUCTORS

            public UnitPreset()
            {
            }

            /// <summary>
            /// Sets every field except Tag, which stays null.
            /// </summary>
            public UnitPreset(BattleTopology.PlayerRole playerRole, short unitDescriptionID, Vector positionOffset,
                float viewAngle, Common.StrategyType strategyType, int strategyTemplateId)
            {
                this.PlayerRole = playerRole;
                this.UnitDescriptionID = unitDescriptionID;
                this.PositionOffset = positionOffset;
                this.ViewAngle = viewAngle;
                this.StrategyType = strategyType;
                this.StrategyTemplateId = strategyTemplateId;
            }

            /// <summary>
            /// Sets only position and angle; the role, description, strategy fields and tag keep
            /// their defaults.
            /// </summary>
            public UnitPreset(Vector positionOffset, float viewAngle)
            {
                this.PositionOffset = positionOffset;
                this.ViewAngle = viewAngle;
            }

            // PUBLIC METHODS

            public void Deserialize(StorageFolder from)
            {
                // The int item is narrowed to short.
                short descriptionId = (short) from.GetItemAsInt(FN_DESCRIPTION_ID);
                this.UnitDescriptionID = descriptionId;

                // The player role is rebuilt from the team id and player-in-team id that Serialize
                // writes under these two names.
                int commandId = from.GetItemAsInt(FN_COMMAND_ID);
                int playerInComanndId = from.GetItemAsInt(FN_PLAYER_IN_COMMAND_ID);
                this.PlayerRole = new BattleTopology.PlayerRole(commandId, playerInComanndId);

                float positionX = from.GetItemAsFloat(FN_POSITION_X);
                float positionY = from.GetItemAsFloat(FN_POSITION_Y);

                this.PositionOffset = new Vector(positionX, positionY);

                this.ViewAngle = from.GetItemAsFloat(FN_VIEW_ANGLE);

                // Read as a byte and cast back to the enum, matching the byte cast in Serialize.
                this.StrategyType = (StrategyType) from.GetItemAsByte(FN_STRATEGY_TYPE);
                this.StrategyTemplateId = from.GetItemAsInt(FN_STRATEGY_TEMPLATE_ID);
                this.Tag = from.GetItemAsString(UNITS_TAG);
            }

            /// <summary>
            /// Writes one named item per field. Position is split into separate x and y floats, and
            /// the player role into team id and player-in-team id.
            /// </summary>
            public void Serialize(StorageFolder to)
            {
                to.AddItem(new StorageInt(FN_COMMAND_ID, this.PlayerRole.TeamId));
                to.AddItem(new StorageInt(FN_DESCRIPTION_ID, this.UnitDescriptionID));
                to.AddItem(new StorageInt(FN_PLAYER_IN_COMMAND_ID, this.PlayerRole.PlayerIdInTeam));

                to.AddItem(new StorageFloat(FN_POSITION_X, this.PositionOffset.x));
                to.AddItem(new StorageFloat(FN_POSITION_Y, this.PositionOffset.y));

                to.AddItem(new StorageFloat(FN_VIEW_ANGLE, this.ViewAngle));
                to.AddItem(new StorageByte(FN_STRATEGY_TYPE, (byte) this.StrategyType));
                to.AddItem(new StorageInt(FN_STRATEGY_TEMPLATE_ID, this.StrategyTemplateId));

                // A null or empty tag adds no item, so saved data contains a tag only when one was
                // set.
                if (!string.IsNullOrEmpty(this.Tag))
                {
                    to.AddItem(new StorageString(UNITS_TAG, this.Tag));
                }
            }
        }

        #endregion

        #region Nested type: AiTrusted

        protected partial class AiTrusted : Ai
        {
            #region Nested type: StrategyTemplateBot

            protected partial class StrategyTemplateBot : StrategyBaseBot
            {
                // MEMBERS

                private const int recalcPathDelayMs = 1000;

                /// <summary>
                /// Template whose canAttack, movementType, patronTag and folowRange choose the
                /// strategy in BuildStrategy. Its triggers are added first.
                /// </summary>
                private readonly AiTemplateDescData template;
                /// <summary>
                /// Optional second template whose triggers are added after the main template's. A
                /// null value skips it.
                /// </summary>
                private readonly AiTemplateDescData triggerSet;

                // CONSTRUCTORS

                public StrategyTemplateBot(
                    Resources aiResources,
                    BattleTopology.PlayerRole owner,
                    IUnitImpl unitImpl,
                    AiTemplateDescData template,
                    AiTemplateDescData triggerSet) : base(aiResources, owner, unitImpl)
                {
                    // Stored before the assert below; the assert only reports a wrong type and
                    // does not stop construction.
                    this.template = template;
                    this.triggerSet = triggerSet;

                    // Expects the template type to be Template; the message names the template and
                    // the unit's tag.
                    Diagnostics.Assert(template.templateType == AiTemplateDescData.TemplateType.Template,
                        "Wrong Ai template type for unit! Template: " + template.name + ", Unit tag = " +
                        unitImpl.Tag);
                }

                // METHODS

                protected override IEngineStrategy BuildStrategy(World world, StateWorld state, GameConstants gConstants)
                {
                    // Self index locates the unit both in the world and in the state snapshot;
                    // stateUnit feeds the waypoint builder.
                    Unit selfUnit = world.GetUnit(this.selfIndex);
                    StateUnit stateUnit = state.GetUnit(this.selfIndex);

                    // Non-attacking units get a pure movement strategy chosen by movementType. Its
                    // triggers use the move strategy as both the root and the peace strategy, with
                    // no attack strategy.
                    if (this.template.canAttack == false)
                    {
                        StrategyBase moveStrategy;

                        // Follows the unit tagged patronTag: the target index starts at -1, the
                        // follow range comes from the template, and the path is recalculated every
                        // recalcPathDelayMs (1000 ms).
                        if (this.template.movementType == AiTemplateDescData.MovementType.FolowPatron)
                        {
                            // MoveToUnit
                            StrategyMoveToUnit.DataSource dataSource = new StrategyMoveToUnit.DataSource
                            {
                                TargetIndex = -1
                            };

                            SourceUnitTag sourceUnitTag = new SourceUnitTag(this.template.patronTag);
                            StrategyMoveToUnitTag strategyMoveToUnitTag =
                                new StrategyMoveToUnitTag(sourceUnitTag, dataSource, this.aiResources.aiStrategyContext);
                            strategyMoveToUnitTag.SetFolowRange(this.template.folowRange);
                            strategyMoveToUnitTag.SetRecalcPathDelayMs(recalcPathDelayMs);

                            moveStrategy = strategyMoveToUnitTag;
                        }
                        else if (this.template.movementType == AiTemplateDescData.MovementType.MoveByWaypoints)
                        {
                            // Wp
                            StrategyMoveTo.DataSource dataSource;
                            moveStrategy = this.BuildWpStrategy(selfUnit, stateUnit, out dataSource);
                        }
                        else
                        {
                            // MoveTo
                            StrategyMoveTo.DataSource dataSource;
                            // Any movement type other than follow or waypoints falls through to a
                            // plain MoveTo strategy.
                            moveStrategy = this.BuildMoveToStrategy(this.selfIndex, state, out dataSource);
                        }

                        this.AddTriggers(moveStrategy, moveStrategy, null, this.selfUnit);

                        return moveStrategy;
                    }
                    else
                    {
                        #region Attack Strategy :: AttackUnit

                        // The attack target index starts at -1.
                        StrategyMoveToUnit.DataSource attackTargetData = new StrategyMoveToUnit.DataSource
                        {
                            TargetIndex = -1
                        };

                        StrategyAttackUnit strategyAttackUnit =
                            new StrategyAttackUnit(attackTargetData, this.aiResources.aiStrategyContext);

                        #endregion

                        // The return point is the unit's current position in the state snapshot at
                        // the time the strategy is built.
                        StrategyAgro.DataSource agroStrategyDataSource = new StrategyAgro.DataSource
                        {
                            ReturnPoint = state.GetUnit(this.selfIndex).Position
                        };

                        StrategyAgro agroStrategy;

                        // Attacking followers get a StrategySoldier that combines following the
                        // patron-tagged unit with an agro strategy around the shared attack
                        // strategy.
                        if (this.template.movementType == AiTemplateDescData.MovementType.FolowPatron)
                        {
                            // Folow Unit
                            StrategyMoveToUnit.DataSource dataSource = new StrategyMoveToUnit.DataSource();
                            StrategyMoveToUnit moveToUnitStrategy =
                                new StrategyMoveToUnit(dataSource, this.aiResources.aiStrategyContext);
                            moveToUnitStrategy.SetRecalcPathDelayMs(recalcPathDelayMs);

                            // Folow with Agro
                            agroStrategy = new StrategyAgro(strategyAttackUnit, agroStrategyDataSource, world);
                            this.FillAgroStrategy(agroStrategy, this.selfUnit);

                            // The patron is found by tag; the soldier's follow strategy gets the
                            // template's follow range.
                            SourceUnitTag patronTag = new SourceUnitTag(this.template.patronTag);

                            StrategySoldier soldier = new StrategySoldier(patronTag, moveToUnitStrategy, agroStrategy);
                            soldier.moveToUnitStrategy.SetFolowRange(this.template.folowRange);

                            // The follow strategy acts as the peace strategy and the shared attack
                            // strategy as the attack strategy.
                            this.AddTriggers(soldier, moveToUnitStrategy, strategyAttackUnit, this.selfUnit);

                            return soldier;
                        }
                        else
                        {
                            StrategyAgro patronAgroStrategy;

                            // A non-empty patronTag makes the agro a StrategyTagDefender tied to
                            // the tagged unit; a null or empty tag gives a plain StrategyAgro.
                            if (this.template.patronTag != null && this.template.patronTag.Length > 0)
                            {
                                SourceUnitTag sourceTag = new SourceUnitTag(this.template.patronTag);

                                patronAgroStrategy = new StrategyTagDefender(sourceTag, strategyAttackUnit,
                                    agroStrategyDataSource, world);
                            }
                            else
                            {
                                patronAgroStrategy = new StrategyAgro(strategyAttackUnit, agroStrategyDataSource, world);
                            }

                            this.FillAgroStrategy(patronAgroStrategy, this.selfUnit);

                            // Wp + Agro
                            if (this.template.movementType == AiTemplateDescData.MovementType.MoveByWaypoints)
                            {
                                StrategyMoveTo.DataSource dataSource;
                                StrategyMoveByWayPoints moveByWpStrategy =
                                    this.BuildWpStrategy(selfUnit, stateUnit, out dataSource);

                                StrategyPatrol patrol =
                                    new StrategyPatrol(patronAgroStrategy, moveByWpStrategy);
                                this.AddTriggers(patrol, moveByWpStrategy, strategyAttackUnit, this.selfUnit);

                                return patrol;
                            }
                            else
                                // MoveTo + Agro
                            {
                                // Any other movement type pairs a MoveTo strategy with the agro in
                                // a StrategySingle.
                                StrategyMoveTo.DataSource dataSource;
                                StrategyMoveTo moveToStrategy = this.BuildMoveToStrategy(this.selfIndex, state,
                                    out dataSource);

                                StrategySingle single = new StrategySingle(moveToStrategy, patronAgroStrategy);
                                this.AddTriggers(single, moveToStrategy, strategyAttackUnit, this.selfUnit);

                                return single;
                            }
                        }
                    }
                }

                /// <summary>
                /// Adds the template's triggers and then, if present, the trigger set's. Both calls
                /// share one currentState set, so state names recorded by the template's triggers
                /// are visible when the trigger set is added.
                /// </summary>
                private void AddTriggers(StrategyBase strategy, StrategyBase peaceStrategy,
                    StrategyAttackUnit attackStrategy, IUnit mControlledUnit)
                {
                    HashSet<string> currentState = new HashSet<string>();
                    AddTriggers(this.template, strategy, peaceStrategy, attackStrategy, mControlledUnit,
                        currentState);
                    if (this.triggerSet != null)
                    {
                        AddTriggers(this.triggerSet, strategy, peaceStrategy, attackStrategy, mControlledUnit,
                            currentState);
                    }
                }
            }

            #endregion

            // CONSTRUCTORS

            public AiTrusted()
            {
            }

            // METHODS

            public static ITrustedResources BuildStaticResources(
                bool isSharedTransport,
                IServerWorld serverWorld,
                MapData mapData,
                SharedData sharedData,
                ServerOnlyData mServerData,
                IEnumerable<AiTemplateDescData> templateDescriptions)
            {
                // Returns a new Resources built from the given world, map, shared and server data
                // and AI template descriptions, exposed as ITrustedResources.
                return new Resources(isSharedTransport, serverWorld, mapData, sharedData, mServerData,
                    templateDescriptions);
            }
        }

        #endregion
    }
}
