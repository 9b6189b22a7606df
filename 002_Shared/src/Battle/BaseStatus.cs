/*
 * Defines rune-driven parameters and the battle status algorithm. RuneParameter<T> keeps, once at
 * construction, the influence values whose rune ids are enabled. It passes them with the base
 * value to a typed evaluator. BaseStatus finds its target, sets its life time and builds its stack
 * state and StatusInfo in the constructor. LateConstruct then adds impact holders and triggers.
 * Setup registers the status on the target and raises ApplyStatusEvent, and each Update runs
 * triggers, impacts and fx and drops stacks when the life time runs out. Ending in any way removes
 * the status from the target and finishes its holders.
 */
using System.Diagnostics;
using System.Collections.Generic;

namespace Shared.Battle {
	public partial class Trusted : Common {
		
		[System.Runtime.InteropServices.Guid ("230B4D2C-6B82-45B9-9F9B-7118733CDFFF")]
		class BoolRuneParameter : RuneParameter<bool> {

			public BoolRuneParameter(IBoolRuneStaticData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData) { }
			
			/// <summary>
			/// Each typed subclass only fixes T and returns its matching evaluator.
			/// RuneParameter&lt;T&gt;.Evaluate decides when the evaluator is created and what it
			/// receives.
			/// </summary>
			protected override RuneParameterEvaluator<bool> CreateRuneParameterEvaluator()
			{
				return new BoolRuneParameterEvaluator();
			}
		}
		
		[System.Runtime.InteropServices.Guid ("02A0380A-70C4-4CF9-BCEC-AED242C70671")]
		class ByteRuneParameter : RuneParameter<byte>
		{
			public ByteRuneParameter(IByteRuneStaticData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData) {}
			
			protected override RuneParameterEvaluator<byte> CreateRuneParameterEvaluator()
			{
				return new ByteRuneParameterEvaluator();
			}
		}
		
		[System.Runtime.InteropServices.Guid ("6E849BB2-4798-46F8-A3F1-BF00F1FCB110")]
		class DeltaTimeRuneParameter : RuneParameter<DeltaTime>
		{
			public DeltaTimeRuneParameter(IDeltaTimeRuneStaticData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData) { }
			
			protected override RuneParameterEvaluator<DeltaTime> CreateRuneParameterEvaluator()
			{
				return new DeltaTimeRuneParameterEvaluator();
			}
		}
		
		[System.Runtime.InteropServices.Guid ("3A8F63FB-353F-46CB-A858-07EB71164A7F")]
		class FloatRuneParameter : RuneParameter<float> {

			public FloatRuneParameter(IFloatRuneStaticData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData) { }
			
			protected override RuneParameterEvaluator<float> CreateRuneParameterEvaluator()
			{
				return new FloatRuneParameterEvaluator();
			}
		}
		
		[System.Runtime.InteropServices.Guid ("88FF7494-05EF-43BF-A328-4BCF91936C54")]
		class IntRuneParameter : RuneParameter<int>
		{
			public IntRuneParameter(IIntRuneStaticData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData) { }
			
			protected override RuneParameterEvaluator<int> CreateRuneParameterEvaluator()
			{
				return new IntRuneParameterEvaluator();
			}
		}

		[System.Runtime.InteropServices.Guid ("18A4A333-83CD-42CF-A9AB-BDAE691C7602")]
		abstract class RuneParameter<T> : Algorithm
		{
			/// <summary>
			/// Static data for the parameter: base value, parallel arrays of rune ids and influence
			/// values, and the Replace and Function settings.
			/// </summary>
			readonly IRuneStaticData<T> mRuneSData;
			readonly IActiveRunes mRunes;

			/// <summary>
			/// Created on the first Evaluate call and reused for every later call.
			/// </summary>
			RuneParameterEvaluator<T> mRuneParameterEvaluator = null;
			/// <summary>
			/// Holds only the influence values whose runes were enabled when the parameter was
			/// built. A later change to the active runes does not alter it, and it is null when the
			/// static data has no influence values.
			/// </summary>
			readonly T[] mRuneInfluenceValues;

