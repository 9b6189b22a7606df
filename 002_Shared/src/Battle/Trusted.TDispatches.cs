/*
 * Defines the nested attack-dispatch algorithms and the trajectories they follow in battle.
 * TDispatch resolves a trajectory from dynamic data in LateConstruct. It can move a material body
 * along that trajectory through the world movement system, drives dispatch effects, and ends when
 * its life time or its trajectory completes. LogicTDispatch adds a per-tick target pass: it runs
 * the configured action sets on each unit its NewTargets enumeration yields, and exposes the
 * current unit through a registered target wrapper. MultiTargetTDispatch yields only units that
 * newly pass a priority predicate, tracks them by id and generation, and reports the ones it
 * loses. The trajectory classes turn From/To targets into positions, either by eased progress over
 * a fixed life time or by homing motion with speed, acceleration and a distance cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Geom2d;

namespace Shared.Battle
{
    /// <summary>
    /// Универсальный мета класс техники поражения
    /// </summary>
    public partial class Trusted
    {
        #region LogicTDispatch

        /// <summary>
        /// Мета-класс для логических техник поражения (не требующих параметров tick а ля время жизни).
        /// </summary>
        [Guid("1B14A3BF-26AA-49B4-84DB-7E08DAA89C67")]
        protected abstract class LogicTDispatch : TDispatch
        {

            #region private fields

            /// <summary>
            /// Текущая цель(конечная для ветки алгоритмов)
            /// </summary>
            private readonly IUnitProviderWrapper mCurrentTargetWrapper;

            #region Use cases

            /// <summary>
            /// Вариант использования - основной.
            /// </summary>
            [UseCaseField("Main")]
            protected static readonly int mUseCaseMain;

            #endregion

            #endregion

            #region protected members

            /// <summary>
            /// Список юнитов, в которые должен постреливать диспатч "прямо сейчас".
            /// </summary>
            protected abstract IEnumerable<IUnitImpl> NewTargets { get; }

            #endregion

            #region ctor

            /// <summary>
            /// Создать новую логическую технику поражения, основанную на раннем конструировании.
            /// </summary>
            /// <param name="staticData">Конфигурационные данные.</param>
            /// <param name="contextProvider">Контекст алгоритма.</param>
            [MainCtor]
            protected LogicTDispatch(ILogicTDispatchSData staticData, IFatAlgorithmContextProvider contextProvider)
                : this(staticData, contextProvider, null)
            {
                // Registration happens only in this main constructor, after the chained
                // constructor has created mCurrentTargetWrapper, so the wrapper passed in here
                // already exists; the three-argument constructor does not register anything.
                RegisterDynamicDatas(Context, this);
            }

            /// <summary>
            /// Action sets built from the static data's ActionLists; Update runs all of them, in
            /// list order, on each unit that NewTargets yields.
            /// </summary>
            private readonly List<ActionSets.TDispatchMacroaction> mActions = new List<ActionSets.TDispatchMacroaction>();

            /// <summary>
            /// Creates the target wrapper with no unit, then builds the per-target action sets from
            /// staticData.ActionLists; unlike the main constructor it does not publish the wrapper
            /// as dynamic data.
            /// </summary>
            protected LogicTDispatch(ILogicTDispatchSData staticData, IFatAlgorithmContextProvider contextProvider, ITrajectoryProvider trajectoryProvider)
                : base(staticData, contextProvider)
            {
                mCurrentTargetWrapper = new UnitProviderWrapper();
                // Starts with an empty target, so readers of the target wrapper see no unit until
                // a target pass or an action call sets one.
                SetCurrentTarget(null);
                BuildActions(staticData.ActionLists, mActions);
            }

            #endregion

            #region static ctor

            /// <summary>
            /// Meta-class use case initialization.
            /// </summary>
            static LogicTDispatch()
            {
                // Use-case numbers form one chain across the class hierarchy: each class starts
                // its counter at its parent's value and appends its own cases. If
                // TDispatch.UseCaseNumber is N, mUseCaseMain becomes N + 1 and this class's
                // counter ends at N + 1, which subclasses copy in turn.
                UseCaseNumber = TDispatch.UseCaseNumber;
                mUseCaseMain = ++UseCaseNumber;
            }

            #endregion

            #region Use cases

            /// <summary>
            /// Счётчик вариантов использования.
            /// </summary>
            protected static int UseCaseNumber { get; private set; }

            #endregion

            #region protected methods

            /// <summary>
            /// Creates one action set per AlgorithmID through AlgoFactory with this dispatch's
            /// ContextProvider and appends it, keeping the configured order; items already in the
            /// list stay, and an empty input adds nothing.
            /// </summary>
            protected void BuildActions(IEnumerable<AlgorithmID> staticDataActions, List<ActionSets.TDispatchMacroaction> actions)
            {
                foreach (var act in staticDataActions)
                {
                    actions.Add(AlgoFactory.Instance.Build<ActionSets.TDispatchMacroaction>(act, ContextProvider, false));
                }
            }

            /// <summary>
            /// Same building rule as the overload above, for lists typed as
            /// TDispatchTickMacroaction.
            /// </summary>
            protected void BuildActions(IEnumerable<AlgorithmID> staticDataActions, List<ActionSets.TDispatchTickMacroaction> actions)
            {
                foreach (var act in staticDataActions)
                {
                    actions.Add(AlgoFactory.Instance.Build<ActionSets.TDispatchTickMacroaction>(act, ContextProvider, false));
                }
            }

            #endregion

            #region private methods

            /// <summary>
            /// Получить список доступных данных, зарегестрировав их в указанном коллекторе данных.
            /// </summary>
            /// <param name="registrator">Коллектор данных, который соберёт динамические данные.</param>
            /// <param name="self">Техника поражения, чьи данные регистрируются.</param>
            new private static void RegisterDynamicDatas(IDDataRegistrator registrator, LogicTDispatch self)
            {
                // The target wrapper is published under a fixed id and name; the mask joins the
                // Done, Cancel, Fail and Finish use cases of FatAlgorithm, each as 1 shifted left
                // by its use-case number. With a null self a null provider is passed in place of
                // the wrapper.
                Common.DynamicDataHelper.RegisterDData<IUnitProvider>(registrator, self != null ? self.mCurrentTargetWrapper : null, "359A1F72-22DB-4180-9C71-5CF59CE506BE", "TDispatch Target",
                    (1 << FatAlgorithm.mUseCaseDone) | (1 << FatAlgorithm.mUseCaseCancel) | (1 << FatAlgorithm.mUseCaseFail) | (1 << FatAlgorithm.mUseCaseFinish));
            }

            #endregion

            #region protected methods

            /// <summary>
            /// Per-tick order: the base step moves the body and updates effects and may fail the
            /// dispatch, then each unit yielded by NewTargets gets the action sets, then tick
            /// actions run, and finally CheckDone may end the dispatch.
            /// </summary>
            protected override void Update()
            {
                base.Update();

                // TDispatch.Update calls Failed when the movement is blocked, so the target pass
                // is skipped for an algorithm that is no longer alive.
                if (!IsAlive)
                    return;

                // Отработать действия на каждой цели
                foreach (var target in NewTargets)
                {
                    // Стрелять в юнита
                    InvokeActions(mActions, target);
                }

                // Runs after the target pass, so overrides see this tick's entries and losses
                // already applied; the default does nothing.
                InvokeTickActions();
                // Checked last, after this tick's actions have fired, so a dispatch whose life
                // ends this tick still acts on the units it reached this tick.
                CheckDone();
            }

            protected virtual void InvokeTickActions()
            {
            }

            /// <summary>
            /// Sets the unit as current target once, then invokes each non-null action set in
            /// order. With aliveOnly true, IsAlive is rechecked before every set, so if the
            /// dispatch stops being alive during one set the later sets are skipped; with false
            /// they all run. An empty list leaves the current target unchanged.
            /// </summary>
            protected void InvokeActions<T>(List<T> actions, IUnitImpl unit, bool aliveOnly = true)
                where T : ActionSet<Action>
            {
                int count = actions.Count;

                if (count > 0)
                {
                    SetCurrentTarget(unit);

                    for (int i = 0; i < count; i++)
                    {
                        if (!aliveOnly || IsAlive)
                        {
                            if (actions[i] != null)
                                actions[i].InvokeActions();
                        }
                    }
                }
            }

            /// <summary>
            /// Writes into the wrapper published as the "TDispatch Target" dynamic data, so
            /// anything reading that data sees this unit from now on.
            /// </summary>
            protected void SetCurrentTarget(IUnitImpl unit)
            {
                mCurrentTargetWrapper.Unit = unit;
            }

            #endregion

        }

        #endregion

        #region TDispatch
        /// <summary>
        /// Мета класс высчитывающий задумку разработчика.
        /// </summary>
        [Guid("9C3E30DD-CC75-4020-AB38-9D8BD3F97BDA")]
        protected abstract class TDispatch : FatAlgorithm
        {
            #region private fields

            /// <summary>
            /// Конфигурационные данные техники поражения.
            /// </summary>
            protected readonly ITDispatchSData mStaticData;

            /// <summary>
            /// Текущая позиция диспатчера атак.
            /// </summary>
            protected readonly UniversalTargetProviderWrapper mCurrentPosition;

            /// <summary>
            /// Набор объектов, описывающих один вызов диспатчера атак.
            /// </summary>
            private DispatchObjectSet mDispatchFxObjectSet;

            /// <summary>
            /// Траектория полёта.
            /// </summary>
            private Trajectory mTrajectory;

            /// <summary>
            /// Управляется ли LifeTime траекторией
            /// </summary>
            protected bool mLiveByTrajectory;

            /// <summary>
            /// Активные руны.
            /// </summary>
            private readonly IActiveRunes mActiveRunes;

            #endregion

            #region properties

            /// <summary>
            /// Текущая позиция диспатчера атак.
            /// </summary>
            public UniversalTargetProviderWrapper CurrentPosition
            {
                get
                {
                    return mCurrentPosition;
                }
            }

            /// <summary>
            /// Траектория полёта "снаряда".
            /// </summary>
            public Trajectory Trajectory
            {
                get
                {
                    return mTrajectory;
                }
            }

            #endregion

            #region ctor

            /// <summary>
            /// Создать новую технику поражения, основанную на раннем конструировании.
            /// </summary>
            /// <param name="staticData">Конфигурационные данные.</param>
            /// <param name="contextProvider">Контекст алгоритма.</param>
            [MainCtor]
            protected TDispatch(ITDispatchSData staticData, IFatAlgorithmContextProvider contextProvider)
                : this(staticData, contextProvider, null)
            {
                RegisterDynamicDatas(Context, this);
            }

            /// <summary>
            /// Handle of the material body in the world movement system; it stays Invalid unless
            /// the static data marks the dispatch as material, and every movement step in Update is
            /// gated on it.
            /// </summary>
            private ID<IMovementUser> mMovementUserId = ID<IMovementUser>.Invalid;
            /// <summary>
            /// Last position returned by the movement system; after a blocked move it becomes the
            /// reported final position.
            /// </summary>
            private Vector mLastPosition = Vector.Zero;

            /// <summary>
            /// Stores the static data, the active runes from the dynamic data context and an empty
            /// position wrapper; the trajectory is not known yet and is attached in LateConstruct.
            /// </summary>
            protected TDispatch(ITDispatchSData staticData, IFatAlgorithmContextProvider contextProvider, ITrajectoryProvider trajectoryProvider)
                : base(staticData, contextProvider)
            {
                mStaticData = staticData;
                mActiveRunes = contextProvider.DDataContext.Runes;
                mCurrentPosition = new UniversalTargetProviderWrapper();
            }

            #endregion

            #region static ctor

            /// <summary>
            /// Static initializer.
            /// </summary>
            static TDispatch()
            {
                // No own use cases: the counter is the FatAlgorithm value unchanged, so the first
                // case LogicTDispatch appends is FatAlgorithm.UseCaseNumber + 1.
                UseCaseNumber = FatAlgorithm.UseCaseNumber;
            }

            #endregion

            #region Use cases

            /// <summary>
            /// Use case: nothing specific.
            /// </summary>
            protected static int UseCaseNumber { get; private set; }

            #endregion

            #region protected methods

            /// <summary>
            /// Hands life time control to the trajectory only when a trajectory exists and
            /// mLiveByTrajectory is set; derived constructors set the flag, so it is already in
            /// place when LateConstruct calls this.
            /// </summary>
            protected void InitLifeTimeByTrajectory()
            {
                if (mTrajectory != null && mLiveByTrajectory)
                {
                    mLifeTimeProvider.Init(mTrajectory.LifeTimeProvider);
                }
            }

            private static void RegisterDynamicDatas(IDDataRegistrator registrator, TDispatch self)
            {
                // Publishes the position wrapper itself, so later SetTrajectory and SetTarget
                // calls on it are seen by every reader of this data.
                Common.DynamicDataHelper.RegisterDData<IUniversalTargetProvider>(registrator, self != null ? self.CurrentPosition : null, "56586D51-3944-4B9A-9752-8CC09B9B9FE7", "TDispatch Current Position");
            }

            /// <summary>
            /// Resolves the trajectory by TrajectoryProviderId from dynamic data; the movement step
            /// in Update and IsLifeComplete with mLiveByTrajectory set read mTrajectory, so they
            /// depend on this having run. After SetTrajectory the wrapper reports positions along
            /// the trajectory.
            /// </summary>
            [LateCtor(typeof(ITrajectoryProvider))]
            public override void LateConstruct(IFatAlgorithmContextProvider contextProvider)
            {
                base.LateConstruct(contextProvider);

                var movementProvider = contextProvider.DDataContext.GetDData<ITrajectoryProvider>(mStaticData.TrajectoryProviderId);

                mTrajectory = movementProvider.Trajectory;
                mCurrentPosition.SetTrajectory(mTrajectory);
                // Only material dispatches become movement users: they are registered with the
                // caster's team id, the value 0.5f and the trajectory's current position, and that
                // same position seeds mLastPosition.
                if (mStaticData.IsMaterial)
                {
                    mLastPosition = mTrajectory.Position;
                    mMovementUserId = Context.World.Movement.AddUser(Context.Caster.Unit.Role.TeamId, 0.5f, mTrajectory.Position);
                }
                // Called last so the life time provider is tied to the trajectory just attached.
                InitLifeTimeByTrajectory();
            }

            /// <summary>
            /// Effects are built only when a trajectory exists and at least one dispatch effect
            /// action is configured; otherwise mDispatchFxObjectSet stays null and both Update and
            /// OnFailCancelDone skip it.
            /// </summary>
            protected override void Setup()
            {
                base.Setup();

                if (mTrajectory != null &&
                    mStaticData.DispatchFxActions != null &&
                    mStaticData.DispatchFxActions.Count > 0)
                {
                    mDispatchFxObjectSet = new DispatchObjectSet(Context.Caster.Unit, Context.Root().Owner.Name, Context.World, mTrajectory, mStaticData.DispatchFxActions, mActiveRunes);
                    mDispatchFxObjectSet.Setup();
                }
            }

            /// <summary>
            /// Moves the material body first, then updates effects only if the dispatch is still
            /// alive.
            /// </summary>
            protected override void Update()
            {
                // Перемещаем по движению
                if (mMovementUserId.IsValid)
                {
                    // Просим на это движение
                    bool stop = false;
                    // Asks the movement system to move the body to the trajectory's current point
                    // without sliding; the return value is where the body actually ended up, and
                    // stop reports that it was blocked.
                    mLastPosition = Context.World.Movement.MoveNoSlide(mMovementUserId, mTrajectory.Position, out stop);

                    if (stop)
                    {
                        // On a blocked move the wrapper is switched from the trajectory to a fixed
                        // point at the stopped position, facing along the trajectory tangent, so
                        // readers of Current Position see where the body stopped.
                        mCurrentPosition.SetTarget(UniversalTarget.CreatePositionDirection(mLastPosition, mTrajectory.Tangent));
                        // Failed ends the dispatch, and the return skips the effect update for
                        // this tick.
                        Failed();
                        return;
                    }
                }

                // Also covers dispatches ended earlier through other paths, whether material or
                // not.
                if (!IsAlive)
                    return;

                // Обновляем объекты, связанные с радиусным оружием, если такие имеются.
                if (mDispatchFxObjectSet != null) // Проверяем на существование конфигурационных данных по радиусному оружию.
                {
                    mDispatchFxObjectSet.Update();
                }
            }

            public override bool IsLifeComplete
            {
                get
                {
                    // The trajectory ends life only for classes that set mLiveByTrajectory; the
                    // others rely on the base life time alone.
                    return base.IsLifeComplete || (mLiveByTrajectory && mTrajectory.IsComplete);
                }
            }

            /// <summary>
            /// Calls Done and returns true once life is complete, so a caller can stop further work
            /// this tick.
            /// </summary>
            protected virtual bool CheckDone()
            {
                if (IsLifeComplete)
                {
                    Done();
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Releases what Setup and LateConstruct acquired on every end path: effects are
            /// destroyed and the field cleared, and the movement user is removed, before the base
            /// cleanup runs.
            /// </summary>
            protected override void OnFailCancelDone(bool done)
            {
                if (mDispatchFxObjectSet != null)
                {
                    mDispatchFxObjectSet.Destroy();
                    mDispatchFxObjectSet = null;
                }

                if (mMovementUserId.IsValid)
                {
                    Context.World.Movement.RemoveUser(mMovementUserId);
                }

                base.OnFailCancelDone(done);
            }

            #endregion
        }
        #endregion

        #region VisualTDispatch

        /// <summary>
        /// Визуальнеая техника добавления визуального эффекта для траектории
        /// </summary>
        [Guid("A81DD9E5-EA81-4B56-91A9-A040FA8FA30F")]
        protected class VisualTDispatch : TDispatch
        {
            #region ctor

            /// <summary>
            /// Создать новую технику поражения, основанную на раннем конструировании.
            /// </summary>
            /// <param name="staticData">Конфигурационные данные.</param>
            /// <param name="contextProvider">Контекст алгоритма.</param>
            [MainCtor]
            public VisualTDispatch(ITDispatchSData staticData, IFatAlgorithmContextProvider contextProvider)
                : base(staticData, contextProvider)
            {
                // Set in the constructor so it is in place before LateConstruct ties the life time
                // to the trajectory.
                mLiveByTrajectory = true;
            }
            #endregion

            #region protected methods

            /// <summary>
            /// No target pass: each tick only moves the body and updates effects, then ends once
            /// the life time or the trajectory completes.
            /// </summary>
            protected override void Update()
            {
                base.Update();
                
                CheckDone();
            }

            #endregion
        }
        #endregion

        #region TDispatches
        /// <summary>
        /// Коллекция реальных техник поражения
        /// </summary>
        protected partial class TDispatches
        {

            #region SkillShotTDispatch

            /// <summary>
            /// Техника поражения с разбросом для описываемой разработчиком траектории.
            /// </summary>
            [Guid("6FA2F1BE-1B25-401B-A058-07936E221E15")]
            [DebuggerDisplay("Name = {Name}")]
            public class SkillShotTDispatch : MultiTargetTDispatch
            {
                #region ctor
                /// <summary>
                /// Создать новую технику поражения, основанную на раннем конструировании.
                /// </summary>
                /// <param name="staticData">Конфигурационные данные.</param>
                /// <param name="contextProvider">Контекст алгоритма.</param>
                [MainCtor]
                public SkillShotTDispatch(ISkillShotTDispatchSData staticData, IFatAlgorithmContextProvider contextProvider)
                    : base(staticData, contextProvider)
                {
                    // Life follows the trajectory, and the life time provider is also published as
                    // dynamic data for other algorithms to read.
                    mLiveByTrajectory = true;
                    RegisterDynamicDatas(Context, this);
                }
                #endregion

                #region static ctor

                /// <summary>
                /// Static initializer.
                /// </summary>
                static SkillShotTDispatch()
                {
                    // Adds no use cases; the counter is copied from MultiTargetTDispatch and
                    // hidden with new so that subclasses continue from the right value.
                    UseCaseNumber = MultiTargetTDispatch.UseCaseNumber;
                }

                #endregion

                #region Use cases

                /// <summary>
                /// Use case: nothing specific.
                /// </summary>
                protected static new int UseCaseNumber { get; private set; }

                #endregion

                #region private methods

                private static void RegisterDynamicDatas(IDDataRegistrator registrator, SkillShotTDispatch self)
                {
                    // Publishes mLifeTimeProvider under this class's own id and name; a null self
                    // passes a null provider.
                    Common.DynamicDataHelper.RegisterDData<ILifeTimeProvider>(registrator, self != null ? self.mLifeTimeProvider : null, "F00E6806-8A77-4254-B6F4-AF4A7260D5D4", "TDispatch Life Time");
                }

                #endregion
            }
            #endregion

            #region TargetChaseTDispatch

            /// <summary>
            /// Техника инициализации траектории сразу двух или трех юнитов определённой командой
            /// </summary>
            [Guid("F8D73A89-51B1-4E6F-8E6B-4082BA406BD1")]
            [DebuggerDisplay("Name = {Name}")]
            public class TargetChaseTDispatch : FixedTargetTDispatch
            {
                #region ctor
                /// <summary>
                /// Создать новую технику поражения, основанную на раннем конструировании.
                /// </summary>
                /// <param name="staticData">Конфигурационные данные.</param>
                /// <param name="contextProvider">Контекст алгоритма.</param>
                [MainCtor]
                public TargetChaseTDispatch(ITargetChaseTDispatchSData staticData, IFatAlgorithmContextProvider contextProvider)
                    : base(staticData, contextProvider)
                {
                    // Same life rule as SkillShotTDispatch: the trajectory ends the dispatch, and
                    // the life time provider is published.
                    mLiveByTrajectory = true;
                    RegisterDynamicDatas(Context, this);
                }
                #endregion

                #region static ctor

                /// <summary>
                /// Static initializer.
                /// </summary>
                static TargetChaseTDispatch()
                {
                    // Adds no use cases; continues from the FixedTargetTDispatch counter.
                    UseCaseNumber = FixedTargetTDispatch.UseCaseNumber;
                }

                #endregion

                #region Use cases

                /// <summary>
                /// Use case: nothing specific.
                /// </summary>
                protected static new int UseCaseNumber { get; private set; }

                #endregion

                #region private methods

                private static void RegisterDynamicDatas(IDDataRegistrator registrator, TargetChaseTDispatch self)
                {
                    // Same registration as SkillShotTDispatch, under a different id.
                    Common.DynamicDataHelper.RegisterDData<ILifeTimeProvider>(registrator, self != null ? self.mLifeTimeProvider : null, "BC57959F-0FCB-4E74-874E-ED13D6FA3B9A", "TDispatch Life Time");
                }

                #endregion
            }
            #endregion

            #region MultiTargetTDispatch

            /// <summary>
            /// Мета-класс для логических техник поражения с разбросом.
            /// </summary>
            public abstract partial class MultiTargetTDispatch : LogicTDispatch
            {

                #region structs
                /// <summary>
                /// Identity of a tracked unit: two keys are equal when both id and generation
                /// match. The unit reference is carried for later use but ignored in equality, so a
                /// unit whose id comes back with a new generation counts as a different target.
                /// </summary>
                private struct TargetKey : IEquatable<TargetKey>
                {
                    private readonly ID<IEntity> mUnitId;
                    private readonly int mGeneration;
                    private readonly IUnitImpl mUnit;

                    public TargetKey(IUnitImpl unit)
                    {
                        // Id and generation are captured when the key is made; a later change on
                        // the unit object does not alter an existing key.
                        mUnitId = unit.Id;
                        mGeneration = unit.TrustedUnitParams.UnitGeneration;
                        mUnit = unit;
                    }

                    public IUnitImpl Unit { get { return mUnit; } }

                    public override int GetHashCode()
                    {
                        // XOR of the id hash and the generation; equal keys give equal hashes,
                        // which the hash-based lookups of current and previous targets need.
                        return mUnitId.GetHashCode() ^ mGeneration;
                    }

                    public bool Equals(TargetKey other)
                    {
                        return mUnitId == other.mUnitId && mGeneration == other.mGeneration;
                    }
                }

                /// <summary>
                /// Per-target record; LastSeenTickId is the last tick in which the unit still
                /// passed the selection, and a stale value marks the unit as lost.
                /// </summary>
                private class TargetInfo
                {
                    public TargetInfo(ID<LogicTick> tickId)
                    {
                        LastSeenTickId = tickId;
                    }

                    public ID<LogicTick> LastSeenTickId { get; set; }
                }

                /// <summary>
                /// Candidate for this pass together with a sort key; lower keys come first when the
                /// candidates are sorted.
                /// </summary>
                private struct NewTargetInfo : IComparable<NewTargetInfo>
                {
                    private readonly IUnitImpl mUnit;
                    private readonly float mPriority;

                    /// <summary>
                    /// Without distance sorting the key is just the predicate index, so units
                    /// matching earlier predicates come first.
                    /// </summary>
                    public NewTargetInfo(IUnitImpl unit, int predicatePriority)
                    {
                        mUnit = unit;
                        mPriority = predicatePriority;
                    }

                    public NewTargetInfo(IUnitImpl unit, int predicatePriority, float distance, DistanceSortType distSortType)
                    {
                        mUnit = unit;
                        // Distance is scaled so that it only orders units within one predicate
                        // index while it stays below 1, that is for distances under 100000.
                        // Example: predicate 0 at distance 300 gives 0.003 and predicate 1 at
                        // distance 10 gives 1.0001, so the first still sorts ahead.
                        distance *= 1e-5f;
                        switch (distSortType)
                        {
                            case DistanceSortType.Nearest: mPriority = distance; break;
                            // Farthest inverts the scaled distance: 300 gives 0.997 and 50 gives
                            // 0.9995, so the farther unit sorts first.
                            case DistanceSortType.Farthest: mPriority = 1 - distance; break;
                            // An unknown sort type logs an error and falls back to ordering by
                            // predicate index alone.
                            default:
                                mPriority = 0;
                                Log.e("Incorrect DistanceSortType {0}", distSortType);
                                break;

                        }
                        mPriority += predicatePriority;
                    }

                    int IComparable<NewTargetInfo>.CompareTo(NewTargetInfo other)
                    {
                        // Ascending order by the combined key; List.Sort uses this through
                        // IComparable.
                        return mPriority.CompareTo(other.mPriority);
                    }

                    public IUnitImpl Unit { get { return mUnit; } }
                }

                #endregion

                #region protected members

                /// <summary>
                /// Перечисление юнитов, в которые должен стрелять диспатч.
                /// </summary>
                protected override IEnumerable<IUnitImpl> NewTargets
                {
                    // Iterator: the body runs only while the caller enumerates it, so all
                    // bookkeeping happens inside Update's foreach. Each pass collects units that
                    // pass a predicate, refreshes known targets, reports targets not seen this
                    // tick as lost, and then yields only new units, up to the remaining budget. A
                    // unit that stays selected is yielded once, when it enters.
                    get
                    {
                        var curTickId = Context.World.TickId;
                        // The dispatch's current position, read once per pass and used for
                        // distance sorting.
                        Vector curDispPos = CurrentPosition.Target.Position(Context.World);

                        // Выборка
                        foreach (var unit in mGeomPredicate.EnumerateUnits(!mNotIgnoreUnaffectable))
                        {
                            // Unaffectable units are skipped unless mNotIgnoreUnaffectable allows
                            // them; the same flag also goes to the enumeration above.
                            if (unit.UnitParams.Unaffectable && !mNotIgnoreUnaffectable)
                                continue;

                            // Units in the sky are never selected.
                            if (unit.UnitParams.InTheSky)
                                continue;

                            // The unit goes into the published target wrapper before the
                            // predicates are evaluated.
                            SetCurrentTarget(unit);

                            // Index of the first predicate that holds; it becomes the unit's
                            // priority, and -1 means no predicate holds and the unit is not
                            // selected this tick.
                            var predicateId = FirstSuccessfulPredicate();

                            if (predicateId < 0)
                                continue;

                            var key = new TargetKey(unit);
                            TargetInfo tInfo;

                            // Already a current target: only mark it as seen this tick so it is
                            // not treated as lost, and do not yield it again.
                            if (mCurTargets.TryGetValue(key, out tInfo))
                            {
                                tInfo.LastSeenTickId = curTickId;
                                continue;
                            }


                            // A unit lost earlier is not picked again unless re-entering is
                            // allowed.
                            if (!mUseReEnterTargets && mPrevTargets.Contains(key))
                                continue;

                            NewTargetInfo newTarget;
                            if (mTargetsDistanceSort == DistanceSortType.Ignore)
                            {
                                newTarget = new NewTargetInfo(unit, predicateId);
                            }
                            else
                            {
                                // Distance is measured from the dispatch's current position.
                                var distance = Vector.Distance(curDispPos, unit.Position);
                                newTarget = new NewTargetInfo(unit, predicateId, distance, mTargetsDistanceSort);
                            }
                            // Candidates are collected first so they can be sorted and capped
                            // before any of them is yielded.
                            mTargetsToAdd.Add(newTarget);
                        }


                        // ищем юнитов, которые пропали из выборки
                        foreach (var target in mCurTargets)
                        {
                            // A tracked target not refreshed in this pass no longer passes the
                            // selection; removals go to a separate list because the dictionary
                            // cannot change while it is being enumerated.
                            if (target.Value.LastSeenTickId != curTickId)
                                mTargetsToRemove.Add(target.Key);
                        }

                        // Стреляем - кончили стрелять
                        for (int i = 0; i < mTargetsToRemove.Count; i++)
                        {
                            var targetKey = mTargetsToRemove[i];
                            var unit = targetKey.Unit;
                            // The lost unit is made current before OnTargetLost, so handlers
                            // reading the target wrapper see the unit being lost.
                            SetCurrentTarget(unit);
                            OnTargetLost(unit);
                            mCurTargets.Remove(targetKey);
                            // Lost keys are remembered so that the re-entry check can refuse them
                            // later.
                            if (mPrevTargets != null)
                                mPrevTargets.Add(targetKey);
                        }

                        // Lost targets are fully handled before any new target is yielded in the
                        // same pass.
                        mTargetsToRemove.Clear();

                        // Arrange 
                        if (mArrangeTargets)
                            mTargetsToAdd.Sort();

                        // выбираем первые свободные
                        int newTargetsCount;
                        // -1 means no limit; otherwise mMaxUnitsCount is a budget spent over the
                        // whole life of the dispatch. Example: a budget of 3 with 5 candidates
                        // yields 3 and leaves 0; a budget of 2 with 1 candidate yields 1 and
                        // leaves 1.
                        if (mMaxUnitsCount != -1)
                        {
                            newTargetsCount = Math.Min(mTargetsToAdd.Count, mMaxUnitsCount);
                            mMaxUnitsCount -= newTargetsCount;
                        }
                        else
                            newTargetsCount = mTargetsToAdd.Count;

                        // Стреляем - начали стрелять
                        for (int i = 0; i < newTargetsCount; i++)
                        {
                            var target = mTargetsToAdd[i].Unit;
                            SetCurrentTarget(target);
                            // The caller runs the action sets on this unit before the iterator
                            // resumes, and only then is the unit recorded as a current target
                            // stamped with this tick.
                            yield return target;
                            mCurTargets.Add(new TargetKey(target), new TargetInfo(curTickId));
                        }

                        // Cleared for the next pass; candidates beyond the budget are dropped for
                        // this tick.
                        mTargetsToAdd.Clear();

                        // An exhausted budget ends the dispatch, after the last yielded unit has
                        // been handled by the caller.
                        if (mMaxUnitsCount == 0)
                            Done();
                    }
                }

                #endregion

                #region private methods

                /// <summary>
                /// Evaluates predicates in list order and stops at the first that holds, so earlier
                /// predicates take priority; an empty list returns -1 and no unit is selected.
                /// </summary>
                private int FirstSuccessfulPredicate()
                {
                    for (int i = 0, n = mPriorityPredicates.Count; i < n; i++)
                    {
                        if (mPriorityPredicates[i].Evaluate())
                            return i;
                    }
                    return -1;
                }

                /// <summary>
                /// Sorting matters only when keys can differ between candidates: more than one
                /// predicate index, or a distance sort.
                /// </summary>
                private bool NeedArrangeTargets()
                {
                    return mPriorityPredicates.Count > 1 || mTargetsDistanceSort != DistanceSortType.Ignore;
                }

                #endregion

            }

            #endregion
        }
        #endregion
        #region TrajectorySource
        /// <summary>
        /// Описатель траектории.
        /// </summary>
        protected abstract partial class TrajectorySource : Common.IDynamicData, ITrajectoryDData
        {
            #region members

            private readonly UniversalTarget mFrom;
            private readonly UniversalTarget mTo;
            private readonly DeltaTime mLifeTime;
            private readonly DeltaTime mStartOffset;

            #endregion

            #region ctor
            /// <summary>
            /// Holds the endpoints, life time and start offset of a trajectory as read-only data
            /// fixed at construction.
            /// </summary>
            protected TrajectorySource(UniversalTarget from, UniversalTarget to, DeltaTime lifeTime, DeltaTime startOffset)
            {
                mFrom = from;
                mTo = to;
                mLifeTime = lifeTime;
                mStartOffset = startOffset;
            }
            #endregion

            #region ITrajectoryDData implementation
            public UniversalTarget From
            {
                get 
                { 
                    return mFrom; 
                }
            }

            public UniversalTarget To
            {
                get 
                { 
                    return mTo; 
                }
            }

            public DeltaTime LifeTime
            {
                get
                {
                    return mLifeTime;
                }
            }
            #endregion
        }
        #endregion

        #region FixedLifeTimeTrajectoryBuilder
        /// <summary>
        /// Построение траектории с фиксированным временем "жизни".
        /// </summary>
        protected class FixedLifeTimeTrajectoryBuilder : TrajectorySource, IDynamicData, IFixedLifeTimeTrajectoryDData
        {
            #region members 
            private readonly EaseCurve mEaseCurve;
            #endregion

            #region ctor
            /// <summary>
            /// Adds the easing mode that FixedLifeTimeTrajectory reads; linear easing is the
            /// default.
            /// </summary>
            public FixedLifeTimeTrajectoryBuilder(UniversalTarget from, UniversalTarget to, DeltaTime lifeTime, DeltaTime startOffset, EaseCurve easeCurve = EaseCurve.Linear)
                : base(from, to, lifeTime, startOffset)
            {
                mEaseCurve = easeCurve;
            }

            /// <summary>
            /// Shorthand with no start offset and linear easing.
            /// </summary>
            public FixedLifeTimeTrajectoryBuilder(UniversalTarget from, UniversalTarget to, DeltaTime lifeTime)
                : this(from, to, lifeTime, DeltaTime.Zero)
            {
            }


            #endregion

            #region IProjectilePathDData implementation
            public EaseCurve EaseCurve
            {
                get 
                { 
                    return mEaseCurve; 
                }
            }
            #endregion
        }
        #endregion

        #region FixedLifeTimeTrajectory
        /// <summary>
        /// Мета класс фиксированной траектории.
        /// </summary>
        [IgnoreAlgorithmAttribute]
        protected abstract class FixedLifeTimeTrajectory : Trajectory
        {
            #region members
            private readonly EaseCurve mEaseCurve;
            #endregion

            #region protected method
            /// <summary>
            /// Takes the easing mode from the data; endpoints and life time are handled by the base
            /// Trajectory.
            /// </summary>
            protected FixedLifeTimeTrajectory(IFixedLifeTimeTrajectoryDData trajectoryDData, IServerWorldProvider worldDData)
                : base(trajectoryDData, worldDData)
            {
                this.mEaseCurve = trajectoryDData.EaseCurve;
            }

            /// <summary>
            /// Copy constructor used by Clone in derived classes; the copy keeps the same easing
            /// mode.
            /// </summary>
            protected FixedLifeTimeTrajectory(FixedLifeTimeTrajectory from)
                : base(from)
            {
                this.mEaseCurve = from.mEaseCurve;
            }
            #endregion
            #region properties
            /// <summary>
            /// Positions come from progress mapped through TrajectoryImpl: the current tick start
            /// here, the tick end for PositionTickEnd, 0 for the start and 1 for the end.
            /// </summary>
            public override Geom2d.Vector Position
            {
                get
                {
                    return Approximate(CurProgress);
                }
            }

            public override Geom2d.Vector PositionTickEnd
            {
                get
                {
                    return Approximate(CurProgressTickEnd);
                }
            }

            public override Geom2d.Vector StartPosition
            {
                get
                {
                    return Approximate(0);
                }
            }

            public override Geom2d.Vector EndPosition
            {
                get
                {
                    return Approximate(1);
                }
            }

            /// <summary>
            /// Progress at tick start; CurProgressTickEnd gives the value at tick end, so one tick
            /// covers the span between the two.
            /// </summary>
            public override float CurProgress
            {
                get
                {
                    return GetProgress(mWorld.TickStart);
                }
            }

            public override float CurProgressTickEnd
            {
                get
                {
                    return GetProgress(mWorld.TickEnd);
                }
            }

            private Geom2d.Vector Approximate(float progress)
            {
                return TrajectoryImpl.Position(mWorld, progress);
            }

            /// <summary>
            /// Raw progress of the life time provider at the given time, before easing and
            /// clamping.
            /// </summary>
            private float Linear(Time time)
            {
                return mLifeTimeProvider.Progress(time);
            }

            /// <summary>
            /// Maps a time to eased progress in [0, 1]. Zero life time jumps straight to 1 and
            /// infinite life time stays at 0, both before easing applies, so Begin with zero life
            /// time still gives 1. Begin pins the point to the start, End to the end, and Reversed
            /// runs backwards: a linear value of 0.25 becomes 0.75.
            /// </summary>
            private float GetProgress(Time time)
            {
                if (LifeTime == DeltaTime.Zero)
                {
                    return 1;
                }

                if (LifeTime == DeltaTime.Infinity)
                {
                    return 0;
                }

                float progress = 0.0f;
                switch (mEaseCurve)
                {
                    case EaseCurve.Begin:
                        {
                            progress = 0.0f;
                            break;
                        }
                    case EaseCurve.End:
                        {
                            progress = 1.0f;
                            break;
                        }
                    case EaseCurve.Reversed:
                        {
                            progress = 1.0f - Linear(time);
                            break;
                        }
                    case EaseCurve.Linear:
                    default:
                        {
                            progress = Linear(time);
                            break;
                        }
                }
                // Clamp: a raw value of 1.2 gives 1 and -0.1 gives 0, so positions stay between
                // the path ends.
                return progress < 0 ? 0 : (progress > 1 ? 1 : progress);

            }

            /// <summary>
            /// Direction from a central difference 0.01 of progress on either side of the current
            /// point; the vector is not normalized, so its length depends on how far the path moves
            /// over that span.
            /// </summary>
            public override Vector Tangent
            {
                get 
                {
                    var prev = Approximate(CurProgress - 0.01f);
                    var curr = Approximate(CurProgress + 0.01f);
                    var tangent =  curr - prev;
                    return tangent;
                }
            }
            #endregion
        }
        #endregion

        #region LineTrajectory
        /// <summary>
        /// Линейная фиксированная траектория
        /// </summary>
        [IgnoreAlgorithmAttribute]
        protected class LineTrajectory : FixedLifeTimeTrajectory
        {
            #region members
            /// <summary>
            /// Fully qualified because inside Trusted the name LineTrajectory refers to this nested
            /// class; the field holds the shared straight path between From and To.
            /// </summary>
            private readonly Shared.Battle.LineTrajectory mTrajectory;
            #endregion

            #region ctor
            public LineTrajectory(IFixedLifeTimeTrajectoryDData trajectoryDData, IServerWorldProvider worldProvider)
                : base(trajectoryDData, worldProvider)
            {
                mTrajectory = new Shared.Battle.LineTrajectory(trajectoryDData.From, trajectoryDData.To);
            }

            public LineTrajectory(LineTrajectory from)
                : base(from)
            {
                // Uses the inner path's Clone, so the copy does not hold the source's path object.
                mTrajectory = from.mTrajectory.Clone();
            }

            #endregion

            #region ProjectilePath
            protected override ITrajectory TrajectoryImpl
            {
                get 
                { 
                    return mTrajectory;
                }
            }

            /// <summary>
            /// Copies through the copy constructor; the result has the runtime type LineTrajectory.
            /// </summary>
            public override Trajectory Clone()
            {
                return new LineTrajectory(this);
            }
            #endregion
        }
        #endregion

        #region PointTrajectory
        /// <summary>
        /// Точечная (мгновенная) траектория.
        /// </summary>
        [IgnoreAlgorithmAttribute]
        protected class PointTrajectory : FixedLifeTimeTrajectory
        {
            #region members
            private readonly Shared.Battle.LineTrajectory mTrajectory;
            #endregion

            #region ctor
            public PointTrajectory(IFixedLifeTimeTrajectoryDData trajectoryDData, IServerWorldProvider worldProvider)
                : base(trajectoryDData, worldProvider)
            {
                // Same inner straight path as LineTrajectory, kept for TrajectoryImpl and the
                // tangent.
                mTrajectory = new Shared.Battle.LineTrajectory(trajectoryDData.From, trajectoryDData.To);
            }

            public PointTrajectory(PointTrajectory from)
                : base(from)
            {
                mTrajectory = from.mTrajectory.Clone();
            }

            #endregion

            #region UniversalTrajectory implementation
            protected override ITrajectory TrajectoryImpl
            {
                get 
                { 
                    return mTrajectory;
                }
            }

            /// <summary>
            /// From reports the destination, so code reading From sees the same point as To; the
            /// inner path still keeps the original From and To.
            /// </summary>
            public override UniversalTarget From
            {
                get 
                { 
                    return To;
                }
            }

            /// <summary>
            /// Position is always the destination, whatever the progress or time, so the point is
            /// reached at once; PositionTickEnd returns the same value.
            /// </summary>
            public override Geom2d.Vector Position
            {
                get 
                {
                    return mTrajectory.To.Position(mWorld);
                }
            }

            public override Geom2d.Vector PositionTickEnd
            {
                get
                {
                    return Position;
                }
            }

            /// <summary>
            /// Direction of the original From-to-To segment, not normalized, so effects still get a
            /// heading even though From reports the destination.
            /// </summary>
            public override Geom2d.Vector Tangent
            {
                get 
                {
                    return mTrajectory.To.Position(mWorld) - mTrajectory.From.Position(mWorld);
                }
            }

            /// <summary>
            /// Copies through the copy constructor, keeping the runtime type PointTrajectory.
            /// </summary>
            public override Trajectory Clone()
            {
                return new PointTrajectory(this);
            }
            #endregion
        }
        #endregion

        #region MoveToTargetTrajectoryBuilder
        /// <summary>
        /// Построитель траектории управляемой другим движением снаряда.
        /// </summary>
        protected class MoveToTargetTrajectoryBuilder : TrajectorySource, IDynamicData, IMoveToTargetTrajectoryDData
        {
            #region members    
            /// <summary>
            /// Motion parameters for MoveToTargetTrajectory: distance cap, initial speed and
            /// acceleration.
            /// </summary>
            private readonly float mMaxDistance;
            private readonly float mVelocity;
            private readonly float mAcceleration;
            #endregion
            #region ctor
            public MoveToTargetTrajectoryBuilder(UniversalTarget from, UniversalTarget to, DeltaTime lifeTime, DeltaTime startOffset,
                float maxDistance, float velocity, float acceleration)
                : base(from, to, lifeTime, startOffset)
            {
                mMaxDistance = maxDistance;
                mVelocity = velocity;
                mAcceleration = acceleration;
            }
            #endregion
            #region ILinearProgressiveTrajectoryDData implementation
            public float MaxDistance
            {
                get
                {
                    return mMaxDistance;
                }
            }



            public float Velocity
            {
                get
                {
                    return mVelocity;
                }
            }

            public float Acceleration
            {
                get
                {
                    return mAcceleration;
                }
            }
            #endregion
        }
        #endregion

        #region ProgressiveTrajectory
        /// <summary>
        /// Пргоресивная траектория (W2)
        /// </summary>
        [IgnoreAlgorithmAttribute]
        protected class MoveToTargetTrajectory : Trajectory
        {
            #region protected fields
            /// <summary>
            /// Inner straight path exposed as TrajectoryImpl; the motion itself is integrated in
            /// Update and CalcPosition, not read from this path.
            /// </summary>
            private readonly Shared.Battle.LineTrajectory mTrajectory;

            private readonly float mMaxDistance;
            private readonly float mVelocity;
            private readonly float mAcceleration;

            /// <summary>
            /// Until the life time provider reports started, the start point follows From each
            /// tick.
            /// </summary>
            private bool mIsStarted;
            private bool mIsComplete;
            /// <summary>
            /// Speed at the current age; starts at mVelocity and grows by Acceleration times the
            /// elapsed seconds.
            /// </summary>
            private float mCurrVelocity;
            /// <summary>
            /// Tick stamp of the last Update; Update recomputes only when it differs from the tick
            /// start, so repeated reads within a tick reuse the cached values.
            /// </summary>
            private Time mUpdateTime = Time.SecondInPast;

            private Vector mStartPos = Vector.Zero;
            private Vector mEndPos = Vector.Zero;
            private Vector mPosition = Vector.Zero;
            /// <summary>
            /// Look-ahead position for the end of the tick, advanced separately with its own
            /// counter mDistanceTickEnd.
            /// </summary>
            private Vector mPositionTickEnd = Vector.Zero;
            /// <summary>
            /// Last non-zero heading towards the end point; the x axis until the first one is
            /// computed.
            /// </summary>
            private Vector mTangent = Vector.Abscissa;
            /// <summary>
            /// Path length travelled so far, compared against MaxDistance.
            /// </summary>
            private float mDistance;
            private float mDistanceTickEnd;
            /// <summary>
            /// Age at the previous Update; the difference gives the step length in seconds.
            /// </summary>
            private DeltaTime mLastAge = DeltaTime.Zero;
            #endregion

            #region ctor
            /// <summary>
            /// Copies the motion parameters and builds the inner straight path between From and To;
            /// the position state stays at its initial values until the first Update.
            /// </summary>
            public MoveToTargetTrajectory(IMoveToTargetTrajectoryDData trajectoryDData, IServerWorldProvider worldDData)
                : base(trajectoryDData, worldDData)
            {
                mMaxDistance = trajectoryDData.MaxDistance;
                mVelocity = trajectoryDData.Velocity;
                mAcceleration = trajectoryDData.Acceleration;
                mCurrVelocity = mVelocity;

                mTrajectory = new Shared.Battle.LineTrajectory(trajectoryDData.From, trajectoryDData.To);
            }

            /// <summary>
            /// Copies the parameters and clones the inner path; position, travelled distance and
            /// the started and complete flags are not copied, so the clone starts from its initial
            /// motion state with the initial speed.
            /// </summary>
            public MoveToTargetTrajectory(MoveToTargetTrajectory from)
                : base(from)
            {
                mMaxDistance = from.MaxDistance;
                mVelocity = from.Velocity;
                mAcceleration = from.Acceleration;
                mCurrVelocity = mVelocity;

                mTrajectory = from.mTrajectory.Clone();
            }
            #endregion

            #region ProjectilePath overrides
            protected override ITrajectory TrajectoryImpl
            {
                get 
                {
                    return mTrajectory;
                }
            }

            /// <summary>
            /// Every position, tangent and completion getter calls Update first, so whichever is
            /// read first in a tick computes the state and the others reuse it.
            /// </summary>
            public override Geom2d.Vector Position
            {
                get 
                {
                    Update();
                    return mPosition;
                }
            }

            public override Geom2d.Vector PositionTickEnd
            {
                get
                {
                    Update();
                    return mPositionTickEnd;
                }
            }

            public override Geom2d.Vector StartPosition
            {
                get
                {
                    Update();
                    return mStartPos;
                }
            }

            public override Geom2d.Vector EndPosition
            {
                get
                {
                    Update();
                    return mEndPos;
                }
            }

            public override Geom2d.Vector Tangent
            {
                get 
                {
                    Update();
                    return mTangent;
                }
            }

            public override bool IsComplete
            {
                get
                {
                    Update();
                    // Complete when the life time runs out or the motion has reached the end point
                    // or the distance cap.
                    return this.mLifeTimeProvider.IsComplete || mIsComplete;
                }
            }

            /// <summary>
            /// Both progress values are 0: this trajectory has no time-based progress, and its
            /// positions come from the integration instead.
            /// </summary>
            public override float CurProgress
            {
                get
                {
                    // Нет ограниченного по времени прогрессс
                    return 0; 
                }
            }
            public override float CurProgressTickEnd
            {
                get
                {
                    // Нет ограниченного по времени прогрессс
                    return 0;
                }
            }

            public override Trajectory Clone()
            {
                return new MoveToTargetTrajectory(this);
            }
            #endregion

            #region ILinearProgressiveTrajectoryDData implementation
            public float MaxDistance
            {
                get
                {
                    return mMaxDistance;
                }
            }

            public float Velocity
            {
                get
                {
                    return mVelocity;
                }
            }

            public float Acceleration
            {
                get
                {
                    return mAcceleration;
                }
            }
            #endregion

            #region protected methods
            private void Update()
            {
                // Once complete the state is frozen; otherwise it is computed at most once per
                // tick.
                if (mIsComplete || mUpdateTime == mWorld.TickStart)
                    return;

                mUpdateTime = mWorld.TickStart;
                
                // Before the start the body sits at From's current position, and both the position
                // and the look-ahead are reset to it; mIsStarted latches once the life time
                // provider reports started.
                if (!mIsStarted)
                {
                    mStartPos = From.Position(mWorld);
                    mPosition = mStartPos;
                    mPositionTickEnd = mPosition;
                    mIsStarted = mLifeTimeProvider.IsStarted;
                }

                if (!mIsComplete)
                {
                    // The end point is re-read every tick, so a moving To target is chased.
                    mEndPos = To.Position(mWorld);
                    var tangent = mEndPos - mPosition;
                    // A near-zero vector, when the body sits on the end point, gives no direction,
                    // so the previous heading is kept.
                    if (!tangent.NearZero())
                        mTangent = tangent;
                }

                DeltaTime age = mLifeTimeProvider.Age;

                // Seconds since the previous Update, taken from the life time provider's age; a
                // negative delta skips movement for this tick.
                float deltaSec = (float)(age - mLastAge).Seconds;
                mLastAge = age;
                if (deltaSec >= 0)
                {
                    // Advances with the current speed first and only then raises the speed by
                    // Acceleration times the step, which keeps consecutive steps consistent with
                    // the formula in GetOffset.
                    mIsComplete = CalcPosition(ref mPosition, deltaSec, ref mDistance);
                    mCurrVelocity += Acceleration * deltaSec;
                    if (mIsComplete)
                    {
                        // On completion the look-ahead collapses onto the final position.
                        mPositionTickEnd = mPosition;
                    }
                    else
                    {
                        // Otherwise the look-ahead advances from its own previous value by the
                        // time left to the tick end, using the already raised speed.
                        DeltaTime ageEnd = mLifeTimeProvider.AgeToEndTick;
                        float deltaSecTickEnd = (float)(ageEnd - age).Seconds;
                        CalcPosition(ref mPositionTickEnd, deltaSecTickEnd, ref mDistanceTickEnd);
                    }
                }

                if (!mIsComplete)
                {
                    // The life time provider can also end the motion before the end point or the
                    // cap is reached.
                    mIsComplete = mLifeTimeProvider.IsComplete;
                }
            }

            /// <summary>
            /// Moves pos towards mEndPos by the step length for dt seconds and adds the travelled
            /// length to distance; returns true when the end point or MaxDistance is reached.
            /// </summary>
            private bool CalcPosition(ref Vector pos, float dt, ref float distance)
            {
                bool isComplete = false;

                Vector vectorToEnd = mEndPos - pos;

                // Already at the end: snap to it and report complete without adding distance.
                if (vectorToEnd.NearZero())
                {
                    pos = mEndPos;
                    return true;
                }

                float distToEnd = vectorToEnd.Magnitude();

                Vector dirToEnd = vectorToEnd.Normalized();
                var offsetValue = GetOffset(dt);

                // The 1e-5 tolerance treats a step that falls just short as arrival. Example: with
                // 2.5 left to the end and a step of 3, pos snaps to the end and distance grows by
                // 2.5.
                isComplete = distToEnd <= offsetValue + 1e-5f;
                if (isComplete)
                {
                    pos = mEndPos;
                    distance += distToEnd;
                }

                if (!isComplete)
                {
                    // The cap is checked only when the end is not reached in this step. Example:
                    // MaxDistance 10, distance 8, step 3 and the end 20 away move pos by only 2,
                    // set distance to 10 and complete.
                    isComplete = (distance + offsetValue + 1e-5f) >= MaxDistance;
                    if (isComplete)
                    {
                        pos += dirToEnd * (MaxDistance - distance);
                        distance = MaxDistance;
                    }
                    else
                    {
                        // Ordinary step: move the full offset along the direction to the end.
                        pos += dirToEnd * offsetValue;
                        distance += offsetValue;
                    }
                }
                return isComplete;
            }

            /// <summary>
            /// Distance covered in sec seconds from the current speed under constant acceleration.
            /// Example: speed 10, acceleration 4 and 0.5 seconds give 5 + 0.5 = 5.5, after which
            /// Update raises the speed to 12.
            /// </summary>
            private float GetOffset(float sec)
            {
                // s = v0 t + (а t2) / 2
                var offsetValue = mCurrVelocity * sec + Acceleration * sec * sec / 2;
                return offsetValue;
            }
            #endregion
        }
        #endregion
    }
}
