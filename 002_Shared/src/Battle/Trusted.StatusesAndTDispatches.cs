/*
 * Implements the battle-side stack counting for statuses, a forced-movement status, and a family
 * of target dispatches that run action lists on targets. MoveStatus resolves its trajectory in
 * LateConstruct and rebuilds it toward a passable end point for jumps and knockbacks. It then sets
 * its lifetime and registers itself as an impact holder. Each acting Update applies a movement
 * impact to the target once, then pushes the target along the trajectory. Finish removes that
 * impact and settles the final position. The dispatches turn rune parameters into lifetimes and
 * tick periods, run tick actions whenever the world tick start reaches the next period boundary,
 * and chain static UseCaseNumber counters down the class hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Shared.Battle
{
    using AlgorithmID = Common.AlgorithmID;

    public partial class Trusted : Common
    {
        protected partial class BaseStatus : FatAlgorithm
        {
            protected partial class StatusInfo : IDynamicData, IStatusInfo
            {
#region IDynamicData implementation

                public void SetAlgorithmId(AlgorithmID algorithmId)
                {
                    AlgorithmId = algorithmId;
                }

                /// <summary>
                /// Returns the same instance rather than a copy, so the "clone" and the original
                /// share all state.
                /// </summary>
                public IDynamicData Clone()
                {
                    return this;
                }
#endregion
            }

            /// <summary>
            /// Counts the stacks applied to a status, capped at the maximum; a maximum of zero
            /// means the status does not stack at all. The current count starts at zero because the
            /// constructor never sets it.
            /// </summary>
            private class StatusStackableState : IStatusStackableState
            {
                private byte mMaxStackCount;
                private byte mCurStackCount;
                private readonly bool mRefreshable;
                private readonly bool mRemoveBy1;

                public StatusStackableState( byte maxStackCount, bool refreshable, bool removeBy1 )
                {
                    this.mMaxStackCount = maxStackCount;
                    this.mRefreshable = refreshable;
                    this.mRemoveBy1 = removeBy1;
                }

                public byte MaxStackCount
                {
                    get { return this.mMaxStackCount; }
                }

                public byte CurStackCount
                {
                    get { return this.mCurStackCount; }
                }

                public bool IsStackable()
                {
                    return this.mMaxStackCount > 0;
                }

                public bool IsStackRefreshable()
                {
                    return this.mRefreshable;
                }

                public bool IsStackRemoveBy1()
                {
                    return this.mRemoveBy1;
                }

                /// <summary>
                /// The extra check for a count above zero keeps a non-stackable state (max 0, count
                /// 0) from reporting itself as full.
                /// </summary>
                public bool IsStackFull()
                {
                    return this.mCurStackCount > 0 && this.mCurStackCount == this.mMaxStackCount;
                }

                public bool IsStackEmpty()
                {
                    return this.mCurStackCount == 0;
                }

                /// <summary>
                /// Returns true only when a stack was added and the count is now above one, so the
                /// first stack reports false. With max 3: 0→1 false, 1→2 true, 2→3 true, and at 3
                /// the count stays put and the result is false.
                /// </summary>
                private bool IncreaseStack()
                {
                    if (this.mCurStackCount < this.mMaxStackCount)
                    {
                        this.mCurStackCount++;
                        return this.mCurStackCount > 1;
                    }

                    return false;
                }

                /// <summary>
                /// Returns true only when stacks remain after removing one: 2→1 true, 1→0 false,
                /// and at 0 nothing changes and the result is false.
                /// </summary>
                private bool DecreaseStack()
                {
                    if (this.mCurStackCount > 0)
                    {
                        this.mCurStackCount--;
                        return this.mCurStackCount > 0;
                    }

                    return false;
                }

                /// <summary>
                /// The return value is the refreshable flag, and only for stackable states;
                /// bIcreased separately reports whether the count rose past one. A non-stackable
                /// state returns false and leaves the count untouched.
                /// </summary>
                public bool TryIncreaseStack( BaseStatus status, out bool bIcreased )
                {
                    bIcreased = false;

                    if (this.IsStackable())
                    {
                        bIcreased = this.IncreaseStack();
                        return this.IsStackRefreshable();
                    }

                    return false;
                }

                /// <summary>
                /// Returns true when the status should end. A non-stackable state always returns
                /// true. With remove-by-one and count 3, one stack is removed (isDecreased true)
                /// and false is returned so the status survives. At count 1 it drops to 0, falls
                /// through and returns true. Without remove-by-one, a count of 3 is cleared at once
                /// and true is returned.
                /// </summary>
                public bool TryDoneStack( BaseStatus status, out bool isDecreased )
                {
                    isDecreased = false;

                    if (this.IsStackable())
                    {
                        if (!this.IsStackEmpty() && this.IsStackRemoveBy1())
                        {
                            isDecreased = this.DecreaseStack();

                            if (!this.IsStackEmpty())
                            {
                                return false;
                            }
                        }

                        // Reached when the status is ending, so any stacks left are dropped
                        // together.
                        this.mCurStackCount = 0;
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Status that moves its target along a trajectory by applying a movement impact to it. It
        /// acts as the impact holder the world updates and as the owner told when that impact ends.
        /// </summary>
        [DebuggerDisplay("Name = {Name}"), Guid("44EED818-4707-46A7-96B1-4DECE82DEB21")]
        protected class MoveStatus : BaseStatus, IImpactHolder, ILogicImpactOwner
        {
            #region status

            /// <summary>
            /// Set when the movement impact is terminated from outside, through
            /// ILogicImpactOwner.ImpactTerminated.
            /// </summary>
            protected bool mNeedTerminateStatus = false;

            private Trajectory mTrajectory;
            /// <summary>
            /// When true, the status also ends once the trajectory completes (see IsLifeComplete).
            /// </summary>
            private bool mLiveByTrajectory;
            /// <summary>
            /// Set for teleport blinks, which move only on the first acting update.
            /// </summary>
            private bool mRunOnce;
            /// <summary>
            /// Earliest world tick start at which Update does anything; for blinks it is pushed
            /// forward by the static Offset.
            /// </summary>
            private Time mPrevTickTime;

            /// <summary>
            /// mSetup makes impact creation happen at most once; mFinished stops further movement
            /// after Finish.
            /// </summary>
            private bool mSetup, mFinished;
            private int mTicksCount;

            LogicImpact mMoveImpact;

            /// <summary>
            /// Result of the most recent ForcedMove, used by FinalizeUnsafeMovement to decide
            /// whether to snap the target to a passable point.
            /// </summary>
            bool mHasCollision;
            #endregion

            [MainCtor]
            public MoveStatus(IMoveStatusSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider)
                :
                this(staticData, fatAlgorithmContextProvider, null)
            {
                RegisterDynamicDatas(Context, this);
            }

            private MoveStatus(IMoveStatusSData staticData, IFatAlgorithmContextProvider fatAlgorithmContextProvider,
                ITrajectoryProvider trajectoryProvider)
                : base(staticData, fatAlgorithmContextProvider)
            {

            }


            /// <summary>
            /// Copies the base counter without allocating new use cases, so classes deriving from
            /// this one continue numbering from the same value as BaseStatus.
            /// </summary>
            static MoveStatus()
            {
                UseCaseNumber = BaseStatus.UseCaseNumber;
            }

            protected static int UseCaseNumber { get; private set; }
            #region IMovingStatus

            bool IImpactHolder.IsContinuous
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// Acts only once the world tick start has reached mPrevTickTime and the impact exists.
            /// It then cancels the status if the impact is no longer active, otherwise moves the
            /// target to the trajectory's end-of-tick position. mTicksCount grows on every acting
            /// call, including calls where no move happens.
            /// </summary>
            void IImpactHolder.Update(bool canStartNewCicle)
            {
                if (mWorld.TickStart >= mPrevTickTime && InitMoveImpact())
                {
                    // No return follows Cancel, so the CanMoving check below still runs in this
                    // same call.
                    if (IsImpactCancelled())
                        Cancel();

                    if (CanMoving())
                    {
                        var msd = MoveStatusData;

                        // Teleport blinks always allow rotation; every other move type takes
                        // DontRotate from the static data.
                        bool dontRotate = msd.MoveType == UnitMoveType.TeleportBlink ? false : msd.DontRotate;
                        // The local holds the negation of the static SlideOnCollisions setting,
                        // and this negated value is what ForcedMove receives and what the failure
                        // check below tests.
                        var slideOnCollisions = !msd.SlideOnCollisions;

                        // The move delta is the vector from the current position to where the
                        // trajectory should be at the end of this tick. The span starts at the
                        // target's last move time and lasts one world tick. A false return from
                        // ForcedMove is recorded as a collision.
                        mHasCollision =
                        !mTarget.ForcedMove(new TimeSpan(mTarget.LastMoveTime, mWorld.TickSpan.Length),
                            mTrajectory.PositionTickEnd - mTarget.Position,
                            msd.MoveType, dontRotate, slideOnCollisions);


                        // Jumps and knockbacks never fail here on collision; their blocked
                        // positions are corrected later in FinalizeUnsafeMovement.
                        if (mHasCollision && slideOnCollisions && !IsUnsafeMove)
                            Failed();
                    }

                    mTicksCount++;
                }
            }

            /// <summary>
            /// If the impact is still held, the final position is settled before the impact is
            /// removed from the target's logic set. mFinished is set in every case, so CanMoving
            /// returns false from then on.
            /// </summary>
            void IImpactHolder.Finish()
            {
                if (mMoveImpact != null)
                {
                    FinalizeUnsafeMovement();
                    mTarget.LogicSet.RemoveImpact(mMoveImpact.Id);
                    mMoveImpact = null;
                }
                mFinished = true;
            }
            #endregion

            /// <summary>
            /// Clearing mMoveImpact keeps Finish from removing the impact a second time. It also
            /// makes IsImpactCancelled true, so the next acting Update cancels the status.
            /// </summary>
            void ILogicImpactOwner.ImpactTerminated(LogicImpact impact)
            {
                mMoveImpact = null;
                mNeedTerminateStatus = true;
            }

            #region Properties
            public bool NeedTerminateStatus { get { return mNeedTerminateStatus; } }

            public Trajectory Trajectory { get { return mTrajectory; } }

            /// <summary>
            /// Resolved with "as", so it is null when the static data is not movement data.
            /// </summary>
            public IMoveStatusSData MoveStatusData { get { return mStaticData as IMoveStatusSData; } }
            #endregion

            /// <summary>
            /// The trajectory must be resolved before InitLifeTime, which reads its TimeLeft.
            /// FirstImpact picks whether this status registers itself as an impact holder before or
            /// after the base LateConstruct runs.
            /// </summary>
            [LateCtor(typeof(ITrajectoryProvider))]
            public override void LateConstruct(IFatAlgorithmContextProvider contextProvider)
            {
                var trajectoryProvider = contextProvider.DDataContext.GetDData<ITrajectoryProvider>(MoveStatusData.TrajectoryProviderId);
                CheckOrConstructTrajectory(trajectoryProvider);


                InitLifeTime();

                if (MoveStatusData.FirstImpact)
                    AddImpactHolder(this);

                base.LateConstruct(contextProvider);

                if (!MoveStatusData.FirstImpact)
                    AddImpactHolder(this);
            }

            /// <summary>
            /// For non-blink moves the lifetime is the trajectory's remaining time and the status
            /// acts from the current tick. For blinks it runs once, starting later by Offset: with
            /// tick start T and an offset of 0.2, the first acting update is when TickStart ≥ T +
            /// 0.2. The resulting lifetime is then copied into the status info.
            /// </summary>
            private void InitLifeTime()
            {
                DeltaTime offset;

                if (MoveStatusData.MoveType != UnitMoveType.TeleportBlink)
                {
                    mLiveByTrajectory = mTrajectory != null;

                    if (mTrajectory != null)
                        SetLifeTime(mTrajectory.TimeLeft);

                    offset = DeltaTime.Zero;
                }
                else
                {
                    mRunOnce = true;
                    offset = MoveStatusData.Offset;
                }

                mPrevTickTime = mWorld.TickStart + offset;
                mStatusInfo.SetLifeTime(mLifeTimeProvider.LifeTime);
            }

            private static void RegisterDynamicDatas(IDDataRegistrator registrator, MoveStatus self)
            {

            }

            /// <summary>
            /// A missing provider asserts and cancels, leaving the trajectory null. Dash and blink
            /// moves use the provider's trajectory as it is. Jumps and knockbacks get a straight
            /// line from the start to a passable end over the same remaining time. If no passable
            /// end exists, the end is the start, so the target stays in place for the duration.
            /// </summary>
            private void CheckOrConstructTrajectory(ITrajectoryProvider provider)
            {
                if (provider == null)
                {
                    DBG.Diagnostics.Assert(false, "Move trajectory is null");
                    Cancel();
                    return;
                }

                mTrajectory = provider.Trajectory;

                if (!IsUnsafeMove)
                    return;

                var start = mTrajectory.Position;
                var end = mTrajectory.EndPosition;
                var timeLeft = mTrajectory.TimeLeft;

                bool found = false;
                end = GetNearbyPassablePosition(end, out found);

                if (!found)
                    end = start;

                var builder = new FixedLifeTimeTrajectoryBuilder(UniversalTarget.CreatePosition(start),
                                                                    UniversalTarget.CreatePosition(end),
                                                                    timeLeft);

                mTrajectory = new LineTrajectory(builder, mWorld);
            }

            /// <summary>
            /// Uses the target's team and size for the passability test. It returns the point
            /// unchanged when passable, and otherwise the closest passable point, with found false
            /// when none exists.
            /// </summary>
            private Geom2d.Vector GetNearbyPassablePosition(Geom2d.Vector end, out bool found)
            {
                found = mWorld.Movement.IsPointPassable(mTarget.Role.TeamId, mTarget.Size, end);

                if (found)
                    return end;

                return mWorld.Movement.ClosestPassablePoint(mTarget.Role.TeamId, mTarget.Size,
                       end, out found);
            }

            /// <summary>
            /// The unaffectable check comes before the mSetup check, so this returns false on any
            /// call while the target is unaffectable. After the first setup, later calls return
            /// true without rebuilding anything, and Update then relies on IsImpactCancelled to see
            /// the impact's state.
            /// </summary>
            private bool InitMoveImpact()
            {
                if (mTarget.UnitParams.Unaffectable)
                    return false;

                if (mSetup)
                    return true;
                mSetup = true;

                if (!mTarget.UnitParams.CanForceMove)
                {
                    Cancel();
                    return false;
                }

                // Each supported move type maps to its own impact kind; any other type asserts and
                // cancels the status.
                switch (MoveStatusData.MoveType)
                {
                    case UnitMoveType.DashPushPull:
                        mMoveImpact = ForceMovementImpact.Construct(ImpactType.DashPushPull, this);
                        break;
                    case UnitMoveType.TeleportBlink:
                        mMoveImpact = ForceMovementImpact.Construct(ImpactType.TeleportBlink, this);
                        break;
                    case UnitMoveType.Jump:
                        mMoveImpact = JumpImpact.Construct(this);
                        break;
                    case UnitMoveType.Knockback:
                        mMoveImpact = KnockImpact.Construct(ImpactType.Knockback, this);
                        break;
                    default:
                        DBG.Diagnostics.Assert(false);
                        Cancel();
                        return false;
                }

                // An invalid id means the target's logic set did not accept the impact, so the
                // status is cancelled.
                if (mTarget.LogicSet.TryApplyImpact(mMoveImpact) == ID<LogicImpact>.Invalid)
                {
                    Cancel();
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Jumps and knockbacks are the moves whose end points are checked for passability and
            /// whose final position is corrected after collisions.
            /// </summary>
            private bool IsUnsafeMove { get { return (MoveStatusData.MoveType == UnitMoveType.Jump || MoveStatusData.MoveType == UnitMoveType.Knockback); } }
            public override bool IsLifeComplete
            {
                // The status ends when its base lifetime runs out or, for trajectory-bound moves,
                // as soon as the trajectory completes, whichever comes first.
                get { return base.IsLifeComplete || (mLiveByTrajectory && mTrajectory.IsComplete); }
            }

            /// <summary>
            /// Only for jumps and knockbacks. After a collision, the target is moved to the
            /// passable point nearest its current position, or back to the trajectory start if
            /// there is none, with rotation suppressed. The collision cache is then updated with
            /// the target's position whether or not a collision happened.
            /// </summary>
            private void FinalizeUnsafeMovement()
            {
                if (!IsUnsafeMove)
                    return;

                if (mHasCollision)
                {
                    bool found = false;

                    Geom2d.Vector pos = GetNearbyPassablePosition(mTarget.Position, out found);

                    if (!found)
                        pos = mTrajectory.StartPosition;

                    mTarget.ForcedMove(new TimeSpan(mTarget.LastMoveTime, mWorld.TickSpan.Length),
                        pos - mTarget.Position, MoveStatusData.MoveType,
                        true, true);
                }

                mWorld.Movement.ForcedMove(mTarget.CollisionCacheId, mTarget.Position);
            }

            private bool IsImpactCancelled()
            {
                // Treats a missing impact, or one in any state other than Activated, as cancelled.
                return mMoveImpact == null || !(mMoveImpact.State == LogicImpact.LogicImpactState.Activated);
            }

            /// <summary>
            /// Blinks move only while no acting update has been counted yet; all other moves
            /// continue until Finish.
            /// </summary>
            private bool CanMoving()
            {
                if (mRunOnce)
                {
                    return mTicksCount == 0 && !mFinished;
                }

                return !mFinished;
            }

            public void ActualizeStack()
            {

            }

            void IImpactHolder.Restart()
            {
                Restart();
            }
        }

        protected partial class TDispatches
        {
            #region TDispatches

            /// <summary>
            /// Sort key for candidate targets: lower predicate priority comes first, and distance
            /// breaks ties. With (1,5), (1,2), (0,9), ComparerNearest orders them (0,9), (1,2),
            /// (1,5) and ComparerFarthest orders them (0,9), (1,5), (1,2).
            /// </summary>
            protected struct PriorityTargetData
            {
                public int PredicatePriority;
                public float Distance;
                public IUnitImpl Unit;

                public PriorityTargetData(int PredicatePriority, float Distance, IUnitImpl Unit)
                {
                    this.PredicatePriority = PredicatePriority;
                    this.Distance = Distance;
                    this.Unit = Unit;
                }

                public static int ComparerNearest(PriorityTargetData d1, PriorityTargetData d2)
                {
                    if (d1.PredicatePriority == d2.PredicatePriority)
                        return d1.Distance.CompareTo(d2.Distance);

                    return d1.PredicatePriority.CompareTo(d2.PredicatePriority);
                }

                /// <summary>
                /// Only the distance comparison is negated, so priority still sorts in ascending
                /// order.
                /// </summary>
                public static int ComparerFarthest(PriorityTargetData d1, PriorityTargetData d2)
                {
                    if (d1.PredicatePriority == d2.PredicatePriority)
                        return -d1.Distance.CompareTo(d2.Distance);

                    return d1.PredicatePriority.CompareTo(d2.PredicatePriority);
                }
            }

            /// <summary>
            /// Multi-target dispatch that lives for a set time or for its trajectory. It fires tick
            /// actions every period, either once without a unit or once per current target, and
            /// runs target-lost actions when targets leave or, optionally, for all remaining
            /// targets when it ends.
            /// </summary>
            [Guid("742FCBB6-B7C5-45F9-800F-CB1B8DF9F2BF"), DebuggerDisplay("Name = {Name}")]
            public class ContiniousMultiTargetTDispatch : MultiTargetTDispatch
            {
                /// <summary>
                /// When true, termination runs the target-lost actions for every target still held,
                /// including dead ones.
                /// </summary>
                private readonly bool mLostTargetsOnTerminate;
                /// <summary>
                /// Chooses between one tick run per period with no unit and one run per current
                /// target.
                /// </summary>
                private readonly bool mTickOnlyForTargets;

                private readonly DeltaTime mPeriod;
                private Time mPrevTickTime;

                [MainCtor]
                public ContiniousMultiTargetTDispatch(IContiniousMultiTargetTDispatchSData staticData,
                    IFatAlgorithmContextProvider contextProvider)
                    :
                    this(staticData, contextProvider, null)
                {
                    RegisterDynamicDatas(Context, this);
                }

                private readonly List<ActionSets.TDispatchMacroaction> mTargetLostActions = new List<ActionSets.TDispatchMacroaction>();
                private readonly List<ActionSets.TDispatchTickMacroaction> mTickActions = new List<ActionSets.TDispatchTickMacroaction>();

                /// <summary>
                /// The lifetime comes from static data unless the dispatch lives by its trajectory.
                /// Both action lists are built from static data before the tick timing is computed.
                /// </summary>
                public ContiniousMultiTargetTDispatch(IContiniousMultiTargetTDispatchSData staticData, IFatAlgorithmContextProvider contextProvider,
                    ITrajectoryProvider trajectoryProvider)
                    :
                    base(staticData, contextProvider)
                {
                    mLiveByTrajectory = staticData.LiveByTrajectory;
                    if (!mLiveByTrajectory)
                    {
                        var lt = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.LifeTime, this);
                        mLifeTimeProvider.SetLifeTime(lt.Evaluate());
                    }

                    mUseReEnterTargets = staticData.UseReEnterTargets;
                    mLostTargetsOnTerminate = staticData.LostTargetsOnTerminate;
                    mTickOnlyForTargets = staticData.TickOnlyForTargets;

                    BuildActions(staticData.TickActionsList, mTickActions);
                    BuildActions(staticData.TargetLostActionsList, mTargetLostActions);

                    var tickOffsetP = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.TickTimeStartOffset, this);
                    var tickTimeP = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.TickTime, this);

                    var tickOffset = tickOffsetP.Evaluate();
                    this.mPeriod = tickTimeP.Evaluate();

                    // Starting one period before start plus offset makes the first tick fire at
                    // start plus offset. With start 10, offset 0.5 and period 2, mPrevTickTime is
                    // 8.5, and ticks fire when TickStart reaches 10.5, 12.5 and so on.
                    mPrevTickTime = StartTime + tickOffset - mPeriod;
                }

                /// <summary>
                /// Continues the base counter and takes the next two numbers. If the base value is
                /// N, Target Lost gets N+1, Tick gets N+2, and this class's counter ends at N+2.
                /// </summary>
                static ContiniousMultiTargetTDispatch()
                {
                    UseCaseNumber = MultiTargetTDispatch.UseCaseNumber;

                    mUseCaseTargetLost = ++UseCaseNumber;
                    mUseCaseTick = ++UseCaseNumber;
                }

                protected static int UseCaseNumber { get; private set; }
                #region DData

                /// <summary>
                /// Publishes the lifetime provider as dynamic data under a fixed id; with a null
                /// self, null is registered in its place.
                /// </summary>
                private static void RegisterDynamicDatas(IDDataRegistrator registrator, ContiniousMultiTargetTDispatch self)
                {
                    DynamicDataHelper.RegisterDData<ILifeTimeProvider>(registrator, self != null ? self.mLifeTimeProvider : null,
                        "B7B7C725-85D7-44E0-A3F8-C3F90101DDDF", "TDispatch Life Time", 0);
                }
                #endregion DData

                [UseCaseField("Target Lost")]
                protected static readonly int mUseCaseTargetLost;
                protected override void OnTargetLost(IUnitImpl unit)
                {
                    TargetLostActions(unit);
                }

                private void TargetLostActions(IUnitImpl unit, bool aliveOnly = true)
                {
                    this.InvokeActions(mTargetLostActions, unit, aliveOnly);
                }

                [UseCaseField("Tick")]
                protected static readonly int mUseCaseTick;
                /// <summary>
                /// The current target is reset to null after each run, so a per-target tick does
                /// not leave that unit set as current.
                /// </summary>
                private void TickActions(IUnitImpl unit, bool aliveOnly = true)
                {
                    this.InvokeActions(mTickActions, unit, aliveOnly);
                    SetCurrentTarget(null);
                }

                /// <summary>
                /// The lost actions run with aliveOnly false before the base teardown, which clears
                /// the geometry predicate's informer.
                /// </summary>
                protected override void OnFailCancelDone(bool done)
                {
                    if (mLostTargetsOnTerminate)
                    {
                        DoActionsForProcessedTargets(false, false);
                    }

                    base.OnFailCancelDone(done);
                }

                /// <summary>
                /// At most one tick runs per call, and mPrevTickTime advances by exactly one
                /// period. With prev 8.5, period 2 and TickStart 13, one call fires and sets prev
                /// to 10.5. The next call at 13 fires again and sets prev to 12.5, so missed
                /// periods are caught up one per call.
                /// </summary>
                protected override void InvokeTickActions()
                {
                    if (Context.World.TickStart >= mPrevTickTime + mPeriod)
                    {
                        mPrevTickTime += mPeriod;

                        if (!mTickOnlyForTargets)
                            TickActions(null);
                        else
                        {
                            DoActionsForProcessedTargets(true);
                        }
                    }
                }

                private bool HasActions(bool isTick)
                {
                    int cnt = isTick ? mTickActions.Count : mTargetLostActions.Count;

                    return cnt > 0;
                }

                /// <summary>
                /// Returns early when the chosen list is empty. Each current target is looked up
                /// again by id in the world, and units no longer found are skipped.
                /// </summary>
                private void DoActionsForProcessedTargets(bool isTick, bool aliveOnly = true)
                {
                    if (!HasActions(isTick))
                        return;

                    // CurrentTargets enumerates the mCurTargets dictionary lazily, so actions
                    // invoked here must not add or remove entries in it, or the enumeration
                    // throws.
                    foreach (var unit in CurrentTargets)
                    {
                        var unitImpl = Context.World.FindUnit(unit.Id);

                        if (unitImpl != null)
                        {
                            if (isTick)
                                TickActions(unitImpl, aliveOnly);
                            else
                                TargetLostActions(unitImpl, aliveOnly);
                        }
                    }
                }
            }

            [Guid("C88EBAC6-7F9B-402F-AB87-CACCA8163073")]
            public abstract partial class MultiTargetTDispatch : LogicTDispatch
            {
                /// <summary>
                /// Built in the order given by the static data, one predicate per entry.
                /// </summary>
                private readonly List<Predicates.BasePredicate> mPriorityPredicates;
                /// <summary>
                /// Built only in LateConstruct from mGeomPredicateId, so it is null until then.
                /// </summary>
                private Predicates.GeomPredicates.BaseGeomPredicate mGeomPredicate;
                private readonly AlgorithmID mGeomPredicateId;

                /// <summary>
                /// Evaluated once in the constructor and not re-evaluated afterwards.
                /// </summary>
                private int mMaxUnitsCount;

                protected bool mUseReEnterTargets;
                protected bool mNotIgnoreUnaffectable;

                private readonly DistanceSortType mTargetsDistanceSort;

                private readonly bool mArrangeTargets;

                /// <summary>
                /// Created only when re-entering targets is disabled; otherwise it stays null.
                /// </summary>
                private readonly HashSet<TargetKey> mPrevTargets;
                /// <summary>
                /// Targets currently held, keyed by TargetKey; CurrentTargets yields the unit of
                /// each key.
                /// </summary>
                private readonly Dictionary<TargetKey, TargetInfo> mCurTargets =
                    new Dictionary<TargetKey, TargetInfo>();

                /// <summary>
                /// Pending changes to the target set, kept apart from mCurTargets.
                /// </summary>
                private readonly List<NewTargetInfo> mTargetsToAdd = new List<NewTargetInfo>();
                private readonly List<TargetKey> mTargetsToRemove = new List<TargetKey>();

                [MainCtor]
                protected MultiTargetTDispatch(IMultiTargetTDispatchSData staticData, IFatAlgorithmContextProvider contextProvider)
                    :
                    base(staticData, contextProvider)
                {
                    mTargetsDistanceSort = staticData.TargetsDistanceSort;

                    var maxUnitsCount = AlgoFactory.Instance.Build<IntRuneParameter>(staticData.MaxUnitsCount, this);

                    this.mMaxUnitsCount = maxUnitsCount.Evaluate();
                    this.mGeomPredicateId = staticData.GeomPredicate;
                    this.mNotIgnoreUnaffectable = staticData.NotIgnoreUnaffectable;

                    RegisterDynamicDatas(Context, this);

                    mPriorityPredicates = new List<Predicates.BasePredicate>(staticData.PriorityPredicates.Length);
                    foreach (var p in staticData.PriorityPredicates)
                        mPriorityPredicates.Add(AlgoFactory.Instance.Build<Predicates.BasePredicate>(p, ContextProvider));

                    mArrangeTargets = NeedArrangeTargets();

                    if (!mUseReEnterTargets)
                        mPrevTargets = new HashSet<TargetKey>();
                }

                static MultiTargetTDispatch()
                {
                    UseCaseNumber = LogicTDispatch.UseCaseNumber;
                }

                /// <summary>
                /// The base LateConstruct runs first, then the geometry predicate is built and its
                /// logic informer created. OnFailCancelDone clears that informer again.
                /// </summary>
                [LateCtor(typeof(ITrajectoryProvider))]
                public override void LateConstruct(IFatAlgorithmContextProvider contextProvider)
                {
                    base.LateConstruct(contextProvider);
                    mGeomPredicate = AlgoFactory.Instance.Build<Predicates.GeomPredicates.BaseGeomPredicate>(
                        mGeomPredicateId, this);

                    mGeomPredicate.CreateLogicInformer(contextProvider.DDataContext, ID<ILogicInfo>.Invalid);
                }

                protected override void OnFailCancelDone(bool done)
                {
                    mGeomPredicate.CLearLogicInformer();

                    base.OnFailCancelDone(done);
                }

                protected static int UseCaseNumber { get; private set; }

                #region DData

                private static void RegisterDynamicDatas(IDDataRegistrator registrator, MultiTargetTDispatch self)
                {

                }

                #endregion DData

                protected virtual void OnTargetLost(IUnitImpl unit)
                {

                }

                protected IEnumerable<IUnitImpl> CurrentTargets
                {
                    get
                    {
                        foreach (var kv in mCurTargets)
                        {
                            yield return kv.Key.Unit;
                        }
                    }
                }
            }

            /// <summary>
            /// Dispatch with a single target resolved at late construction from a universal target
            /// provider. It fails if the target becomes untargetable, unless NotIgnoreUntargetable
            /// is set.
            /// </summary>
            [Guid("DC826EBD-D3B2-4DDD-BC23-6FCE9E0A3F96")]
            public abstract class FixedTargetTDispatch : LogicTDispatch
            {
                private IUnitImpl mTarget;
                private readonly bool mNotIgnoreUntargetable;

                [MainCtor]
                protected FixedTargetTDispatch(IFixedTargetTDispatchSData staticData, IFatAlgorithmContextProvider contextProvider)
                    :
                    this(staticData, contextProvider, null)
                {
                    RegisterDynamicDatas(Context, this);
                }

                protected FixedTargetTDispatch(IFixedTargetTDispatchSData staticData, IFatAlgorithmContextProvider contextProvider,
                    IUniversalTargetProvider targetProvider)
                    :
                    base(staticData, contextProvider)
                {
                    mNotIgnoreUntargetable = staticData.NotIgnoreUntargetable;
                }

                static FixedTargetTDispatch()
                {
                    UseCaseNumber = LogicTDispatch.UseCaseNumber;
                }

                protected static int UseCaseNumber { get; private set; }

                #region DData

                private static void RegisterDynamicDatas(IDDataRegistrator registrator, FixedTargetTDispatch self)
                {

                }
                #endregion DData


                /// <summary>
                /// The provider is looked up by the static TargetDDataId. When the target names an
                /// entity that no longer exists in the world, construction fails and stops here.
                /// When it names no entity at all, mTarget stays null and no current target is set.
                /// </summary>
                [LateCtor(typeof(IUniversalTargetProvider))]
                public override void LateConstruct(IFatAlgorithmContextProvider contextProvider)
                {
                    base.LateConstruct(contextProvider);
                    var targetProvider = contextProvider.DDataContext.
                                            GetDData<IUniversalTargetProvider>(((IFixedTargetTDispatchSData)mStaticData).TargetDDataId);

                    if (targetProvider.Target.HasEntity)
                    {
                        mTarget = Context.World.FindUnit(targetProvider.Target.TargetAsEntity);

                        if (mTarget == null)
                        {
                            FailConstruct("FixedTargetTDispatch", contextProvider.DDataContext.World);
                            return;
                        }

                        SetCurrentTarget(mTarget);
                    }
                }

                /// <summary>
                /// Sealed so every fixed-target dispatch runs the untargetable check before the
                /// base update. A null target skips the check.
                /// </summary>
                protected override sealed void Update()
                {
                    if (mTarget != null && !mNotIgnoreUntargetable && mTarget.UnitParams.Untargetable)
                    {
                        Failed();
                        return;
                    }

                    base.Update();
                }

                /// <summary>
                /// The fixed target is offered only once the lifetime is complete, so a continuous
                /// dispatch hands it over at the end rather than on every update.
                /// </summary>
                protected sealed override IEnumerable<IUnitImpl> NewTargets
                {
                    get
                    {
                        if (IsLifeComplete)
                            yield return mTarget;
                    }
                }
            }

            /// <summary>
            /// Multi-target dispatch that runs a single base update and is then done.
            /// </summary>
            [Guid("E6E89487-B0F3-4EF5-8E6E-C6F0300B3998"), DebuggerDisplay("Name = {Name}")]
            public class InstantaneousMultiTargetTDispatch : MultiTargetTDispatch
            {
                [MainCtor]
                public InstantaneousMultiTargetTDispatch(IMultiTargetTDispatchSData staticData,
                    IFatAlgorithmContextProvider contextProvider)
                    :
                    base(staticData, contextProvider)
                {
                    RegisterDynamicDatas(Context, this);
                }

                static InstantaneousMultiTargetTDispatch()
                {
                    UseCaseNumber = MultiTargetTDispatch.UseCaseNumber;
                }

                protected static int UseCaseNumber { get; private set; }

                #region DData

                private static void RegisterDynamicDatas(IDDataRegistrator registrator, InstantaneousMultiTargetTDispatch self)
                {

                }
                #endregion DData

                protected override void Update()
                {
                    base.Update();
                    Done();
                }
            }

            /// <summary>
            /// Fixed-target dispatch whose lifetime always counts as complete, so NewTargets yields
            /// its target on the first update.
            /// </summary>
            [Guid("D1A3BEC5-2FBB-4076-AA9B-CD5F5B9A9E8B"), DebuggerDisplay("Name = {Name}")]
            public class InstantaneousFixedTargetTDispatch : FixedTargetTDispatch
            {
                [MainCtor]
                public InstantaneousFixedTargetTDispatch(IFixedTargetTDispatchSData staticData,
                    IFatAlgorithmContextProvider contextProvider)
                    :
                    this(staticData, contextProvider, null)
                {
                    RegisterDynamicDatas(Context, this);
                }

                private InstantaneousFixedTargetTDispatch(IFixedTargetTDispatchSData staticData, IFatAlgorithmContextProvider contextProvider,
                    IUniversalTargetProvider targetProvider)
                    :
                    base(staticData, contextProvider, targetProvider)
                {


                }

                static InstantaneousFixedTargetTDispatch()
                {
                    UseCaseNumber = FixedTargetTDispatch.UseCaseNumber;
                }

                protected static int UseCaseNumber { get; private set; }

                #region DData

                /// <summary>
                /// Restricts the dynamic data with this id to a mask with only the bit at position
                /// mUseCaseFinish set.
                /// </summary>
                private static void RegisterDynamicDatas(IDDataRegistrator registrator, InstantaneousFixedTargetTDispatch self)
                {
                    DynamicDataHelper.SetDDataRestriction(registrator, "359A1F72-22DB-4180-9C71-5CF59CE506BE", 1 << FatAlgorithm.mUseCaseFinish);
                }

                #endregion DData

                public override bool IsLifeComplete
                {
                    get { return true; }
                }
            }

            /// <summary>
            /// Fixed-target dispatch that runs its tick actions every period for a set lifetime, or
            /// for its trajectory's lifetime.
            /// </summary>
            [Guid("837A9713-F857-4A31-88D9-88C6CE10B25E"), DebuggerDisplay("Name = {Name}")]
            public class ContiniousFixedTargetTDispatch : FixedTargetTDispatch
            {
                private readonly DeltaTime mPeriod;
                private Time mPrevTickTime;

                /// <summary>
                /// Unlike the multi-target variant, the rune parameters here are built against
                /// contextProvider rather than this. Dynamic data registration happens last, after
                /// the lifetime is set.
                /// </summary>
                [MainCtor]
                public ContiniousFixedTargetTDispatch(IContiniousFixedTargetTDispatchSData staticData,
                    IFatAlgorithmContextProvider contextProvider)
                    :
                    base(staticData, contextProvider)
                {
                    mLiveByTrajectory = staticData.LiveByTrajectory;

                    if (!mLiveByTrajectory)
                    {
                        var lt = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.LifeTime, contextProvider);
                        mLifeTimeProvider.SetLifeTime(lt.Evaluate());
                    }

                    BuildActions(staticData.TickActionsList, mTickActions);

                    var tickOffsetP = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.TickTimeStartOffset, contextProvider);
                    var tickTimeP = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.TickTime, contextProvider);

                    var tickOffset = tickOffsetP.Evaluate();
                    this.mPeriod = tickTimeP.Evaluate();

                    // Same timing rule as the multi-target dispatch: the first tick fires when
                    // TickStart reaches StartTime plus the offset.
                    mPrevTickTime = StartTime + tickOffset - mPeriod;

                    RegisterDynamicDatas(Context, this);
                }

                /// <summary>
                /// Continues the fixed-target counter and takes one new number for the Tick use
                /// case.
                /// </summary>
                static ContiniousFixedTargetTDispatch()
                {
                    UseCaseNumber = FixedTargetTDispatch.UseCaseNumber;
                    mUseCaseTick = ++UseCaseNumber;
                }

                protected static int UseCaseNumber { get; private set; }

                #region DData

                private static void RegisterDynamicDatas(IDDataRegistrator registrator, ContiniousFixedTargetTDispatch self)
                {
                    DynamicDataHelper.RegisterDData<ILifeTimeProvider>(registrator, self != null ? self.mLifeTimeProvider : null,
                        "88000C3F-AD3D-45BD-93F4-756D72EFC8F6", "TDispatch Life Time", 0);
                }
                #endregion DData

                private readonly List<ActionSets.TDispatchTickMacroaction> mTickActions = new List<ActionSets.TDispatchTickMacroaction>();
                /// <summary>
                /// Runs every tick action item with no unit argument, at most once per call,
                /// advancing mPrevTickTime by a single period each time.
                /// </summary>
                protected override void InvokeTickActions()
                {
                    if (Context.World.TickStart >= mPrevTickTime + mPeriod)
                    {
                        mPrevTickTime += mPeriod;
                        foreach (var item in mTickActions)
                            item.InvokeActions();
                    }
                }

                [UseCaseField("Tick")]
                protected static readonly int mUseCaseTick;
            }

        }
        #endregion
    }

}