			protected abstract RuneParameterEvaluator<T> CreateRuneParameterEvaluator();

			protected RuneParameter(IRuneStaticData<T> staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData)
			{
				mRuneSData = staticData;
				mRunes = dynamicData.DDataContext.Runes;
				// Must run after mRunes is assigned, because the filter asks mRunes which runes
				// are enabled.
				mRuneInfluenceValues = GetRuneInfluenceValues();
			}

			/// <summary>
			/// RuneInfluenceIds is read with the same index as RuneInfluenceValues, so it must be
			/// at least as long. For example, values [2, 5, 7] with only the second id enabled give
			/// [5]. An empty values array gives an empty array rather than null.
			/// </summary>
			private T[] GetRuneInfluenceValues()
			{
				if (mRuneSData.RuneInfluenceValues == null) {
					return null;
				}

				List<T> tmpRuneInfluenceValuesList = new List<T>(mRuneSData.RuneInfluenceValues.Length);
				for (int i = 0; i < mRuneSData.RuneInfluenceValues.Length; ++i) {
					if (mRunes.IsRuneEnabled(mRuneSData.RuneInfluenceIds[i])) {
						tmpRuneInfluenceValuesList.Add(mRuneSData.RuneInfluenceValues[i]);
					}
				}

				return tmpRuneInfluenceValuesList.ToArray();
			}

			public T Evaluate()
			{
				if (mRuneParameterEvaluator == null) {
					mRuneParameterEvaluator = CreateRuneParameterEvaluator();
				}

				// The evaluator gets the base value, the filtered influence values (possibly null
				// or empty) and the Replace and Function settings. It alone decides how they
				// combine into the result.
				return mRuneParameterEvaluator.Evaluate(
					mRuneSData.BaseValue,
					mRuneInfluenceValues,
					mRuneSData.Replace,
					mRuneSData.Function);
			}
		}
		
		[System.Runtime.InteropServices.Guid ("FDB19D7D-AF16-4905-B53C-655AB56ABC56")]
		class StringRuneParameter : RuneParameter<string> {

			public StringRuneParameter(IStringRuneStaticData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData) { }
			
			protected override RuneParameterEvaluator<string> CreateRuneParameterEvaluator()
			{
				return new StringRuneParameterEvaluator();
			}
		}
		
		[System.Runtime.InteropServices.Guid ("7F4C0D0C-4175-4F86-AECD-EB8131C6887E")]
		class Vector3RuneParameter : RuneParameter<Geom3d.Vector3> {

			public Vector3RuneParameter(IVector3RuneStaticData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData) { }
			
			protected override RuneParameterEvaluator<Geom3d.Vector3> CreateRuneParameterEvaluator()
			{
				return new Vector3RuneParameterEvaluator();
			}
		}
		
		[System.Runtime.InteropServices.Guid ("219BB35F-2473-4329-A8B3-4A0E6EEB88F1")]
		[DebuggerDisplay("Name = {Name}")]
		protected partial class BaseStatus : FatAlgorithm
		{
			/// <summary>
			/// Impact holders built in LateConstruct or added through AddImpactHolder. Update,
			/// stack changes, Restart and the end of the status walk this list in order.
			/// </summary>
			readonly List<IImpactHolder> mImpactsHolders = new List<IImpactHolder>();
			protected readonly IUnitImpl mTarget;
			readonly ID<IEntity> mCasterId = ID<IEntity>.Invalid;
			readonly BattleTopology.PlayerRole mCasterRole = BattleTopology.PlayerRole.InvalidRole;
			protected IServerWorld mWorld;

			readonly FxObjectSet mFxObjectSet;
			readonly UIObjectSet mUIObjectSet;

			/// <summary>
			/// Static index for the trigger use case, given out by the static constructor.
			/// </summary>
			[UseCaseField("Trigger")]
			protected static readonly int mUseCaseTrigger;
			/// <summary>
			/// Set after the triggers have been invoked, so they fire at most once per status
			/// instance.
			/// </summary>
			bool mTriggersActivated;
			ActionSets.TriggerMacroaction mTriggers;

