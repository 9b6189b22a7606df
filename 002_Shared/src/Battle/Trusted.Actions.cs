/*
 * Runs the trusted side of battle scripting. A script type exposes unit stats and flags as script
 * values. Actions and action sets are built from static-data ids through `AlgoFactory.Instance`
 * and run their work when their predicate holds. An action set builds its actions on the first
 * `InvokeActions` and then runs them in list order, and one subclass spreads its runs over world
 * ticks. The creating actions build a fresh context and then register a status, dispatch or
 * trigger with the server world, while other actions cancel child fat algorithms along a path or
 * change an integer variable. Each `Action` subclass must run the base `Invoke` (or
 * `CreatePredicateIfNeeded`) before it reads `mPredicate`, which stays null until then.
 */
using DBG;
using FSL;
using FSL.Core;
using System;
using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        public partial class UnitType : FSL.ISerializable, IType
        {
            /// <summary>
            /// Casts the wrapped value to `ITrustedUnit` and maps `propId` to a reading. Numeric
            /// stats come from the attack, defense, speed and ability components and are wrapped
            /// with `Values.Real`. State flags are wrapped with `Values.Bool`. A failed cast and an
            /// unknown id both give `Values.NaV`, so callers never get an exception for a bad
            /// property.
            /// </summary>
            public IValue InvokeProperty(IValue self, int propId)
            {
                ITrustedUnit trustedUnit = self.Value as ITrustedUnit;

                if(trustedUnit == null)
                {
                    // Prints the text "null" for a null value so the log call does not call
                    // `ToString` on null.
                    Log.e("Cant cast value to ITrustedUnit {0}", self.Value == null ? "null" : self.Value.ToString());
                    return Values.NaV;
                }

                switch((PropIds)propId)
                {
                case PropIds.AbilityPower:
                    return Values.Real(trustedUnit.TrustedUnitAttack.AbilityPower);
    	        case PropIds.Damage:
                    return Values.Real(trustedUnit.TrustedUnitAttack.AttackDamage);
                case PropIds.Armor:
                    return Values.Real(trustedUnit.TrustedUnitDefense.Armor);
                case PropIds.MagicResistance:
                    return Values.Real(trustedUnit.TrustedUnitDefense.MagicResistance);
                case PropIds.HealthRegeneration:
                    return Values.Real(trustedUnit.TrustedUnitDefense.HealthRegeneration);
                case PropIds.ArmorPenetration:
                    return Values.Real(trustedUnit.TrustedUnitAttack.ArmorPenetration);
                case PropIds.AttackSpeed:
                    return Values.Real(trustedUnit.TrustedUnitSpeed.AttackSpeed);
                case PropIds.MagicPenetration:
                    return Values.Real(trustedUnit.TrustedUnitAttack.MagicPenetration);
    	case PropIds.CooldownReduction:
                    return Values.Real(trustedUnit.TrustedUnitAbility.CooldownReduction);
                case PropIds.Speed:
                    return Values.Real(trustedUnit.TrustedUnitSpeed.Speed);
                case PropIds.Health:
                    return Values.Real(trustedUnit.TrustedUnitDefense.Health);
                case PropIds.MaxHealth:
                    return Values.Real(trustedUnit.TrustedUnitDefense.MaxHealth);
                // Returns NaV when the unit has no spawner controller. Otherwise the spawn owner
                // is wrapped as a `UnitValue`, which reads its unit only when `Value` is
                // requested.
                case PropIds.Owner:
                    return trustedUnit.TrustedSpawnerController == null ? Values.NaV : new UnitValue(trustedUnit.TrustedSpawnerController.SpawnOwner);
                case PropIds.CriticalStrikeChance:
                    return Values.Real(trustedUnit.TrustedUnitAttack.CriticalStrikeChance);
                case PropIds.CriticalStrikeDamage:
                    return Values.Real(trustedUnit.TrustedUnitAttack.CriticalStrikeDamage);
                // Unlike the stats above, every flag from here down is read from
                // `UnitUntrusted.UnitParams` and not from the trusted components.
                case PropIds.NoSelfMove:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.NoSelfMove);
                case PropIds.NoForceMove:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.NoForceMove);
                case PropIds.NoAttack:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.NoAttack);
                case PropIds.NoCast:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.NoCast);
                case PropIds.Blind:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.Blind);
                case PropIds.Silence:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.Silence);
                case PropIds.IsInBush:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.IsInBush);
                case PropIds.VisibleInBush:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.VisibleInBush);
                case PropIds.Freeze:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.Freeze);
                case PropIds.Hidden:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.Hidden);
                case PropIds.Invulnerable:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.Invulnerable);
                case PropIds.Untargetable:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.Untargetable);
                case PropIds.Unaffectable:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.Unaffectable);
                case PropIds.Uncontrollable:
                    return Values.Bool(trustedUnit.UnitUntrusted.UnitParams.Uncontrollable);
    	        default:
                    break;
                }
                // Reached by the default case, so a property id with no mapping yields NaV.
                return Values.NaV;
            }
    	
            /// <summary>
            /// Uses the same cast guard as `InvokeProperty`, but interprets `funcId` as a
            /// `StatusFuncIds` value. `StatusCount` is the only function handled. Any other id
            /// returns NaV.
            /// </summary>
            public IValue InvokeFunction(IValue self, int funcId, IValue[] args)
            {
                ITrustedUnit trustedUnit = self.Value as ITrustedUnit;

                if(trustedUnit == null)
                {
                    Log.e("Cant cast value to ITrustedUnit {0}", self.Value == null ? "null" : self.Value.ToString());
                    return Values.NaV;
                }

                switch((StatusFuncIds)funcId)
                {
                case StatusFuncIds.StatusCount:
                    // Expects at least one argument whose `Value` is a string (or null), the
                    // status name passed to `GetStatusStackCount`. A value of any other type fails
                    // the cast.
                    return Values.Int(trustedUnit.LogicSet.GetStatusStackCount((string)args[0].Value));
    	        default:
                    break;
                }
                return Values.NaV;
            }

            /// <summary>
            /// Writes nothing, because the type has no fields to persist.
            /// </summary>
            public void Serialize(ISerializer serializer)
            {
            }
        }

        /// <summary>
        /// A script value that holds a unit provider rather than a unit. `Type` is always
        /// `UnitType.Instance`, so property and function calls on this value reach `UnitType`. Its
        /// `Value` is the provider's current unit, read again on each access.
        /// </summary>
        protected class UnitValue : FSL.ISerializable, IValue
        {
            private readonly IUnitProvider mUnitProvider;
            public UnitValue(IUnitProvider unitProvider)
            {
                mUnitProvider = unitProvider;
            }
    	
            public IType Type
            {
                get
                {
                    return UnitType.Instance;
                }
            }

            public object Value
            {
                get
                {
                    // A null provider gives a null `Value`. `UnitType` then fails its cast and
                    // returns NaV, so the error shows as both a log line and NaV.
                    if(mUnitProvider == null)
                    {
                        Log.e("Can't evaluate unit value, because unit provider is null");
        		        return null;
                    }
                    return mUnitProvider.Unit;
                }
            }

            /// <summary>
            /// Writes nothing; the provider is not persisted.
            /// </summary>
            public void Serialize(ISerializer serializer)
            {
            }
        }

        /// <summary>
        /// The base of all actions. It stores the predicate id from static data, and
        /// `CreatePredicateIfNeeded` builds the predicate on the first `Invoke` with the parent
        /// context provider. Subclasses read `mPredicate` only after the base `Invoke` has run.
        /// </summary>
        [System.Runtime.InteropServices.Guid("BDA907AA-B25F-4745-BD7D-8385F1774D9A")]
        protected abstract class Action : Algorithm
        {
            private readonly AlgorithmID mPredicateId;
            protected Predicates.BasePredicate mPredicate;
            protected readonly IFatAlgorithmContextProvider mParentContextProvider;
    	
            protected Action(IActionSData staticData, IFatAlgorithmContextProvider fatContext)
                : base(staticData, fatContext)
            {
                // Null static data is accepted; `DebugAction` passes null and gets the default id.
                mPredicateId = staticData == null ? default(AlgorithmID) : staticData.Predicate;
                mParentContextProvider = fatContext;
            }
    	
            public virtual void Invoke()
            {
                CreatePredicateIfNeeded();
            }
    	
            /// <summary>
            /// Builds the predicate once and reuses it afterwards. If the factory returns null, the
            /// field stays null and the next call tries again.
            /// </summary>
            protected void CreatePredicateIfNeeded()
            {
                if(mPredicate == null)
                {
                    mPredicate = AlgoFactory.Instance.Build<Predicates.BasePredicate>(mPredicateId, mParentContextProvider);
                }
            }
        }

        protected class ActionSets : ActionSetsSData
        {
            [System.Runtime.InteropServices.Guid("7F3177F3-F03C-414A-9D45-45CCB6ED6C8B")]
            public class AbilityMacroaction : ActionSet<Action>
            {
                /// <summary>
                /// Caps the cycles run inside one `ProcessActions` call when several may run at
                /// once; reaching the cap switches to one cycle per call for good.
                /// </summary>
                private const int mMaxRunCicles = 20;
    
                private readonly int mRunCount;
                private readonly Predicates.BasePredicate mPredicate;
                private readonly DeltaTime mPeriod;
    
                private DeltaTime mStartOffset;
                private Time mPrevTickTime;
                private readonly IWorldView mWorldView;
    
                private int mRuns;
                /// <summary>
                /// When true, each `ProcessActions` call runs at most one cycle.
                /// </summary>
                private bool mForceSingleRunPerTick = true;
    
                public AbilityMacroaction(IAbilityMacroactionSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                    // All rune parameters are evaluated once here, so later changes to them do not
                    // affect this instance.
                    mRunCount = AlgoFactory.Instance.Build<IntRuneParameter>(staticData.RunCount, dynamicData).Evaluate();
                    mRuns = 0;
                    mPredicate = AlgoFactory.Instance.Build<Predicates.BasePredicate>(staticData.Predicate, dynamicData);
                    mStartOffset = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.StartOffset, dynamicData).Evaluate();
                    mPeriod = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.Period, dynamicData).Evaluate();
    
                    mWorldView = dynamicData.DDataContext.World;
    
                    // One cycle per call is forced when the run count is unlimited or the period
                    // is positive. Only a finite run count with a period of zero or less lets
                    // several cycles run in one call. Example: `RunCount` 3 with `Period` 0 runs
                    // all three cycles in the first due call.
                    mForceSingleRunPerTick = mRunCount < 0 || mPeriod > DeltaTime.Zero;
                    PrecalcStartTimer();
                }
    
                private void PrecalcStartTimer()
                {
                    // Sets the previous tick one period before the first due time, so the test
                    // `TickStart >= mPrevTickTime + mPeriod` first passes at `TickEnd +
                    // StartOffset`. Example: `TickEnd` 1.0s, offset 0.5s, period 0.2s gives 1.3s.
                    // The first cycle then comes when `TickStart` reaches 1.5s, and the next comes
                    // at 1.7s.
                    mPrevTickTime = mWorldView.TickEnd + mStartOffset - mPeriod;
                }
    
                /// <summary>
                /// Divides the stored offset by `attackSpeed` and restarts the countdown from the
                /// current `TickEnd`. The field is overwritten, so calls compound: an offset of
                /// 1.0s becomes 0.5s after one call with 2, and 0.25s after a second.
                /// </summary>
                internal void SpeedupOffset(float attackSpeed)
                {
                    mStartOffset = DeltaTime.FromSeconds(mStartOffset.Seconds / attackSpeed);
                    PrecalcStartTimer();
                }
    
                private bool TryStartNewCycle()
                {
                    // A negative run count always allows another cycle; otherwise cycles stop once
                    // `mRuns` reaches `mRunCount`.
                    return mRunCount < 0 || mRuns < mRunCount;
                }
    
                protected override void ProcessActions()
                {
                    var currentTickStart = mWorldView.TickStart;
                    // The schedule advances by exactly one period per call. If ticks are longer
                    // than the period, the missed cycles are caught up over later calls, one per
                    // call.
                    if (currentTickStart >= mPrevTickTime + mPeriod)
                    {
                        mPrevTickTime += mPeriod;
                        while (TryStartNewCycle())
                        {
                            // Counted before the predicate is checked, so a cycle whose predicate
                            // fails still uses up one of the allowed runs.
                            ++mRuns;
                            if (mPredicate.Evaluate())
                            {
                                base.ProcessActions();
                            }
                            if (mForceSingleRunPerTick)
                                break;
                            // Reached only with a finite run count and a non-positive period.
                            // Example: `RunCount` 30 with `Period` 0 runs 20 cycles in the first
                            // call, logs, and then runs the remaining 10 one per call.
                            if (mRuns >= mMaxRunCicles)
                            {
                                mForceSingleRunPerTick = true;
                                Log.e("To many simultanious actions - {0}! Forced single per tick. Ability - {1}", mRuns, mContextProvider.DDataContext.Root().Owner.Name);
                                break;
                            }
                        }
                    }
                }
            }
            [System.Runtime.InteropServices.Guid("CDC3D6BF-4D42-4B47-B8F4-18BD246DF668")]
            public class FDispatchMacroaction : ActionSet<Action>, IAlgorithmConstructor<Action>
            {
                public FDispatchMacroaction(IFDispatchMacroactionSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                    SetExternalAlgorithmConstructor(this);
                }
    
                Action IAlgorithmConstructor<Action>.CreateAction(AlgorithmID actionId)
                {
                    return AlgoFactory.Instance.Build<Action>(actionId, mContextProvider);
                }
            }
            [System.Runtime.InteropServices.Guid("B5EF5729-AF77-454E-949B-EC8DB44897DC")]
            public class SimpleActionSet : ActionSet<Action>
            {
                public SimpleActionSet(IActionSetSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                }
            }
            [System.Runtime.InteropServices.Guid("66A4CA36-5B5C-45D9-8BB3-6F0461AC55BF")]
            public class SlotActionSet : ActionSet<Action>
            {
                private ISlotActionSetSData mSData;
                public SlotActionSet(ISlotActionSetSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                    mSData = staticData;
                }
    
                /// <summary>
                /// Returns the slot collection from static data directly, with no copy.
                /// </summary>
                public IEnumerable<SlotActionSetSData.SlotInfo> InputSignals { get { return mSData.Slots; } }
            }
    
            [System.Runtime.InteropServices.Guid("440D4FD1-1C01-49ED-8DF3-444F9EC58A8B")]
            public class TDispatchMacroaction : ActionSet<Action>, IAlgorithmConstructor<Action>
            {
                public TDispatchMacroaction(ITDispatchMacroactionSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                    SetExternalAlgorithmConstructor(this);
                }
    
                Action IAlgorithmConstructor<Action>.CreateAction(AlgorithmID actionId)
                {
                    var result = AlgoFactory.Instance.Build<Action>(actionId, mContextProvider);
                    Diagnostics.Assert(result != null, "Unable to create Action {0}", actionId);
                    return result;
                }
            }
            [System.Runtime.InteropServices.Guid("DC09F286-90A5-410C-811A-6A134BD11719")]
            public class TDispatchTickMacroaction : TDispatchMacroaction
            {
                public TDispatchTickMacroaction(ITDispatchTickMacroactionSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                }
            }
            [System.Runtime.InteropServices.Guid("14BBF1C0-8C64-4FC1-A5A5-878AB069DAA2")]
            public class TriggerMacroaction : ActionSet<Actions.CreateTrigger>
            {
                public TriggerMacroaction(IActionSetSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                }
            }
            [IgnoreAlgorithm]
            public class DebugSlotActionSet : SlotActionSet
            {
                public DebugSlotActionSet(ISlotActionSetSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                }
    
                /// <summary>
                /// Appends straight to `mActions`, creating the list if needed. Because
                /// `FillActions` only fills a null list, any action added before the first
                /// `InvokeActions` stops the static-data actions from ever being built.
                /// </summary>
                public void AddAction(Action action)
                {
                    Diagnostics.Assert(action != null, "Can't add action");
                    if(action != null)
                    {
                        if(mActions == null)
                            mActions = new List<Action>();
                        mActions.Add(action);
                    }
                }
            }
        }

        [System.Runtime.InteropServices.Guid("8B969A95-0C8B-4560-9EEF-CE35A413E67A")]
        protected abstract class ActionSet<TAction> : Algorithm, IAlgorithmConstructor<TAction> where TAction: Action
        {
            private readonly IActionSetSData mStaticData;
            protected IFatAlgorithmContextProvider mContextProvider;
            protected List<TAction> mActions;
    
            private IAlgorithmConstructor<TAction> mAlgorithmConstructor;
    
            protected ActionSet(IActionSetSData staticData, IFatAlgorithmContextProvider dynamicData)
                : base(staticData, dynamicData)
            {
                mStaticData = staticData;
                mContextProvider = dynamicData;
                // The default constructor is this set's own explicit `CreateAction`, which calls
                // the factory with the context provider.
                mAlgorithmConstructor = this;
            }
    
            TAction IAlgorithmConstructor<TAction>.CreateAction(AlgorithmID actionId)
            {
                return AlgoFactory.Instance.Build<TAction>(actionId, mContextProvider);
            }
    
            /// <summary>
            /// A null constructor is ignored and the current one is kept.
            /// </summary>
            public void SetExternalAlgorithmConstructor(IAlgorithmConstructor<TAction> constructor)
            {
                if (constructor != null)
                {
                    mAlgorithmConstructor = constructor;
                }
            }

            /// <summary>
            /// Runs its body only while `mActions` is null, so the list is built at most once, even
            /// if it ends up empty. Ids that fail to build are logged and skipped, so the list can
            /// be shorter than the id list.
            /// </summary>
            private void FillActions()
            {
                if(mActions == null)
                {
                    mActions = new List<TAction>();
    
                    foreach (AlgorithmID id in mStaticData.Actions)
                    {
                        TAction action = CreateAction(id);
                        if(action == null)
                        {
                            Log.e("Can't create action of type {0}. Ability '{1}', Context owner '{2}'", typeof(TAction), mContextProvider.DDataContext.Root().Owner.Name, mContextProvider.DDataContext.Owner.Name);
                            continue;
                        }
                        mActions.Add(action);
                    }
                }
            }
    
            private TAction CreateAction(AlgorithmID actionId)
            {
                return mAlgorithmConstructor.CreateAction(actionId);
            }
    
            /// <summary>
            /// `FillActions` must come first: `InvokeActionsInternal` reads `mActions.Count`, and a
            /// null list would throw.
            /// </summary>
            public void InvokeActions()
            {
                FillActions();
                ProcessActions();
            }
    
            protected virtual void ProcessActions()
            {
                InvokeActionsInternal();
            }
            
            private void InvokeActionsInternal()
            {
                // The count is read once, so actions appended while the loop runs are not invoked
                // in this pass.
                int count = mActions.Count;
                for(int i = 0; i < count; i++)
                {
                    mActions[i].Invoke();
                }
            }
        }

        [System.Runtime.InteropServices.Guid("293A9186-0789-4F3F-9969-1E807027B309")]
        protected class CancelFatAlgorithm : Action
        {
            private ICancelFatAlgorithmSData mStaticData;
            private FatAlgorithm mOwner;
    
            public CancelFatAlgorithm(ICancelFatAlgorithmSData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData)
            {
                mStaticData = staticData;
                // The owner is taken from the context once, at construction.
                mOwner = dynamicData.DDataContext.Owner;
            }
    
            /// <summary>
            /// Walks mStaticData.Path one id per level and collects the nodes reached when the path
            /// runs out. Each matching child walks the remaining ids with its own enumerator.
            /// Example: the path [A] collects every child of the owner that
            /// matches A.
            /// </summary>
            private bool FillChilds(FatAlgorithm parent, List<FatAlgorithm> fats, IEnumerator<ID<IFatAlgorithmSData>> ids)
            {
                // An empty enumerator returns false, which tells the caller that this node is the
                // end of the path and must be collected.
                if(!ids.MoveNext())
                {
                    return false;
                }
    
                ID<IFatAlgorithmSData> id = ids.Current;
                // The remaining ids are copied into a list so each child can walk them with a
                // fresh enumerator; a single shared enumerator would be used up by the first
                // child.
                var restIds = new List<ID<IFatAlgorithmSData>>();
                while(ids.MoveNext())
                    restIds.Add(ids.Current);
    
                // Example with the path [A, B]: from the owner, each child matching A is searched
                // for children matching B. Each B child gets an empty enumerator and is collected.
                // An A child with no B children adds nothing.
                foreach(FatAlgorithm fatChild in parent.FindChildren(id))
                {
                    if(!FillChilds(fatChild, fats, restIds.GetEnumerator()))
                    {
                        fats.Add(fatChild);
                    }
                }
    
                // True means this node took a path step, so the node itself is not collected.
                return true;
            }
    
            public override void Invoke()
            {
                base.Invoke();

                if(mPredicate.Evaluate())
                {
                    var fats = new List<FatAlgorithm>();
                    // `filled` is false only for an empty path; in that case nothing is cancelled,
                    // not even the owner.
                    bool filled = FillChilds(mOwner, fats, mStaticData.Path.GetEnumerator());
                    if(filled)
                    {
                        for(int i = 0; i < fats.Count; ++i)
                        {
                            FatAlgorithm fat = fats[i];
                            Diagnostics.Assert(fat != null);
                            if(fat != null)
                            {
                                fat.Cancel();
                            }
                        }
                    }

                }
            }
        }

        protected class Actions : ActionsSData
        {
            [System.Runtime.InteropServices.Guid("4FEF520D-A1F3-4CDA-9F8D-5BD8A180F4A0")]
            public class CreateFDispatch : CreateFatAlgorithm
            {
                private readonly AlgorithmID mDispatchId;
    
                public CreateFDispatch(ICreateFatAlgorithmSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                    mDispatchId = staticData.FatAlgorithm;
                }
    
                public override void Invoke()
                {
                    base.Invoke();

                    if (mPredicate.Evaluate())
                    {
                        FDispatch dispatch = AlgoFactory.Instance.BuildFat<FDispatch>(mContext.Parent, mDispatchId, ContextProvider);
                        mContext.World.AddFDispatch(dispatch);
                    }
                }
            }
            [System.Runtime.InteropServices.Guid("12421F05-2091-49AE-8C18-8D601A797625")]
            public abstract class CreateFatAlgorithm : Action, IDynamicData, IFatAlgorithmContextProvider
            {
                private readonly ICreateFatAlgorithmSData mStaticData;
                protected FatAlgorithmContext mContext;
    
                protected CreateFatAlgorithm(ICreateFatAlgorithmSData staticData, IFatAlgorithmContextProvider fatContext)
                    : base(staticData, fatContext)
                {
                    mStaticData = staticData;
                }
    
                /// <summary>
                /// Null until `CreateContext` has run for the first time.
                /// </summary>
                FatAlgorithmContext IFatAlgorithmContextProvider.DDataContext
                {
                    get { return mContext; }
                }
    
                public override void Invoke()
                {
                    base.Invoke();

                    // Always builds from the parent provider captured at construction;
                    // `CreateStatus` chooses its own parent instead.
                    CreateContext(mParentContextProvider);
                }
    
                protected void CreateContext(IFatAlgorithmContextProvider parentContextProvider)
                {
                    mContext = AlgoFactory.Instance.Build<FatAlgorithmContext>(mStaticData.FatAlgorithmContext, parentContextProvider);
                }

                /// <summary>
                /// Returns this action, so algorithms built with it read `mContext` through
                /// `DDataContext`.
                /// </summary>
                protected IFatAlgorithmContextProvider ContextProvider { get { return this; } }

                public IDynamicData Clone()
                {
                    return null;
                }
            }
            [System.Runtime.InteropServices.Guid("BFEA1071-6FB0-47B8-89B3-DCB135B9946A")]
            public class CreateStatus : CreateFatAlgorithm, IDynamicData, IFatAlgorithmContextProvider
            {
                private readonly AlgorithmID mStatusId;
                private BaseStatusSData mStatusSData;
    
                public CreateStatus(ICreateFatAlgorithmSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                    mStatusId = staticData.FatAlgorithm;
                }
    
                FatAlgorithmContext IFatAlgorithmContextProvider.DDataContext
                {
                    get { return mContext; }
                }

                public override void Invoke()
                {
                    // Needed because `base.Invoke` is skipped, and `mPredicate` would otherwise
                    // stay null.
                    CreatePredicateIfNeeded();
                    if(!mPredicate.Evaluate())
                        return;

                    IFatAlgorithmContextProvider stubCtx = null;
                    if(mStatusSData == null)
                    {
                        // Looked up once and cached; the id is read-only, so the data never
                        // changes.
                        mStatusSData = StaticDataFactory.Instance.GetSData<BaseStatusSData>(mStatusId);
                    }
                    // The target comes from the parent context's unit provider named by the
                    // status's `TargetDData`. A missing provider or unit is logged and the action
                    // stops.
                    IUnitProvider provider = mParentContextProvider.DDataContext.GetDData<IUnitProvider>(mStatusSData.TargetDData);
                    var target = provider != null ? provider.Unit : null;
                    if(target == null)
                    {
                        Log.e("Target is null");
                        return;
                    }
    
    	            // Applicability is checked against the caster's role; a refusal ends the
    	            // action silently.
    	            if(!target.Unit.LogicSet.CanApplyStatus(mParentContextProvider.DDataContext.Caster.Unit.Role, mStatusSData))
                        return;
    
                    // `StatusInfo` is cached on the static data's user data, so it is computed
                    // once per status static data and shared by every `CreateStatus` that uses
                    // that data.
                    StatusInfo si = mStatusSData.UserData as StatusInfo;
    
                    if(si == null)
                    {
                        // Stackability is decided once, from `MaxStackCount` evaluated with this
                        // action's parent provider. Example: 0 means not stackable, so every
                        // invoke builds a new status; 3 means stackable.
                        bool isStackable = AlgoFactory.Instance.Build<ByteRuneParameter>(mStatusSData.MaxStackCount, mParentContextProvider).Evaluate() > 0;
                        si = new StatusInfo(isStackable, mStatusSData.SharedStatusId);
                        mStatusSData.SetUserData(si);
                    }
    
                    if(si.IsStackable)
                    {
                        BaseStatus statusNull = null;
                        // A negative shared id means no shared group. A shared status found for
                        // this caster that is not stackable triggers an assert, is ignored, and
                        // the lookup falls back to the status id.
                        if(si.SharedId >= 0)
                        {
                            statusNull = target.Unit.LogicSet.GetSharedStatus(si.SharedId, mParentContextProvider.DDataContext.Caster.UnitId);
                            if(statusNull != null && !statusNull.Info.StackableState.IsStackable())
                            {
                                Diagnostics.Assert(false, "Try use nonstackable shared status {0}, {1}. Ability \"{2}\", status \"{3}\"", si.SharedId, mStatusId, mParentContextProvider.DDataContext.Root().Owner.Name, statusNull.Name);
                                statusNull = null;
                            }
                        }
                        if(statusNull == null)
                            statusNull = target.Unit.LogicSet.GetStatus(mStatusId, mParentContextProvider.DDataContext.Caster.UnitId);
                        // Lookups use the caster's unit id, so only a status from the same caster
                        // is prolonged; other casters get their own instance.
                        if(statusNull != null)
                        {
                            statusNull.Prolongate();
                            return;
                        }
                        // A new stackable status gets a context whose parent is a root stub made
                        // from the parent context; a non-stackable status uses the parent provider
                        // directly.
                        stubCtx = FatAlgorithmContext.MakeRootStub(mParentContextProvider.DDataContext);
                    }
                    CreateContext(stubCtx ?? mParentContextProvider);
                    // Built under the new context's parent with this action as provider, so the
                    // status reads `mContext`. The status id is then set on the instance.
                    BaseStatus status = AlgoFactory.Instance.BuildFat<BaseStatus>(mContext.Parent, mStatusId, this);
                    status.SetStatusId(mStatusId);
    
                    mContext.World.AddStatus(target.Unit, status);
                }
    
                private class StatusInfo
                {
                    public readonly bool IsStackable;
                    public readonly int SharedId;
    
                    public StatusInfo(bool isStackable, int sharedId)
                    {
                        IsStackable = isStackable;
                        SharedId = sharedId;
                    }
                }
            }
            [System.Runtime.InteropServices.Guid("64F4C7D7-09C5-4999-A5AA-F70E1168CC52")]
            public class CreateTDispatch : CreateFatAlgorithm
            {
                private readonly AlgorithmID mDispatchId;
    
                public CreateTDispatch(ICreateFatAlgorithmSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                    mDispatchId = staticData.FatAlgorithm;
                }
    
                public override void Invoke()
                {
                    base.Invoke();

                    if (mPredicate.Evaluate())
                    {
                        FatAlgorithmContext parentContext = mContext.Parent;
                        TDispatch dispatch = AlgoFactory.Instance.BuildFat<TDispatch>(parentContext, mDispatchId, ContextProvider);
                        IServerWorld world = mContext.World;
                        world.AddTDispatch(dispatch);
                    }
                }
            }
            [System.Runtime.InteropServices.Guid("69983741-FA6C-43F5-BFDC-3C24143DADB8")]
            public class CreateTrigger : CreateFatAlgorithm
            {
                private readonly AlgorithmID mTriggerId;
    
                public CreateTrigger(ICreateFatAlgorithmSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                    mTriggerId = staticData.FatAlgorithm;
                }

                public override void Invoke()
                {
                    base.Invoke();

                    if (mPredicate.Evaluate())
                    {
                        FatAlgorithmContext parentContext = mContext.Parent;
                        TriggerAlgorithm trigger = AlgoFactory.Instance.BuildFat<TriggerAlgorithm>(parentContext, mTriggerId, ContextProvider);
                        IServerWorld world = mContext.World;
                        world.AddTrigger(trigger);
                    }
                }
            }
            [System.Runtime.InteropServices.Guid("B9B9FAFC-DEBB-4EA8-B1BA-517C7768E140")]
            public class LogMessage : Action
            {
                private readonly ILogMessageSData mStaticData;
                private IServerWorld mWorld;
    
                public LogMessage(ILogMessageSData staticData, IFatAlgorithmContextProvider dynamicData)
                    : base(staticData, dynamicData)
                {
                    mStaticData = staticData;
                    mWorld = dynamicData.DDataContext.World;
                }
    
                public override void Invoke()
                {
                    base.Invoke();

                    if (mPredicate.Evaluate())
                    {
                        Log.i(mWorld.TickId + " " + mStaticData.MessageString);
                    }
                }
            }
            [IgnoreAlgorithm]
            public class DebugAction : Action
            {
                public event System.Action mAction;
    
                public DebugAction(System.Action action) : base(null, null)
                {
                    mAction = action;
    	        }
    	
                public override void Invoke()
                {
                    if(mAction != null)
                        mAction();
                }
            }
        }

        /// <summary>
        /// Reads an integer variable, combines it with a parameter through `Set`, `Add` or `Mult`,
        /// and writes the result back. The parameter is the static `Value` unless a valid
        /// `FunctionId` is given. In that case the expression result, evaluated against `mTarget`,
        /// replaces it.
        /// </summary>
        protected class VariableModifier
        {
            private readonly IVariablesSet mVariables;
            private readonly IVariableModifierSData mStaticData;
            private readonly ExpressionCalculator mExpression;
            private readonly IUnitImpl mTarget;
            public VariableModifier(IVariableModifierSData staticData, IFatAlgorithmContextProvider dynamicData)
            {
                mVariables = dynamicData.DDataContext.Variables;
                mStaticData = staticData;
                // The expression and the target are resolved once here. The target is looked up
                // only when `UnitProviderId` is non-negative, and stays null otherwise.
                if(staticData.FunctionId.IsValid)
                {
                    mExpression = new ExpressionCalculator(dynamicData.DDataContext, staticData.FunctionId);
                    if(staticData.UnitProviderId >= 0)
                    {
                        IUnitProvider targetProvider = dynamicData.DDataContext.GetDData<IUnitProvider>(staticData.UnitProviderId);
                        mTarget = targetProvider == null ? null : targetProvider.Unit;
                    }
                }
            }
    	
            public void Execute()
            {
                int oldValue = mVariables.GetVariable(mStaticData.VariableId);
                int newValue = Process(oldValue);
                mVariables.SetVariable(mStaticData.VariableId, newValue);
            }
    	
            protected int Process(int oldValue)
            {
                int result = oldValue;
                int param = mStaticData.Value;
                if(mExpression != null)
                {
                    float expeditionValue = 0f;
                    if(!mExpression.Evaluate(mTarget, out expeditionValue))
                    {
                        Log.e("Failed evaluate in {0}", GetType());
                    }
    
                    // The cast drops the fraction, rounding toward zero: 2.9 becomes 2 and -2.9
                    // becomes -2.
                    param = (int)expeditionValue;
                }

                // Example with an old value of 5 and a parameter of 3: `Set` gives 3, `Add` gives
                // 8, `Mult` gives 15. An operation not listed leaves the old value unchanged.
                switch(mStaticData.Operation)
                {
                    case VariableModifyOperation.Set:
                        result = param;
                        break;
    
                    case VariableModifyOperation.Add:
                        result += param;
                        break;
    
                    case VariableModifyOperation.Mult:
                        result *= param;
                        break;
    
                }
    
                return result;
            }
        }

        [System.Runtime.InteropServices.Guid("901E69E2-3ACB-441D-BBE8-D2C09579FB07")]
        protected class VariableModifierAction : Action
        {
            private readonly VariableModifier mVariableModifier;
    
            public VariableModifierAction(IVariableModifierActionSData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData)
            {
                mVariableModifier = new VariableModifier(staticData.ModifyData, dynamicData);
            }
    
            public override void Invoke()
            {
                base.Invoke();

                if (mPredicate.Evaluate())
                {
                    mVariableModifier.Execute();
                }
            }
        }

        protected partial class AlgoFactory
        {
            /// <summary>
            /// A single shared factory used by every build call in this code.
            /// </summary>
            public static AlgoFactory Instance = new AlgoFactory();
    
            /// <summary>
            /// Chooses the ability class by `id.TypeId`; the passive kind reads the same
            /// static-data type as the basic range attack. An unknown type id asserts unless
            /// `suppressAssert` is set, and leaves the result null. The result is then registered
            /// with `context` and the external providers are loaded. Only after both steps does a
            /// non-null ability get `LateConstruct` with `dData0`.
            /// </summary>
            public TAlgorithm BuildFat<TAlgorithm>(FatAlgorithmContext context, AlgorithmID id, IFatAlgorithmContextProvider dData0, IAbilityDData dData1, bool suppressAssert = false) where TAlgorithm : Ability
            {
                Ability result = null;
    
                switch(id.TypeId)
                {
                    case 1: // ability
                    {
                        result = new Shared.Battle.Trusted.Abilities.BasicRangeAttack(StaticDataFactory.Instance.GetSData<BasicRangeAbilitySData>(id), dData0, dData1);
    
                        break;
                    }
                    case 2: // passive
                    {
                        result = new Shared.Battle.Trusted.Abilities.PassiveAbility(StaticDataFactory.Instance.GetSData<BasicRangeAbilitySData>(id), dData0, dData1);
                        break;
                    }
                    case 3: // SkillShot
                    {
                        result = new Shared.Battle.Trusted.Abilities.SkillShotAbility(StaticDataFactory.Instance.GetSData<SkillShotAbilitySData>(id), dData0, dData1);
                        break;
                    }
                    default:
                        Diagnostics.Assert(suppressAssert);
                        break;
                }

                context.Registrate(result);
                dData0.DDataContext.LoadExtDDataProvidersFromSDataLokingToCurrentContext();

                if(result != null)
                {
                    result.LateConstruct(dData0);
                }

                // Uses `as`, so the caller gets null when the built ability is not a `TAlgorithm`.
                return result as TAlgorithm;
            }
        }
    }
}
