/*
 * Holds the battle-side base for context-bound algorithms and the dynamic-data sources and
 * wrappers they read from. FatAlgorithm binds itself to a FatAlgorithmContext as its owner, builds
 * its slot/signal pairs and a lifetime tracker, and registers custom slots described by its static
 * data. Each data source takes its static data and a context provider, looks up other dynamic data
 * by id in that context or its parent, computes a value once in its constructor, and exposes it
 * through a provider interface, usually setting mDataStream to itself. Clone on most sources
 * returns the same instance, while the target and trajectory wrappers build fresh copies.
 * DispatchObjectSet schedules skinned dispatch effects along a trajectory by elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared;
using Geom2d;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        [Guid("CE91DFA3-54BA-440E-88DE-3F28480A0ACB")]
        protected abstract partial class FatAlgorithm : Algorithm, ISSUnitOwner, Common.IDynamicData, IFatAlgorithmContextProvider
        {
            #region Fields, properties
            /// <summary>
            /// Child algorithms owned by this one.
            /// </summary>
            private readonly List<FatAlgorithm> mChildren = new List<FatAlgorithm>();
            /// <summary>
            /// Every slot/signal pair created through CreateSlotSignalPair or
            /// CreateCustomSlotSignalPair is handed to AddSlotSignal, which may store it here.
            /// </summary>
            private readonly List<SlotSignalInfo> mSlotSignalPairs = new List<SlotSignalInfo>();

            private FatAlgorithmContext mFatAlgorithmContext;
            private LifeState mLifeState;
            private ID<Common.IFatAlgorithmSData> mId;

            /// <summary>
            /// Handles for the four standard slots; they stay -1 when the constructor without
            /// static data is used, because only the main constructor assigns them.
            /// </summary>
            private readonly int mDoneSlot = -1;
            private readonly int mFailSlot = -1;
            private readonly int mCancelSlot = -1;
            private readonly int mFinishSlot = -1;
            /// <summary>
            /// Handle of the internal collector slot created in CreateFinishConnector.
            /// </summary>
            private int mFinishCollector = -1;

            private SlotSignalUnit mSlotSignalUnit;
            /// <summary>
            /// Starts at 1 when the finish connector is created.
            /// </summary>
            private int mSlotsLeftBeforeFinish;
            protected LifeTimeProvider mLifeTimeProvider;

            /// <summary>
            /// The four use-case ids are assigned once in the static constructor, continuing the
            /// numbering that Algorithm started.
            /// </summary>
            [UseCaseField("Done")]
            protected static readonly int mUseCaseDone;
            [UseCaseField("Fail")]
            protected static readonly int mUseCaseFail;
            [UseCaseField("Cancel")]
            protected static readonly int mUseCaseCancel;
            [UseCaseField("Finish")]
            protected static readonly int mUseCaseFinish;

            /// <summary>
            /// Highest use-case id claimed so far in this class hierarchy; a derived class can read
            /// it to continue the sequence.
            /// </summary>
            protected static int UseCaseNumber { get; private set; }

            FatAlgorithmContext IFatAlgorithmContextProvider.DDataContext
            {
                get { return mFatAlgorithmContext; }
            }
            string ISSUnitOwner.Name
            {
                get { return GetType().Name; }
            }

            public ID<Algorithm> InstanceId { get; private set; }
            /// <summary>
            /// This is alg instance name
            /// </summary>
            public string Name { get; protected set; }
            #endregion

            /// <summary>
            /// Numbering starts from the base value, so Done takes Algorithm.UseCaseNumber itself
            /// and the next three are pre-incremented. If Algorithm.UseCaseNumber is 3, then
            /// Done=3, Fail=4, Cancel=5, Finish=6, and UseCaseNumber ends at 6.
            /// </summary>
            static FatAlgorithm()
            {
                UseCaseNumber = Algorithm.UseCaseNumber;
                mUseCaseDone = UseCaseNumber;
                mUseCaseFail = ++UseCaseNumber;
                mUseCaseCancel = ++UseCaseNumber;
                mUseCaseFinish = ++UseCaseNumber;
            }

            /// <summary>
            /// Builds an algorithm without static data: the base gets nulls, so no id, name or
            /// standard slots are set, and the slot handle fields keep -1.
            /// </summary>
            protected FatAlgorithm(IFatAlgorithmContextProvider ddContextSource)
                : base(null, null)
            {
                // Construct runs first so the context owner, slot unit and lifetime tracker exist
                // before anything else touches them.
                Construct(ddContextSource);
                InstanceId = new ID<Algorithm>(Context.World);
            }

            [MainCtor]
            protected FatAlgorithm(IFatAlgorithmSData staticData, IFatAlgorithmContextProvider ddContextSource)
                : base(staticData, ddContextSource)
            {
                Construct(ddContextSource);
                InstanceId = new ID<Algorithm>(Context.World);

                mId = staticData.Id;
                Name = staticData.Name;

                mDoneSlot = CreateSlotSignalPair("Done", OnDone, staticData.OnDoneAction);
                mFailSlot = CreateSlotSignalPair("Fail", OnFail, staticData.OnFailAction);
                mCancelSlot = CreateSlotSignalPair("Cancel", OnCancel, staticData.OnCancelAction);
                mFinishSlot = CreateSlotSignalPair("Finish", OnFinish, staticData.OnFinishAction);

                // Each custom slot's action set is built by the factory with this algorithm as its
                // context provider, so the action resolves data from this algorithm's context.
                foreach (var slotSData in staticData.CustomSlots)
                {
                    var action = AlgoFactory.Instance.Build<ActionSets.SlotActionSet>(slotSData.OnAction, this);
                    CreateCustomSlotSignalPair(slotSData.Name, action);
                }

                RegisterDynamicDatas(Context, this);
            }

            /// <summary>
            /// Order matters here: the context must be taken and owned before the slot unit is
            /// built, and the slot unit must exist before CreateFinishConnector, which passes it
            /// into the new pair.
            /// </summary>
            private void Construct(IFatAlgorithmContextProvider ddContextSource)
            {
                mLifeState = LifeState.NewBorn;
                mFatAlgorithmContext = ddContextSource.DDataContext;
                // Marks this algorithm as the owner of the context, which other sources read back
                // through DDataContext.Owner, for example in error messages.
                mFatAlgorithmContext.SetOwner(this);

                mSlotSignalUnit = new SlotSignalUnit(this);
                CreateFinishConnector();

                // The lifetime tracker starts at the world's current tick with no offset and
                // infinite lifetime until changed.
                mLifeTimeProvider = new LifeTimeProvider(mFatAlgorithmContext.World);
                InitStartTime();
            }

            /// <summary>
            /// Hook for a derived class to finish setup; the base version does nothing.
            /// </summary>
            public virtual void LateConstruct(IFatAlgorithmContextProvider contextProvider)
            {
            }

            /// <summary>
            /// Creates the internal FinishCollector slot with an invalid action id and oneTimeMode
            /// false, so it is not limited to one trigger, and sets the count of slots still
            /// expected before finish to 1.
            /// </summary>
            private void CreateFinishConnector()
            {
                mFinishCollector = CreateSlotSignalPair("FinishCollector", FinishCollector, AlgorithmID.Invalid, false);
                mSlotsLeftBeforeFinish = 1;
            }

            #region  Register methods
            private static void RegisterDynamicDatas(IDDataRegistrator registrator, FatAlgorithm self)
            {
            }
            #endregion Register methods

            #region SlotSignal
            /// <summary>
            /// Wraps a named worker and its configured action set into a SlotSignalInfo bound to
            /// this algorithm's slot unit; the int returned by AddSlotSignal is what the caller
            /// keeps as the slot handle. oneTimeMode defaults to true for the standard slots.
            /// </summary>
            private int CreateSlotSignalPair(string name, SlotSignalUnit.SlotAction worker, AlgorithmID slotActionSet, bool oneTimeMode = true)
            {
                var pair = new SlotSignalInfo(this, mSlotSignalUnit, name, worker, slotActionSet, oneTimeMode);
                return AddSlotSignal(pair);
            }

            /// <summary>
            /// Custom slots all share the OnCustomSSPair worker and are always created with
            /// oneTimeMode false; the passed action set is what distinguishes them.
            /// </summary>
            protected int CreateCustomSlotSignalPair(string name, ActionSets.SlotActionSet actionSet)
            {
                var pair = new SlotSignalInfo(this, mSlotSignalUnit, name, OnCustomSSPair, actionSet, false);
                return AddSlotSignal(pair);
            }
            #endregion SlotSignal

            /// <summary>
            /// Called by the owning framework for per-tick work; each concrete algorithm supplies
            /// it.
            /// </summary>
            protected abstract void Update();
        }

        [Guid("3C486B4C-6F8A-4D28-9DF3-A9E4216810B0")]
        protected class DDataCopy : DDataSource
        {
            /// <summary>
            /// Takes its data stream from the parent context, not this algorithm's own context,
            /// using the id in static data; the value is exposed through DData.
            /// </summary>
            public DDataCopy(IDDataCopySData staticData, IFatAlgorithmContextProvider contextData)
                : base(staticData, contextData)
            {
                mDataStream = contextData.DDataContext.Parent.GetDData<Common.IDynamicData>(staticData.DataStreamId);
            }
        }

        protected partial class TranslatedTrajectoryDDataSource : TrajectoryConstructorDDataSource, IDynamicData, ITimeLine, ITrajectoryProvider
        {
            [MainCtor]
            public TranslatedTrajectoryDDataSource(ITranslatedTrajectoryDDataSourceSData staticData, IFatAlgorithmContextProvider contextData)
                : base(staticData, contextData)
            {
            }

            private TranslatedTrajectoryDDataSource(ITranslatedTrajectoryDDataSourceSData staticData, IFatAlgorithmContextProvider contextData,
                                                    ITrajectoryProvider trajectoryProvider, IUnitProvider targetProvider)
                : base(staticData, contextData)
            {
            }

            /// <summary>
            /// Builds the copy from the current trajectory using a constructor taking just the
            /// trajectory.
            /// </summary>
            public override IDynamicData Clone()
            {
                return new TranslatedTrajectoryDDataSource(mTrajectory);
            }

            /// <summary>
            /// Unit direction along the trajectory tangent, optionally turned by angle degrees. A
            /// near-zero tangent falls back to Vector.Abscissa so normalizing never divides by a
            /// tiny length; an angle of exactly 0 skips the rotation.
            /// </summary>
            protected override Vector GetDirection(Trajectory trajectory, Vector startPosition, float angle)
            {
                var direction = trajectory.Tangent;
                direction = direction.NearZero() ? Vector.Abscissa : direction.Normalized();

                if (angle != 0)
                {
                    direction = direction.RotateDegrees(angle);
                }
                return direction;
            }

            /// <summary>
            /// Distance left after subtracting how far the start point lies from the trajectory,
            /// regardless of side. With distance 10 and an offset of -3 the result is 7; with an
            /// offset of 12 it is clamped to 0.
            /// </summary>
            protected override float GetBarierDistance(Trajectory trajectory, Vector startPosition, float distance)
            {
                var offsetFromTrajectory = Math.Abs(trajectory.DistanceFrom(startPosition));
                return Math.Max(0f, distance - offsetFromTrajectory);
            }
        }

        [Guid("8B9FABB5-0300-4F65-9131-AA257400803F")]
        protected class TwoPointsTrajectoryDDataSource : LineTrajectoryDDataSource
        {
            /// <summary>
            /// Copy constructor used by Clone.
            /// </summary>
            public TwoPointsTrajectoryDDataSource(LineTrajectory from)
                : base(from)
            {
            }

            [MainCtor]
            public TwoPointsTrajectoryDDataSource(ITwoUniversalTargetsLineTrajectoryDDataSourceSData staticData, IFatAlgorithmContextProvider contextData)
                : this(staticData, contextData, contextData.DDataContext.GetDData<IUniversalTargetProvider>(staticData.StartUniversalTargetProviderId),
                                                contextData.DDataContext.GetDData<IUniversalTargetProvider>(staticData.EndUniversalTargetProviderId))
            {
            }

            /// <summary>
            /// Builds a straight-line trajectory between two targets. Duration comes either from a
            /// configured lifetime or from distance over velocity; optional flags freeze either end
            /// at its current position.
            /// </summary>
            private TwoPointsTrajectoryDDataSource(ITwoUniversalTargetsLineTrajectoryDDataSourceSData staticData, IFatAlgorithmContextProvider contextData,
                                                    IUniversalTargetProvider startPositionProvider, IUniversalTargetProvider endPositionProvider)
                : base(staticData, contextData)
            {
                IServerWorld world = contextData.DDataContext.World;
                UniversalTarget startTarget = startPositionProvider.Target;
                UniversalTarget endTarget = endPositionProvider.Target;

                DeltaTime duration;
                if (staticData.UseLifeTime)
                {
                    duration = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.LifeTime, contextData).Evaluate();
                }
                else
                {
                    // Distance is measured between the targets' positions at construction time.
                    // With a distance of 20 and a velocity of 5 the duration is 4 seconds.
                    var distance = Vector.Distance(startTarget.Position(world), endTarget.Position(world));
                    var velocity = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Velocity, contextData).Evaluate();
                    duration = DeltaTime.FromSeconds(distance / velocity);
                }

                // Delay before the trajectory begins, evaluated once from the start-offset
                // parameter.
                var delayTime = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.StartOffset, contextData).Evaluate();
                // Freezes the start at its present position; if the target was an entity, the
                // entity link is kept alongside the fixed position.
                if (staticData.FixedStartPosition)
                {
                    var position = startTarget.Position(world);
                    if (startTarget.HasEntity)
                    {
                        startTarget = UniversalTarget.CreateEntityPosition(startTarget.TargetAsEntity, position);
                    }
                    else
                    {
                        startTarget = UniversalTarget.CreatePosition(position);
                    }
                }
                if (staticData.FixedEndPosition)
                {
                    var position = endTarget.Position(world);
                    // Trimming needs a fixed start, because it is measured from the start's
                    // position. The end is pulled back toward the start by TrimEnd times the full
                    // start-to-end vector: start (0,0), end (10,0) and TrimEnd 0.2 give an end at
                    // (8,0).
                    if (staticData.FixedStartPosition && staticData.TrimEnd != 0)
                    {
                        var normTangent = position - startTarget.Position(world);
                        position -= normTangent * staticData.TrimEnd;
                    }
                    if (endTarget.HasEntity)
                    {
                        endTarget = UniversalTarget.CreateEntityPosition(endTarget.TargetAsEntity, position);
                    }
                    else
                    {
                        endTarget = UniversalTarget.CreatePosition(position);
                    }
                }

                // The ease curve id from static data is cast directly to EaseCurve; the built line
                // trajectory becomes this source's trajectory through Init.
                FixedLifeTimeTrajectoryBuilder trajectoryProvider = new FixedLifeTimeTrajectoryBuilder(startTarget, endTarget, duration, delayTime, (EaseCurve)staticData.EaseCurveType);
                Init(new LineTrajectory(trajectoryProvider, world));
            }

            /// <summary>
            /// Returns a new source built from the current trajectory through the copy constructor.
            /// </summary>
            public override IDynamicData Clone()
            {
                return new TwoPointsTrajectoryDDataSource(mTrajectory);
            }
        }

        [Guid("351333C1-251F-47E8-B13F-FF74D204F2B1")]
        protected class DDataSource : Algorithm
        {
            /// <summary>
            /// What DData returns; derived sources assign it, most of them to themselves.
            /// </summary>
            protected IDynamicData mDataStream;
            public DDataSource(IStaticData staticData, IFatAlgorithmContextProvider contextData)
                : base(staticData, contextData)
            {
            }

            public IDynamicData DData
            {
                get { return mDataStream; }
            }
        }

        [Guid("C338EB8A-38F1-42C7-B020-5DC56C7685FD")]
        protected class HPChangeByConstantsDDataSource : DDataSource, IDynamicData, IChangeHPDData
        {
            #region Fields, properties
            /// <summary>
            /// Kept so constants can be looked up from the context on every read.
            /// </summary>
            protected IFatAlgorithmContextProvider mContextProvider;
            protected IHPChangeByConstantsDDataSourceSData mStaticData;
            #endregion

            /// <summary>
            /// Values are not cached: each read of Magical or Physical looks up the constant again.
            /// </summary>
            public HPChangeByConstantsDDataSource(IHPChangeByConstantsDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider)
                : base(staticData, contextProvider)
            {
                mContextProvider = contextProvider;
                mStaticData = staticData;
                mDataStream = this;
            }

            #region IChangeHPDData implementation
            int IChangeHPDData.Magical
            {
                get { return GetMagicHPChange(); }
            }
            int IChangeHPDData.Physical
            {
                get { return GetPhysicHPChange(); }
            }

            /// <summary>
            /// Looks the constant up in the context's Constants table; on failure it logs the id
            /// and returns false.
            /// </summary>
            protected virtual bool GetConstValue(int constId, out float val)
            {
                if (!mContextProvider.DDataContext.Constants.GetValue(constId, out val))
                {
                    global::Log.e("Failed to get constId={0}", constId);
                    return false;
                }

                return true;
            }
            #endregion

            /// <summary>
            /// A negative const id means this source has no physical part and gives 0. Otherwise
            /// the constant is truncated toward zero and negated unless IsPositive. For example
            /// 12.7 becomes 12, and -12 when IsPositive is false.
            /// </summary>
            protected virtual int GetPhysicHPChange()
            {
                if (mStaticData.PhysicalPartConstId >= 0)
                {
                    var value = 0.0f;

                    GetConstValue(mStaticData.PhysicalPartConstId, out value);
                    value = (int)value;

                    if (!mStaticData.IsPositive)
                    {
                        value = -value;
                    }

                    return (int)value;
                }

                return 0;
            }

            /// <summary>
            /// Same rule as the physical part, using MagicalPartConstId.
            /// </summary>
            protected virtual int GetMagicHPChange()
            {
                if (mStaticData.MagicalPartConstId >= 0)
                {
                    Single value = 0f;

                    GetConstValue(mStaticData.MagicalPartConstId, out value);
                    value = (int)value;

                    if (!mStaticData.IsPositive)
                    {
                        value = -value;
                    }

                    return (int)value;
                }

                return 0;
            }

            /// <summary>
            /// Returns this same instance, so any clone shares its state.
            /// </summary>
            public IDynamicData Clone()
            {
                return this;
            }
        }

        [Guid("613AA8ED-C1F1-47C3-B332-5A3D5F070BA4")]
        protected class HPChangeByValueDDataSource : DDataSource, IDynamicData, IChangeHPDData
        {
            #region Fields, properties
            protected IHPChangeByValueDDataSourceSData mStaticData;
            /// <summary>
            /// Read once from the value provider at construction; later changes to the provider are
            /// not seen.
            /// </summary>
            protected int mBaseValue;
            #endregion

            [MainCtor]
            public HPChangeByValueDDataSource(IHPChangeByValueDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider)
                : this(staticData, contextProvider, contextProvider.DDataContext.GetDData<IIntValueDData>(staticData.ValueProviderId))
            {
            }

            public HPChangeByValueDDataSource(IHPChangeByValueDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider, IIntValueDData valueProvider)
                : base(staticData, contextProvider)
            {
                mStaticData = staticData;
                mBaseValue = valueProvider.Value;
                mDataStream = this;
            }

            int IChangeHPDData.Magical
            {
                get { return GetValue(true); }
            }
            int IChangeHPDData.Physical
            {
                get { return GetValue(false); }
            }

            /// <summary>
            /// Only the channel chosen by IsMagical carries the value; the other reads 0. With
            /// IsMagical true, base 30 and IsPositive false, Magical is -30 and Physical is 0.
            /// </summary>
            protected virtual int GetValue(bool isMagical)
            {
                if (isMagical == mStaticData.IsMagical)
                {
                    return mStaticData.IsPositive ? mBaseValue : -mBaseValue;
                }

                return 0;
            }


            /// <summary>
            /// Returns this same instance.
            /// </summary>
            public IDynamicData Clone()
            {
                return this;
            }
        }

        [Guid("FB49A06F-2911-487A-93DE-4085758FA3DF")]
        protected class SpawnOwnerDDataSource : DDataSource, IDynamicData, IUnitProvider
        {
            /// <summary>
            /// Stays null unless every link from the unit provider through its unit to its spawner
            /// controller is present.
            /// </summary>
            private readonly IUnitProvider mProvider;

            [MainCtor]
            public SpawnOwnerDDataSource(ISpawnOwnerDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider)
                : this(staticData, contextProvider, contextProvider.DDataContext.GetDData<IUnitProvider>(staticData.UnitProviderDDataId))
            {
            }

            /// <summary>
            /// Looks up the unit that spawned the provided unit, through the spawner controller's
            /// SpawnOwnerId, in the world. Any missing link leaves mProvider null and trips the
            /// assertion.
            /// </summary>
            public SpawnOwnerDDataSource(ISpawnOwnerDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider, IUnitProvider unitProvider)
                : base(staticData, contextProvider)
            {
                mDataStream = this;

                if (unitProvider != null && unitProvider.Unit != null && unitProvider.Unit.TrustedSpawnerController != null)
                {
                    mProvider = contextProvider.DDataContext.World.FindUnit(unitProvider.Unit.TrustedSpawnerController.SpawnOwnerId);
                }

                DBG.Diagnostics.Assert(mProvider != null, "Can't find spawn owner");
            }

            public IDynamicData Clone()
            {
                return this;
            }

            /// <summary>
            /// Returns ID&lt;IEntity&gt;.Invalid when no spawn owner was found, instead of
            /// throwing.
            /// </summary>
            public ID<IEntity> UnitId
            {
                get { return mProvider != null ? mProvider.UnitId : ID<IEntity>.Invalid; }
            }
            /// <summary>
            /// Returns null when no spawn owner was found.
            /// </summary>
            public IUnitImpl Unit
            {
                get { return mProvider != null ? mProvider.Unit : null; }
            }
        }

        [Guid("E4D7B7B0-1A84-4B35-AF83-8C3C0CCE2595")]
        protected class TimeDDataSource : DDataSource, IDynamicData, IDeltaTime
        {
            #region Properties, fields

            /// <summary>
            /// Stays DeltaTime.Zero before the extra time is added when SourceTimeParam matches
            /// none of the three cases.
            /// </summary>
            private readonly DeltaTime mDeltaTime = DeltaTime.Zero;
            #endregion

            [MainCtor]
            public TimeDDataSource(ITimeDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider)
                : this(staticData, contextProvider, contextProvider.DDataContext.Parent.GetDData<ILifeTimeProvider>(staticData.ProviderId))
            {
            }

            #region Overrided methods
            /// <summary>
            /// Takes a snapshot of one value from the lifetime provider and adds a configured extra
            /// time. If the provider's age is 3 s and ExtraTime is 1 s, DeltaTime reads 4 s from
            /// then on, no matter how the provider changes later.
            /// </summary>
            public TimeDDataSource(ITimeDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider, ILifeTimeProvider lifeTimeProvider)
                : base(staticData, contextProvider)
            {
                mDataStream = this;

                switch (staticData.SourceTimeParam)
                {
                    case LifeTimeParam.TimeToEnd:
                        mDeltaTime = lifeTimeProvider.TimeToEnd;
                        break;

                    case LifeTimeParam.Age:
                        mDeltaTime = lifeTimeProvider.Age;
                        break;

                    case LifeTimeParam.TotalLifeTime:
                        mDeltaTime = lifeTimeProvider.LifeTime;
                        break;
                }

                DeltaTime extraDeltaTime = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.ExtraTime, contextProvider).Evaluate();
                mDeltaTime += extraDeltaTime;
            }

            /// <summary>
            /// Returns this same instance.
            /// </summary>
            public IDynamicData Clone()
            {
                return this;
            }

            public DeltaTime DeltaTime
            {
                get { return mDeltaTime; }
            }
            #endregion Overrided methods
        }

        [Guid("3F3441A1-33B1-42F8-9778-47B93037A48E")]
        protected class UniversalTargetConstructorDDataSource : DDataSource, IDynamicData, IUniversalTargetProvider
        {
            /// <summary>
            /// Computed once at construction.
            /// </summary>
            private readonly UniversalTarget mTarget;

            [MainCtor]
            public UniversalTargetConstructorDDataSource(IUniversalTargetConstructorDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider)
                : this(staticData, contextProvider, contextProvider.DDataContext.GetDData<IUniversalTargetProvider>(staticData.UniversalTargetProviderId),
                                                    contextProvider.DDataContext.GetDData<ITrajectoryProvider>(staticData.TrajectoryProviderId))
            {
            }

            /// <summary>
            /// Places a target relative to another: it takes the base target's current position and
            /// moves it by Offset along the trajectory direction turned by Angle. With a tangent of
            /// (3,4), angle 0 and offset 5, the direction is (0.6,0.8) and the point moves by
            /// (3,4). An entity link is kept if the base target had one.
            /// </summary>
            public UniversalTargetConstructorDDataSource(IUniversalTargetConstructorDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider, IUniversalTargetProvider targetProvider, ITrajectoryProvider trajProvider)
                : base(staticData, contextProvider)
            {
                mDataStream = this;

                Trajectory trajectory = trajProvider.Trajectory;
                UniversalTarget target = targetProvider.Target;

                var currentPosition = target.Position(contextProvider.DDataContext.World);

                var angle = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Angle, contextProvider).Evaluate();
                var direction = GetDirection(trajectory, currentPosition, angle);

                var offset = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.Offset, contextProvider).Evaluate();
                currentPosition += direction * offset;

                if (target.HasEntity)
                {
                    mTarget = UniversalTarget.CreateEntityPosition(target.TargetAsEntity, currentPosition);
                }
                else
                {
                    mTarget = UniversalTarget.CreatePosition(currentPosition);
                }
            }

            UniversalTarget IUniversalTargetProvider.Target
            {
                get { return mTarget; }
            }

            /// <summary>
            /// Same direction rule as TranslatedTrajectoryDDataSource.GetDirection: tangent
            /// normalized, Vector.Abscissa when near zero, rotated only when angle is non-zero.
            /// </summary>
            Vector GetDirection(Trajectory trajectory, Vector startPosition, float angle)
            {
                var direction = trajectory.Tangent;
                if (direction.NearZero())
                {
                    direction = Vector.Abscissa;
                }
                else
                {
                    direction = direction.Normalized();
                }

                if (angle != 0)
                {
                    direction = direction.RotateDegrees(angle);
                }
                return direction;
            }

            /// <summary>
            /// Returns this same instance.
            /// </summary>
            public IDynamicData Clone()
            {
                return this;
            }
        }

        [Guid("9466E91F-1242-4AAF-BF5D-F01F7A7B7FB5")]
        protected class UniversalTargetDDataSource : DDataSource, IDynamicData, IUniversalTargetProvider
        {
            private readonly UniversalTarget mTarget;

            [MainCtor]
            public UniversalTargetDDataSource(IUniversalTargetDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider)
                : this(staticData, contextProvider, contextProvider.DDataContext.GetDData<IUnitProvider>(staticData.UnitProviderDDataId))
            {
            }

            /// <summary>
            /// Targets the provided unit by id; a missing unit is logged with this algorithm's name
            /// and its root owner's name, and the target becomes UniversalTarget.None.
            /// </summary>
            public UniversalTargetDDataSource(IUniversalTargetDDataSourceSData staticData, IFatAlgorithmContextProvider contextProvider, IUnitProvider unitProvider)
                : base(staticData, contextProvider)
            {
                if (unitProvider.Unit == null)
                {
                    global::Log.e("Unit is null in Unit Provider. Context: \"{0}\", ability \"{1}\"", contextProvider.DDataContext.Owner.Name, contextProvider.DDataContext.Root().Owner.Name);
                }
                mTarget = unitProvider.Unit != null ? UniversalTarget.CreateEntity(unitProvider.Unit.Id) : UniversalTarget.None;
                mDataStream = this;
            }

            UniversalTarget IUniversalTargetProvider.Target
            {
                get { return mTarget; }
            }

            /// <summary>
            /// Returns this same instance.
            /// </summary>
            public IDynamicData Clone()
            {
                return this;
            }
        }

        /// <summary>
        /// Spawns one dispatch effect object per configured action once its time offset has passed
        /// since Setup, and can later mark every spawned object for destruction. Setup must be
        /// called before Update, because Update measures age from the start time Setup records.
        /// </summary>
        protected class DispatchObjectSet
        {
            /// <summary>
            /// Rune-evaluated settings of one effect, resolved once for the caster's skin.
            /// </summary>
            class DispatchFxAction
            {
                public DispatchFxAction(DispatchFxActionData data, string skinName, IActiveRunes activeRunes)
                {
                    FxIsEnabled = RuneParameterCommonFactory.Instance.BuidAndEvaluateBoolParameter(data.FxIsEnabled, activeRunes);
                    EffectId = GetSkinnedResourceId(data, skinName);
                    Offset = RuneParameterCommonFactory.Instance.BuidAndEvaluateDeltaTimeParameter(data.Offset, activeRunes);
                }

                public bool FxIsEnabled { get; private set; }
                public ResourceID EffectId { get; private set; }
                public DeltaTime Offset { get; private set; }
            }

            private readonly IUnitImpl mCaster;
            private readonly string mAbilityName;
            private readonly IServerWorld mWorld;
            private readonly Trajectory mTrajectory;
            /// <summary>
            /// Parallel arrays: mActions[i] is the pending effect and mObjects[i] the id of what it
            /// spawned. An action is set to null once it fires.
            /// </summary>
            private readonly DispatchFxAction[] mActions;
            private readonly ID<IEntity>[] mObjects;

            private Time mStartTime;
            private DeltaTime mAge;

            public DispatchObjectSet(IUnitImpl caster, string abilityName, IServerWorld world, Trajectory trajectory, IList<DispatchFxActionData> dispatchFxActions, IActiveRunes activeRunes)
            {
                mCaster = caster;
                mAbilityName = abilityName;
                mWorld = world;
                mTrajectory = trajectory;

                var count = dispatchFxActions.Count;

                mActions = new DispatchFxAction[count];
                mObjects = new ID<IEntity>[count];

                // Every slot starts with an invalid object id, so Destroy skips effects that never
                // spawned.
                for (var i = 0; i < count; ++i)
                {
                    mActions[i] = new DispatchFxAction(dispatchFxActions[i], mCaster.SkinName, activeRunes);
                    mObjects[i] = ID<IEntity>.Invalid;
                }
            }

            /// <summary>
            /// Marks each spawned object that the world still knows for destruction and clears its
            /// id, so a second call does nothing for that slot.
            /// </summary>
            public void Destroy()
            {
                for (int i = 0, count = mObjects.Length; i < count; ++i)
                {
                    var objectId = mObjects[i];
                    if (objectId.IsValid)
                    {
                        var dispatchObject = mWorld.FindDispatch(objectId);
                        if (dispatchObject != null)
                            dispatchObject.Existence.MarkForDestroy();
                        mObjects[i] = ID<IEntity>.Invalid;
                    }
                }
            }

            internal void Setup()
            {
                mStartTime = mWorld.TickStart;
            }

            /// <summary>
            /// An enabled action fires on the first tick where the age reaches its offset, then is
            /// nulled so it never fires again. Disabled actions are never nulled and are checked on
            /// every tick. If creation returns null, the slot keeps an invalid id but the action is
            /// still dropped.
            /// </summary>
            internal void Update()
            {
                mAge = mWorld.TickStart - mStartTime;

                for (var i = 0; i < mActions.Length; ++i)
                {
                    var data = mActions[i];
                    if (data != null && data.FxIsEnabled && mAge >= data.Offset)
                    {
                        IDispatchImpl dispatchObject = mWorld.CreateDispatchObject(mCaster, mAbilityName, data.EffectId, mTrajectory);
                        if (dispatchObject != null)
                            mObjects[i] = dispatchObject.Id;

                        mActions[i] = null;
                    }
                }
            }

            /// <summary>
            /// Picks the effect of the first entry whose skin name matches exactly, else the first
            /// entry's effect. A match whose effect id is ResourceID.Invalid also falls back to the
            /// first entry. The array must hold at least one entry, since index 0 is read on
            /// fallback.
            /// </summary>
            public static ResourceID GetSkinnedResourceId(DispatchFxActionData data, string skinName)
            {
                ResourceID result = ResourceID.Invalid;
                for (var i = 0; i < data.SkinnedResource.Length; i++)
                {
                    var value = data.SkinnedResource[i];
                    if (value.SkinName == skinName)
                    {
                        result = value.EffectId;
                        break;
                    }
                }
                if (result == ResourceID.Invalid)
                {
                    result = data.SkinnedResource[0].EffectId;
                }

                return result;
            }
        }

        /// <summary>
        /// Settable holder for a unit, exposed as a unit provider.
        /// </summary>
        protected class UnitProviderWrapper : Common.IDynamicData, IUnitProvider, IUnitProviderWrapper
        {
            private IUnitImpl mUnit;
            public UnitProviderWrapper() { }
            #region IUnitProvider implementation
            /// <summary>
            /// Returns ID&lt;IEntity&gt;.Invalid while no unit is set.
            /// </summary>
            public ID<IEntity> UnitId
            {
                get { return mUnit != null ? mUnit.Id : ID<IEntity>.Invalid; }
            }

            public IUnitImpl Unit
            {
                get { return mUnit; }
                set { mUnit = value; }
            }
            #endregion
            #region IDynamicData implementation
            /// <summary>
            /// Returns the held unit itself, not a new wrapper.
            /// </summary>
            public Common.IDynamicData Clone()
            {
                return mUnit;
            }
            #endregion
        }

        /// <summary>
        /// Holds either a fixed target or a trajectory; setting one clears the other.
        /// </summary>
        protected class UniversalTargetProviderWrapper : Common.IDynamicData, IUniversalTargetProvider
        {
            private UniversalTarget mTarget;
            private Trajectory mTrajectory;

            public UniversalTargetProviderWrapper()
            {
            }

            public UniversalTargetProviderWrapper(UniversalTarget target)
            {
                SetTarget(target);
            }

            #region IUniversalTargetProvider implementation
            public void SetTarget(UniversalTarget target)
            {
                mTarget = target;
                mTrajectory = null;
            }

            public void SetEntity(IUnitImpl unit)
            {
                mTarget = unit != null ? UniversalTarget.CreateEntity(unit.Id) : UniversalTarget.None;
                mTrajectory = null;
            }

            /// <summary>
            /// With a trajectory set, each read samples the trajectory's current position and
            /// stores it as a plain position target, so repeated reads follow the trajectory as it
            /// moves.
            /// </summary>
            public UniversalTarget Target
            {
                get
                {
                    if (mTrajectory != null)
                    {
                        mTarget = UniversalTarget.CreatePosition(mTrajectory.Position);
                    }
                    return mTarget;
                }
            }
            #endregion
            #region IDynamicData implementation
            /// <summary>
            /// Gives the copy its own cloned trajectory so the two do not share one; otherwise it
            /// copies the fixed target.
            /// </summary>
            public Common.IDynamicData Clone()
            {
                var wrapper = new UniversalTargetProviderWrapper();
                if (mTrajectory != null)
                    wrapper.SetTrajectory(mTrajectory.Clone());
                else
                    wrapper.SetTarget(mTarget);
                return wrapper;
            }
            /// <summary>
            /// A trajectory takes priority: the stored target is reset to None and is rebuilt from
            /// the trajectory on each read of Target.
            /// </summary>
            public void SetTrajectory(Trajectory trajectory)
            {
                mTrajectory = trajectory;
                mTarget = UniversalTarget.None;
            }
            #endregion
        }

        protected class TrajectoryProviderWrapper : Common.IDynamicData, ITrajectoryProvider
        {
            private readonly Trajectory mTrajectory;

            public TrajectoryProviderWrapper(Trajectory trajectory)
            {
                mTrajectory = trajectory;
            }

            public Trajectory Trajectory
            {
                get { return mTrajectory; }
            }

            /// <summary>
            /// The copy wraps a clone of the trajectory, not the same instance.
            /// </summary>
            public Common.IDynamicData Clone()
            {
                return new TrajectoryProviderWrapper(mTrajectory.Clone());
            }
        }

        /// <summary>
        /// Tracks a lifetime against the world's tick clock. Start is the base time, StartOffset
        /// delays the real start, and End is recomputed from all three through Time.CropInfinity
        /// whenever any of them changes.
        /// </summary>
        protected class LifeTimeProvider : Common.IDynamicData, ILifeTimeProvider
        {
            private IWorldView mWorld;
            public LifeTimeProvider(IWorldView world)
            {
                mWorld = world;
                // A fresh tracker starts at the current tick with no offset and infinite lifetime.
                Init(mWorld.TickStart, DeltaTime.Zero, DeltaTime.Infinity);
            }

            /// <summary>
            /// Copies timing from another tracker and shares its world view.
            /// </summary>
            public LifeTimeProvider(LifeTimeProvider from)
            {
                mWorld = from.mWorld;
                Init(from.Start, from.StartOffset, from.LifeTime);
            }

            #region ILifetime implementation
            public Time Start { get; private set; }
            public DeltaTime StartOffset { get; private set; }
            public DeltaTime LifeTime { get; private set; }
            public Time End { get; private set; }

            public DeltaTime Age { get { return AgeToTime(mWorld.TickStart); } }
            public DeltaTime AgeToEndTick { get { return AgeToTime(mWorld.TickEnd); } }
            /// <summary>
            /// Zero once complete, infinite when End is Time.Infinity, otherwise the time left from
            /// the current tick to End.
            /// </summary>
            public DeltaTime TimeToEnd { get { return IsComplete ? DeltaTime.Zero : End == Time.Infinity ? DeltaTime.Infinity : End - mWorld.TickStart; } }

            public bool IsComplete { get { return mWorld.TickStart >= End; } }
            /// <summary>
            /// An infinite offset means the lifetime never starts.
            /// </summary>
            public bool IsStarted { get { return StartOffset != DeltaTime.Infinity ? mWorld.TickStart >= Start + StartOffset : false; } }

            /// <summary>
            /// Age at the given time divided by LifeTime, in seconds. With an age of 3 s and a
            /// lifetime of 6 s it returns 0.5, and it is 1 from End onward.
            /// </summary>
            public float Progress(Time time)
            {
                return (float)(AgeToTime(time).Seconds / LifeTime.Seconds);
            }

            public void Init(LifeTimeProvider from)
            {
                Init(from.Start, from.StartOffset, from.LifeTime);
            }

            /// <summary>
            /// Sets all three timing values, then recomputes End once.
            /// </summary>
            public void Init(Time start, DeltaTime startOffset, DeltaTime lifeTime)
            {
                LifeTime = lifeTime;
                StartOffset = startOffset;
                Start = start;
                CalcEnd();
            }

            /// <summary>
            /// Each setter recomputes End right away, so End always matches the latest Start,
            /// StartOffset and LifeTime.
            /// </summary>
            public void SetLifeTime(DeltaTime lifeTime)
            {
                LifeTime = lifeTime;
                CalcEnd();
            }

            public void SetStart(Time startTime)
            {
                Start = startTime;
                CalcEnd();
            }

            public void SetStartOffset(DeltaTime startOffset)
            {
                StartOffset = startOffset;
                CalcEnd();
            }

            private void CalcEnd()
            {
                End = Time.CropInfinity(LifeTime, Time.CropInfinity(StartOffset, Start));
            }

            /// <summary>
            /// At or after End the age is the full LifeTime. With an infinite offset it is zero.
            /// Otherwise it is measured from Start plus StartOffset: with Start 10 s, StartOffset 2
            /// s and time 15 s it is 3 s, and it turns negative before the real start.
            /// </summary>
            private DeltaTime AgeToTime(Time time)
            {
                if (time >= End)  // lifetime complete
                    return LifeTime;
                if (StartOffset == DeltaTime.Infinity)
                    return DeltaTime.Zero;
                return time - (Start + StartOffset);
            }

            /// <summary>
            /// Returns this same instance, so any clone shares the same timing.
            /// </summary>
            public Common.IDynamicData Clone()
            {
                return this;
            }

            #endregion
        }
    }
}