			/// <summary>
			/// Running count of use-case numbers. It starts from FatAlgorithm's count and grows as
			/// this class reserves numbers.
			/// </summary>
			protected static int UseCaseNumber { get; private set; }

			[MainCtor]
			public BaseStatus(IBaseStatusSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider) : base(staticData, fatAlgorithmContextProvider)
			{
				// The target comes from the parent data context through the TargetDData source.
				// Caster id and role are captured here and do not follow later changes.
				IUnitProvider unitProvider = fatAlgorithmContextProvider.DDataContext.Parent.GetDData<IUnitProvider>(staticData.TargetDData);
				mTarget = unitProvider.Unit;
				mStaticData = staticData;
				mCasterId = Context.Caster.UnitId;
				mCasterRole = Context.Caster.Unit.Role;

				mWorld = Context.World;

				// With no target, construction fails and stops here. mStatusInfo and
				// mStackableState then stay null, which is why SetStatusId checks for null.
				if (mTarget == null) {
					FailConstruct("Status", mWorld);
					return;
				}

				// A missing life time is only logged. Construction goes on with a zero life time
				// set by SelTTL.
				if (!SelTTL()) {
					Log.e("Status life time broken!!! \"{0}\", Ability \"{1}\"", Name, Context.Root().Owner.Name);
				}

				CFlags flags = new CFlags(mStaticData.Flags);

				// The stack limit is a rune parameter, worked out once here. The two flags decide
				// whether adding a stack refreshes the timer and whether the stacks drop one at a
				// time.
				mStackableState = new StatusStackableState(
					AlgoFactory.Instance.Build<ByteRuneParameter>(
						mStaticData.MaxStackCount, fatAlgorithmContextProvider, false).Evaluate(),
					flags.IsBit((byte)StatusFlags.Stack_Refreshable),
					flags.IsBit((byte)StatusFlags.Stack_RemoveBy1));

				// The status gets a fresh id from the world. The life time stored in StatusInfo is
				// read after SelTTL has run.
				ID<Algorithm> statusId = new ID<Algorithm>(Context.World);
				mStatusInfo = new StatusInfo(
					statusId,
					flags,
					mStaticData.Name,
					mStackableState,
					mStaticData.SharedStatusId,
					mLifeTimeProvider.LifeTime);

				// Publishes this status's target and life-time provider as dynamic data of the
				// context, so algorithms built from the same context can read them.
				RegisterDynamicDatas(Context, this);

				if (mTarget != null) {
					// Fx objects are made only when the static data lists fx actions, so
					// mFxObjectSet may stay null.
					if (mStaticData.FxActions != null && mStaticData.FxActions.Count > 0) {
						mFxObjectSet = new FxObjectSet(Context.Root().Owner.Name, Context.World, mTarget.Id, Context.Caster.Unit, mStaticData.FxActions, Context.Runes);
					}

					// UI objects exist only for hero targets with UI actions. They start at a
					// stack count of 1, capped at MaxStackCount when stackable and at 1 otherwise.
					if (mTarget.ClassType.Matches(UnitClassType.Hero) && mStaticData.UIActions != null && mStaticData.UIActions.Count > 0) {
						mUIObjectSet = new UIObjectSet(
							Context.Root().Owner.Name,
							Context.World,
							mTarget.Id,
							Context.Caster.UnitId,
							mStaticData.UIActions,
							Context.Runes,
							1,
							mStackableState.IsStackable() ? mStackableState.MaxStackCount : (byte)1,
							mLifeTimeProvider.End);
					}
				}
			}
			
			/// <summary>
			/// Reserves the next use-case number after FatAlgorithm's for the trigger. For example,
			/// if FatAlgorithm.UseCaseNumber is 3, mUseCaseTrigger becomes 4, and so does
			/// UseCaseNumber for classes that continue numbering.
			/// </summary>
			static BaseStatus()
			{
				UseCaseNumber = FatAlgorithm.UseCaseNumber;
				mUseCaseTrigger = ++UseCaseNumber;
			}

			public IUnitImpl Target { get { return mTarget; } }
			public ID<IEntity> CasterId { get { return mCasterId; } }
			public BattleTopology.PlayerRole CasterRole { get { return mCasterRole; } }

			public bool IsControl()
			{
				return mStatusInfo.Flags.IsBit((byte)StatusFlags.Control);
			}

			public bool IsMove()
			{
				return mStatusInfo.Flags.IsBit((byte)StatusFlags.Move);
			}

			public bool IsAlwaysAlive()
			{
				return mStatusInfo.Flags.IsBit((byte)StatusFlags.AlwaysAlive);
			}

			public bool IsUndispellable()
			{
				return mStatusInfo.Flags.IsBit((byte)StatusFlags.Undispellable);
			}

			public bool HasTags(uint tags)
			{
				return mStatusInfo.HasTags(tags);
			}

            public ID<Algorithm> StatusId { get { return mStatusInfo.StatusId; } }

            public AlgorithmID AlgorithmId { get { return mStatusInfo.AlgorithmId; } }

	        public int SharedStatusId { get { return mStatusInfo.SharedStatusId; } }

		    /// <summary>
		    /// Ignored when construction failed and mStatusInfo was never made.
		    /// </summary>
		    public void SetStatusId(AlgorithmID statusId) { if (mStatusInfo!=null) mStatusInfo.SetAlgorithmId(statusId); }

			public IStatusStackableState StackableState { get { return mStackableState; } }
			public IStatusInfo Info { get { return mStatusInfo; } }

			protected partial class StatusInfo : IDynamicData, IStatusInfo
			{
				/// <summary>
				/// Identity, flags, name, shared stack state and life time of one status, handed
				/// out through Info and passed to impact holders and ApplyStatusEvent.
				/// </summary>
				public StatusInfo(ID<Algorithm> id, CFlags flags, string name, IStatusStackableState stack, int sharedId, DeltaTime lifeTime)
				{
					StatusId = id;
					Flags = flags;
					Name = name;
					StackableState = stack;
					SharedStatusId = sharedId;
					SetLifeTime(lifeTime);
				}
				
				public ID<Algorithm> StatusId { get; private set; }
				public AlgorithmID AlgorithmId { get; private set; }
				public int SharedStatusId { get; private set; }
				public DeltaTime LifeTime { get; private set; }
				public string Name { get; private set; }
				public IStatusStackableState StackableState { get; private set; }
				public CFlags Flags { get; private set; }
				
				public bool HasTags(uint tags)
				{
					// Tags are checked against the same CFlags value that holds the status flags,
					// using CFlags.Is.
					return Flags.Is(tags);
				}
				
				public void SetLifeTime(DeltaTime lifeTime)
				{
					LifeTime = lifeTime;
				}
			}

			protected StatusInfo mStatusInfo;
			StatusStackableState mStackableState;
			protected IBaseStatusSData mStaticData;

			/// <summary>
			/// A non-negative TtlSourceId takes priority and reads the life time from that dynamic
			/// data. If that data is missing, the rune Ttl is not tried, and the life time becomes
			/// zero with a false result. Only a negative source id lets a valid Ttl rune parameter
			/// decide.
			/// </summary>
			bool SelTTL()
			{
				if (mStaticData.TtlSourceId >= 0) {
					IDeltaTime deltaTime = Context.GetDData<IDeltaTime>(mStaticData.TtlSourceId);
					if (deltaTime != null) {
						SetLifeTime(deltaTime.DeltaTime);
						return true;
					}
				} else if (mStaticData.Ttl.IsValid) {
					DeltaTimeRuneParameter ttl = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(mStaticData.Ttl, Context, false);
					if (ttl != null) {
						SetLifeTime(ttl.Evaluate());
						return true;
					}
				}
				SetLifeTime(DeltaTime.Zero);
				return false;
			}

			/// <summary>
			/// Runs after the main constructor. Each predicate is evaluated once, here, and its
			/// impact holder is built only if the predicate returns true, so a later change in the
			/// predicate's outcome does not add or remove holders. Triggers are only built here;
			/// the first Update invokes them.
			/// </summary>
			[LateCtor(typeof(ITrajectoryProvider))]
			public override void LateConstruct(IFatAlgorithmContextProvider contextProvider)
			{
                base.LateConstruct(contextProvider);
				foreach (AlgorithmIdsPair idPair in mStaticData.PredicatesAndImpactsHolders)
				{
					Predicates.BasePredicate predicate = AlgoFactory.Instance.Build<Predicates.BasePredicate>(idPair.First, contextProvider, false);
					if (predicate.Evaluate())
					{
						mImpactsHolders.Add(
							AlgoFactory.Instance.Build<ImpactHolder>(
								idPair.Second, contextProvider, mStatusInfo, mTarget, mWorld, false));
					}
				}

				if (mStaticData.Triggers.IsValid) {
					mTriggers = AlgoFactory.Instance.Build<ActionSets.TriggerMacroaction>(mStaticData.Triggers, ContextProvider, false);
				}
			}
			
			/// <summary>
			/// Static and tolerant of a null self, in which case it registers null values under the
			/// same ids and names.
			/// </summary>
			static void RegisterDynamicDatas(IDDataRegistrator registrator, BaseStatus self)
			{
				DynamicDataHelper.RegisterDData<IUnitProvider>(registrator, self != null ? self.mTarget : null, "BFEC5721-DCB0-4380-BA22-DD22542790F4", "Status Target", 0);
				DynamicDataHelper.RegisterDData<ILifeTimeProvider>(registrator, self != null ? self.mLifeTimeProvider : null, "F56DFA0D-F0B8-4C58-A16E-DD94AB8E9AC9", "Status Life Time", 0);
			}
			
			/// <summary>
			/// A dead target is refused unless the status has the AlwaysAlive flag. A Control
			/// status is refused on a target whose params mark it Uncontrollable.
			/// </summary>
			protected override bool CanStart()
			{
				if (!mTarget.IsAlive && !IsAlwaysAlive())
				{
					return false;
				}
				
				if (IsControl() && mTarget.UnitParams.Uncontrollable)
				{
					return false;
				}

				return base.CanStart();
			}

			/// <summary>
			/// The first stack increase runs before the status is added to the target and the apply
			/// event is raised. Its result is not used here.
			/// </summary>
			protected override void Setup()
			{
				base.Setup();
				bool stackIncreased = false;
                mStackableState.TryIncreaseStack(this, out stackIncreased);
                
                mTarget.LogicSet.AddStatus(this);

                SetupFx();

                mWorld.EventManager.Rise(new Events.ApplyStatusEvent(mTarget.Id, Context.Caster.UnitId, Context.AbilityId, mStatusInfo));
            }

            void SetupFx()
            {
                if (mFxObjectSet != null) {
                    mFxObjectSet.Setup();
                }
            }

            /// <summary>
            /// The termination check comes first, so a holder that asks to end the status stops it
            /// before triggers or impacts run on that tick. The status ends with Done only when
            /// DoneStack reports that the stack has run out.
            /// </summary>
            protected override void Update()
			{
				if (NeedTerminate)
				{
					Cancel();
					return;
				}

				UpdateTriggers();
				UpdateImpacts();
				UpdateFx();

				if (IsLifeComplete)
				{
					if (DoneStack())
					{
						Done();
					}
				}
			}

			void UpdateImpacts()
			{
				for (int i = 0, c = mImpactsHolders.Count; i < c; ++i) {
					IImpactHolder impactHolder = mImpactsHolders[i];
                    // IsAlive is checked for every holder, not once before the loop.
                    if (IsAlive) {
                        // Once the life time is complete, continuous holders are passed false.
                        // Non-continuous holders are always passed true.
                        impactHolder.Update(!IsLifeComplete || !impactHolder.IsContinuous);
                    }
				}
			}

			void UpdateFx()
			{
				if (mFxObjectSet != null && IsAlive) {
					mFxObjectSet.Update();
				}
			}

			void UpdateFxLimitCount()
			{
				if (mFxObjectSet != null && IsAlive) {
					mFxObjectSet.SetLimitFxCount(mStackableState.CurStackCount);
				}
			}

			void UpdateUIParams()
			{
				if (mUIObjectSet != null && IsAlive) {
					mUIObjectSet.Update(mStackableState.CurStackCount, mLifeTimeProvider.End);
				}
			}

			void UpdateTriggers()
			{
				if (!mTriggersActivated && mTriggers != null)
				{
					mTriggers.InvokeActions();
					mTriggersActivated = true;
				}
			}

			/// <summary>
			/// A false result from TryDoneStack restarts the timer through InitStartTime so the
			/// remaining stacks get a new life time. Fx limits and UI are refreshed with the new
			/// stack count either way.
			/// </summary>
			bool DoneStack()
			{
				bool needActualizeStackedImpacts = false;
                bool downStack = mStackableState.TryDoneStack(this, out needActualizeStackedImpacts);
				if(!downStack)
				{
					InitStartTime();
				}

				if (needActualizeStackedImpacts) {
					ActualizeStackedImpacts();
				}

				UpdateFxLimitCount();
				UpdateUIParams();

				return downStack;
			}

			/// <summary>
			/// Reapplies the status. The timer restarts only when TryIncreaseStack returns true,
			/// and impacts are re-actualized only when the stack state asks for it.
			/// </summary>
			public void Prolongate()
			{
				bool needActualizeStackedImpacts = false;
				if(mStackableState.TryIncreaseStack(this, out needActualizeStackedImpacts))
				{
					InitStartTime();
				}

				if (needActualizeStackedImpacts) {
					ActualizeStackedImpacts();
				}

				UpdateFxLimitCount();
				UpdateUIParams();
			}

			void ActualizeStackedImpacts()
			{
				for (int i = 0, c = mImpactsHolders.Count; i < c; ++i) {
					IImpactHolder impactHolder = mImpactsHolders[i];
                    if (IsAlive) {
                        impactHolder.ActualizeStack();
                    }
				}
			}

			/// <summary>
			/// Runs on fail, cancel and done alike. The status leaves the target's LogicSet before
			/// fx are destroyed and holders are finished, and the base handler runs last.
			/// </summary>
			protected override void OnFailCancelDone(bool done)
			{
				mTarget.LogicSet.RemoveStatus(this);

				DestroyFx(done);

				for (int i = 0, c = mImpactsHolders.Count; i < c; ++i) {
					mImpactsHolders[i].Finish();
				}

				base.OnFailCancelDone(done);
			}

			void DestroyFx(bool done)
			{
				if (mFxObjectSet != null) {
					// The fx set receives true when the status ended without Done, that is on fail
					// or cancel.
					mFxObjectSet.Destroy(!done);
				}

				if (mUIObjectSet != null) {
					mUIObjectSet.Destroy();
				}
			}

			protected void AddImpactHolder(IImpactHolder impactHolder)
			{
				// A null holder trips the debug assert but is otherwise skipped.
				DBG.Diagnostics.Assert(impactHolder != null);

				if (impactHolder != null) {
					mImpactsHolders.Add(impactHolder);
				}
			}
			
			/// <summary>
			/// Returns null unless a derived status overrides it.
			/// </summary>
			public virtual LogicMessage GetBluePrint()
			{
				return null;
			}

			/// <summary>
			/// Does nothing on a status that is no longer alive. Otherwise it restarts every
			/// holder, the timer, fx and UI with the current stack counts and the new end time.
			/// </summary>
			public void Restart()
			{
				if(!IsAlive)
				{
					return;
				}

				for(int i = 0, c = mImpactsHolders.Count; i < c; ++i)
				{
					mImpactsHolders[i].Restart();
				}

				InitStartTime();

				if(mFxObjectSet != null)
				{
					mFxObjectSet.Restart();
				}

				if (mUIObjectSet != null)
				{
					mUIObjectSet.Restart(mStackableState.CurStackCount, mStackableState.MaxStackCount, mLifeTimeProvider.End);
				}
			}

			/// <summary>
			/// True as soon as any impact holder reports NeedTerminateStatus. Update then cancels
			/// the status.
			/// </summary>
			protected bool NeedTerminate
			{
				get
				{
					for (int i = 0, c = mImpactsHolders.Count; i < c; ++i) {
						if (mImpactsHolders[i].NeedTerminateStatus) {
	                        return true;
	                    }
					}
					return false;
				}
			}
		}
	}
}
