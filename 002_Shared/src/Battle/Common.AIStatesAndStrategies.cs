/*
 * Holds the building blocks of unit AI in battle: a target-priority record, a set of states run by
 * a state machine, and movement strategies made by a factory. The states share a StateContext that
 * carries the unit, the target finder and selector, the priority filter and two ranges. On each
 * step, a state reads the world and pushes TryCastAbility, TryCancelAbility or MoveTo commands
 * into the ICommandSet. A state may also switch to another state by the int id it was given at
 * construction: Idle goes to attacking, Attacking goes to move-by-path, and TowerAttacking goes to
 * idle. Strategies are attached to a unit and each step push MoveTo commands that cover the unit's
 * current idle period. Units are only ever changed through pushed commands, never directly.
 */
using System;
using System.Collections.Generic;
using Geom2d;
using Shared.BinarySerializer;

using Object = System.Object;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        /// <summary>
        /// A flat record of priority weights and HP thresholds. It can be written either to a
        /// binary serializer in a fixed order or to a StorageFolder as named items.
        /// </summary>
        public class AiTEmplateTargetPriorities : IDataStruct
        {
            /// <summary>
            /// Public because AiTemplateDescData uses it as the name of the nested folder that
            /// holds these values.
            /// </summary>
            public const string FN_TARGET_PRIORITIES = "AiTEmplateTargetPriorities";
            private const string FN_CUR_TARGET_PRIORITY = "curTargetPriority";
            private const string FN_SELF_AGRO_PRIORITY = "selfAgroPriority";
            private const string FN_BASE_AGRO_PRIORITY = "baseAgroPriority";
            private const string FN_ALIES_SOS_PRIORITY = "aliesSosPriority";
            private const string FN_SELF_SOS_PRIORITY = "selfSosPriority";
            private const string FN_PATRON_SOS_PRIORITY = "patronSosPriority";
            private const string FN_ALIES_SOS_HP_LEVEL = "aliesSosHpLevel";
            private const string FN_PATRON_SOS_HP_LEVEL = "patronSosHpLevel";
            private const string FN_MIN_AGRO_LEVEL = "minAgroLevel";
            private const string FN_MIN_AGRO_LEVEL_FIGHT = "minAgroLevelFight";
            
            public int curTargetPriority;
            public int selfAgroPriority;
            public int baseAgroPriority;
            public int aliesSosPriority;
            public int selfSosPriority;
            public int patronSosPriority;
            public float aliesSosHpLevel;
            public float patronSosHpLevel;
            public int minAgroLevel;
            public int minAgroLevelFight;

            /// <summary>
            /// The call order here defines the binary layout, so every reader and writer must list
            /// the same ten fields in the same order. Returns true in every case.
            /// </summary>
            public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst)
            {
                dst.Add(ref curTargetPriority);
                dst.Add(ref selfAgroPriority);
                dst.Add(ref baseAgroPriority);
                dst.Add(ref aliesSosPriority);
                dst.Add(ref selfSosPriority);
                dst.Add(ref patronSosPriority);
                dst.Add(ref aliesSosHpLevel);
                dst.Add(ref patronSosHpLevel);
                dst.Add(ref minAgroLevel);
                dst.Add(ref minAgroLevelFight);
                return true;
            }

            /// <summary>
            /// Reads each field by its key, so the order of items in the folder does not matter.
            /// </summary>
            public void Deserialize(StorageFolder from)
            {
                curTargetPriority = from.GetItemAsInt(FN_CUR_TARGET_PRIORITY);
                selfAgroPriority = from.GetItemAsInt(FN_SELF_AGRO_PRIORITY);
                baseAgroPriority = from.GetItemAsInt(FN_BASE_AGRO_PRIORITY);
                aliesSosPriority = from.GetItemAsInt(FN_ALIES_SOS_PRIORITY);
                selfSosPriority = from.GetItemAsInt(FN_SELF_SOS_PRIORITY);
                patronSosPriority = from.GetItemAsInt(FN_PATRON_SOS_PRIORITY);
                aliesSosHpLevel = from.GetItemAsFloat(FN_ALIES_SOS_HP_LEVEL);
                patronSosHpLevel = from.GetItemAsFloat(FN_PATRON_SOS_HP_LEVEL);
                minAgroLevel = from.GetItemAsInt(FN_MIN_AGRO_LEVEL);
                minAgroLevelFight = from.GetItemAsInt(FN_MIN_AGRO_LEVEL_FIGHT);
            }

            /// <summary>
            /// Uses the same keys Deserialize reads; ints and floats keep their own storage item
            /// types.
            /// </summary>
            public void Serialize(StorageFolder to)
            {
                to.AddItem(new StorageInt(FN_CUR_TARGET_PRIORITY, curTargetPriority));
                to.AddItem(new StorageInt(FN_SELF_AGRO_PRIORITY, selfAgroPriority));
                to.AddItem(new StorageInt(FN_BASE_AGRO_PRIORITY, baseAgroPriority));
                to.AddItem(new StorageInt(FN_ALIES_SOS_PRIORITY, aliesSosPriority));
                to.AddItem(new StorageInt(FN_SELF_SOS_PRIORITY, selfSosPriority));
                to.AddItem(new StorageInt(FN_PATRON_SOS_PRIORITY, patronSosPriority));
                to.AddItem(new StorageFloat(FN_ALIES_SOS_HP_LEVEL, aliesSosHpLevel));
                to.AddItem(new StorageFloat(FN_PATRON_SOS_HP_LEVEL, patronSosHpLevel));
                to.AddItem(new StorageInt(FN_MIN_AGRO_LEVEL, minAgroLevel));
                to.AddItem(new StorageInt(FN_MIN_AGRO_LEVEL_FIGHT, minAgroLevelFight));

            }
        }


        protected static partial class StrategiesAIState
        {
            /// <summary>
            /// Shared by the states of one unit. The two ranges have setters so a state can change
            /// them, for example when Attacking overwrites AttackRange from its ability.
            /// </summary>
            public class StateContext
            {
                protected IUnit _unit;
                protected TargetSelector _targetSelector;
                protected TargetFinder _targetFinder;
                protected PriorityFilter _priorityFilter;

                protected float _targetSelectRange;
                protected float _attackRange;

                /// <summary>
                /// Both ranges start at 0 until they are set; with an AttackRange of 0, Idle and
                /// TowerAttacking search within a zero radius.
                /// </summary>
                public StateContext(IUnit unit,
                    TargetSelector targetSelector,
                    TargetFinder targetFinder,
                    PriorityFilter filter)
                {
                    _unit = unit;
                    _targetSelector = targetSelector;
                    _targetFinder = targetFinder;
                    _priorityFilter = filter;
                }

                public IUnit Unit { get { return _unit; } }
                public TargetSelector TargetSelector { get { return _targetSelector; } }
                public TargetFinder TargetFinder { get { return _targetFinder; } }
                public PriorityFilter PriorityFilter { get { return _priorityFilter; } }
                public float TargetSelectRange { get { return _targetSelectRange; } set { _targetSelectRange = value; } }
                public float AttackRange { get { return _attackRange; } set { _attackRange = value; } }
            }

            /// <summary>
            /// Adds to the shared context what a path-following creep needs: the current target, a
            /// leave-path range and the trajectory points.
            /// </summary>
            public class CreepStateContext : StateContext
            {
                protected IUnit _currentTarget;
                protected float _rubberRange;
                private List<Geom2d.Vector> _trajectory;

                public CreepStateContext( IUnit unit,
                    TargetSelector targetSelector,
                    TargetFinder targetFinder,
                    PriorityFilter filter,
                    List<Geom2d.Vector> trajectory) 
                    : base (unit, targetSelector, targetFinder, filter)
                {
                    _trajectory = trajectory;
                }

                /// <summary>
                /// Copies the four references and both ranges from an existing context.
                /// CurrentTarget starts as null and LeavePathRange starts at 0.
                /// </summary>
                public CreepStateContext(StateContext stateContext,
                    List<Geom2d.Vector> trajectory)
                    : base(stateContext.Unit,
                    stateContext.TargetSelector,
                    stateContext.TargetFinder,
                    stateContext.PriorityFilter)
                {
                    _trajectory = trajectory;
                    _targetSelectRange = stateContext.TargetSelectRange;
                    _attackRange = stateContext.AttackRange;
                }

                public IUnit CurrentTarget { get { return _currentTarget; } set { _currentTarget = value; } }
                /// <summary>
                /// Backed by _rubberRange.
                /// </summary>
                public float LeavePathRange { get { return _rubberRange; } set { _rubberRange = value; } }
                public List<Geom2d.Vector> Trajectory { get { return _trajectory; } }
            }


            /// <summary>
            /// Each step, checks for enemies within AttackRange and hands control to the attacking
            /// state as soon as one exists.
            /// </summary>
            public class Idle : BaseState<StateContext, int>, IAIState
            {
                /// <summary>
                /// The state-machine id to switch to; it is set by the constructor.
                /// </summary>
                private int _attackingState = -1;

                public Idle(StateContext context, int attackingState)
                    : base(context)
                {
                    this._attackingState = attackingState;
                }

                public void ProcessStep(IWorld world, ICommandSet commandSet)
                {
                    // Searches by AttackRange, not TargetSelectRange, and accepts every unit class
                    // through UnitClassValue.UnitMask.
                    List<IUnit> targets = _context.TargetFinder.GetAllTargets(world,
                         _context.Unit.Position, _context.AttackRange, UnitSide.Enemy, UnitClassValue.UnitMask);

                    // Returns right after switching, so Idle itself never pushes a command.
                    if (targets.Count > 0)
                    {
                        StateMachine.SwitchState(_attackingState);
                        return;
                    }
                }
            }

            public class Stunned : BaseState<StateContext, CreepState>
            {
                public Stunned(StateContext context) : base(context) { }
            }

            public class Rooted : BaseState<IUnit, CreepState>
            {
                public Rooted(IUnit context) : base(context) { }
            }

            /// <summary>
            /// Uses active slot 0 on the best enemy while that ability is ready. When no enemy is
            /// in reach, it switches to the move-by-path state.
            /// </summary>
            public class Attacking : BaseState<CreepStateContext, int>, IAIState
            {
                private int _moveByPathState = -1;

                /// <summary>
                /// Caches one selector per ActiveItemId, so each item's selector is built once and
                /// then reused on later steps.
                /// </summary>
                private Dictionary<int, TargetSelector> _targetSelectors = new Dictionary<int, TargetSelector>();

                public Attacking(CreepStateContext context, int moveByPathState) : base(context)
                {
                    this._moveByPathState = moveByPathState;
                }

                public virtual void ProcessStep(IWorld world, ICommandSet commandSet)
                {
                    // All the logic below runs only when slot 0 exists and can cast at the current
                    // server time. Otherwise the step does nothing, and it does not switch state
                    // either.
                    var best = _context.Unit.AbilitySet.GetSlotInfo(AbilitySlotType.Active, 0);
                    if (best != null && best.CanCast(world.ServerTime))
                    {
                        // AttackRange is overwritten from the ability's geometry on each castable
                        // step, so the shared context follows whatever item is in slot 0.
                        _context.AttackRange = best.TargetSelector.GeomData.AttackRange;

                        var inAttak = _context.TargetFinder.GetAllTargets(world,
                        _context.Unit.Position, _context.AttackRange, UnitSide.Enemy, best.TargetSelector.UnitData.ClassMask);

                        // This search uses the ability's own class mask, so enemies that the
                        // ability cannot hit do not keep the unit in this state.
                        if (inAttak.Count == 0)
                        {
                            StateMachine.SwitchState(_moveByPathState);
                            return;
                        }

                        // The previous target is dropped if it is dead or farther away than
                        // AttackRange plus its size. For example, with AttackRange 5 and size 1, a
                        // target at distance 6.5 is dropped and one at 5.8 is kept.
                        if (_context.CurrentTarget != null)
                        {
                            if (_context.CurrentTarget != null && !_context.CurrentTarget.IsAlive)
                            {
                                _context.CurrentTarget = null;
                            }
                            else
                            {
                                float distance = (_context.CurrentTarget.Position - _context.Unit.Position).Magnitude();
                                if (distance > _context.AttackRange + _context.CurrentTarget.Size)
                                {
                                    _context.CurrentTarget = null;
                                }
                            }
                        }

                        // The surviving previous target, which may be null, is passed as a hint.
                        // The distance limit here is UnitData.Range, which can differ from the
                        // geometric AttackRange used for the search.
                        _context.CurrentTarget = _context.PriorityFilter.GetBestTarget(world, _context.TargetFinder, inAttak,
                            _context.Unit.Position, best.TargetSelector.UnitData.Range, _context.CurrentTarget, null);

                        TargetSelector selector = null;

                        if (!_targetSelectors.TryGetValue(best.ActiveItemId, out selector))
                        {
                            selector = TargetSelector.FromTargetSelectorResData(best.TargetSelector);
                            _targetSelectors.Add(best.ActiveItemId, selector);
                        }

                        // Aims the cached selector at the chosen target; the command below is
                        // built from the selector's result rather than from the unit directly.
                        selector.AimToUnit(world, _context.Unit, _context.CurrentTarget);

                        var target = selector.GetTarget();

                        // A command is pushed only when the selector produced a valid target, and
                        // it carries the slot and ability ids of slot 0.
                        if (target.IsValid)
                        {
                            var cmd = new UntrustedSideCommands.TryCastAbility(_context.Unit.Id, world.TickStart,
                                best.SlotType, best.SlotTypeId, target, best.AbilityId);
                            commandSet.Push(cmd);
                        }
                    }
                }
            }

            /// <summary>
            /// Terminal state: the step does nothing.
            /// </summary>
            public class Dead : BaseState<StateContext, int>, IAIState
            {
                public Dead(StateContext context) : base(context) { }
                public void ProcessStep(IWorld world, ICommandSet commandSet) { }
            }

            public partial class TowerAttacking : BaseState<StateContext, int>, IAIState
            {
                /// <summary>
                /// Slot 1 holds the channelled ability, which is cancelled whenever the target
                /// changes. Slot 0 holds the shot, which is cast on every step where it is ready.
                /// </summary>
                private const int CHANNELING_SLOT_ID = 1;
                private const int SHOT_SLOT_ID = 0;

                /// <summary>
                /// In seconds; compared against the tick lengths accumulated in mTimeFromSearch.
                /// </summary>
                private const float SEARCH_PERIOD = 1f;

                /// <summary>
                /// Kept between steps, so the channel and the shots stay on the same unit until a
                /// new search picks a different one.
                /// </summary>
                protected IUnit mCurTarget;
                private float mTimeFromSearch;

                /// <summary>
                /// Cached on each step because Exit takes no arguments but still has to push a
                /// cancel command.
                /// </summary>
                private IWorld mWorld;
                private ICommandSet mCommandSet;

                private int _idleState = -1;

                public TowerAttacking(StateContext context, int idleState) : base(context)
                {
                    this._idleState = idleState;
                }

                /// <summary>
                /// Restarts the search timer when the state is re-entered; Exit has already cleared
                /// mCurTarget by then.
                /// </summary>
                public override void ReInit()
                {
                    base.ReInit();
                    mTimeFromSearch = 0;
                }

                public void ProcessStep(IWorld world, ICommandSet commandSet)
                {
                    mWorld = world;
                    mCommandSet = commandSet;

                    // Adds up tick lengths. For example, with 0.1 s ticks, a periodic re-search
                    // happens every 10 steps while the target stays valid.
                    mTimeFromSearch += world.TickSpan.Length.Seconds;

                    // The channel is cancelled before the reference is cleared, because
                    // CancelChanneling does nothing when passed null.
                    if (mCurTarget != null && !mCurTarget.IsAlive)
                    {
                        CancelChanneling(mCurTarget, world, commandSet);
                        mCurTarget = null;
                    }

                    var shotSlotInfo = _context.Unit.AbilitySet.GetSlotInfo(AbilitySlotType.Active, SHOT_SLOT_ID);

                    // A new target is searched whenever the current one is not valid or SEARCH_PERIOD
                    // has passed since the last search, and each search resets the timer.
                    if (!IsValidTarget(world, mCurTarget) || mTimeFromSearch >= SEARCH_PERIOD)
                    {
                        mTimeFromSearch = 0;

                        // The shot's range caps the choice made by the filter. Without a shot slot
                        // this is 0, which is passed on as the maximum distance.
                        float towerChannelingAttackRange = shotSlotInfo != null ? shotSlotInfo.TargetSelector.UnitData.Range : 0;
                        IUnit target = FindBestTarget(world, towerChannelingAttackRange);

                        // With nothing to attack, any active channel is cancelled and the state
                        // returns to idle, skipping the shot.
                        if (target == null)
                        {
                            CancelChanneling(mCurTarget, world, commandSet);
                            StateMachine.SwitchState(_idleState);
                            return;
                        }

                        // Targets are compared by Id, so finding the same unit again does not
                        // restart its channel.
                        if (mCurTarget == null || target.Id != mCurTarget.Id)
                        {
                            CancelChanneling(mCurTarget, world, commandSet);
                            StartChanneling(target, world, commandSet);
                            mCurTarget = target;
                        }
                    }

                    // The shot is cast at mCurTarget on every step where slot 0 is ready,
                    // independently of the search timer.
                    if (shotSlotInfo != null && shotSlotInfo.CanCast(world.ServerTime))
                    {
                        var cmd = new UntrustedSideCommands.TryCastAbility(_context.Unit.Id, world.TickStart,
                            shotSlotInfo.SlotType, shotSlotInfo.SlotTypeId, UniversalTarget.CreateEntity(mCurTarget.Id), shotSlotInfo.AbilityId);

                        commandSet.Push(cmd);
                    }
                }

                /// <summary>
                /// Cancels the channel using the world and command set cached by the last
                /// ProcessStep, then clears the target before the base Exit runs.
                /// </summary>
                public override void Exit()
                {
                    CancelChanneling(mCurTarget, mWorld, mCommandSet);
                    mCurTarget = null;

                    base.Exit();
                }

                /// <summary>
                /// Works in two stages: first it collects every enemy unit within AttackRange, then
                /// the priority filter picks one within maxDistance, with no current-target hint.
                /// Returns null when the first stage finds nothing.
                /// </summary>
                private IUnit FindBestTarget(IWorld world, float maxDistance)
                {
                    List<IUnit> targets = _context.TargetFinder.GetAllTargets(world,
                        _context.Unit.Position, _context.AttackRange, UnitSide.Enemy, UnitClassValue.UnitMask);

                    if (targets.Count == 0)
                    {
                        return null;
                    }

                    return _context.PriorityFilter.GetBestTarget(world, _context.TargetFinder, targets, _context.Unit.Position, maxDistance, null, null);
                }

                /// <summary>
                /// Does nothing when there is no target or no slot 1. Otherwise it pushes a cancel
                /// for slot 1; the target itself is not part of the command.
                /// </summary>
                private void CancelChanneling(IUnit currentTarget, IWorld world, ICommandSet commandSet)
                {
                    if (currentTarget == null)
                    {
                        return;
                    }

                    var channelingSlotInfo = _context.Unit.AbilitySet.GetSlotInfo(AbilitySlotType.Active, CHANNELING_SLOT_ID);

                    if (channelingSlotInfo == null)
                    {
                        return;
                    }

                    var cmd = new UntrustedSideCommands.TryCancelAbility(_context.Unit.Id, world.TickStart,
                        channelingSlotInfo.SlotType, channelingSlotInfo.SlotTypeId);

                    commandSet.Push(cmd);
                }
            }

            /// <summary>
            /// Terminal tower state: the step does nothing.
            /// </summary>
            public class TowerDead : BaseState<StateContext, TowerState>, IAIState
            {
                public TowerDead(StateContext context) : base(context) { }
                public void ProcessStep(IWorld world, ICommandSet commandSet) { }
            }

        }

        protected static class Strategies
        {
            public static class Factory
            {
                /// <summary>
                /// Returns null for Undefined, Creep and any value not listed. FindNearestTarget
                /// and Chase raise a diagnostic assert, and if execution continues past it they
                /// also return null.
                /// </summary>
                public static IStrategy CreateStrategy(StrategyType strategyType,
                    BattleTopology.PlayerRole owner)
                {
                    IStrategy res = null;

                    switch (strategyType)
                    {
                        case StrategyType.Undefined:
                            res = null;
                            break;
                        case StrategyType.BrownianMotion:

                            res = new Strategies.BrownianMotion(owner);

                            break;
                        case StrategyType.FindNearestTarget:
                            DBG.Diagnostics.Assert(false, "Strategy {0} is not implemented", strategyType);
                            break;

                        case StrategyType.NOP:
                            res = new Strategies.NOP(owner);

                            break;
                        case StrategyType.ReturnToOrigin:

                            res = new Strategies.ReturnToOrigin(owner);

                            break;
                        case StrategyType.Creep:

                            res = null;
                            break;

                        case StrategyType.Chase:
                            DBG.Diagnostics.Assert(false, "Strategy {0} is not implemented", strategyType);
                            break;
                    }

                    return res;
                }
            }

            /// <summary>
            /// Picks a new random heading every 0.5 to 1.5 seconds. Each heading includes a pull
            /// back toward the world origin that grows with the unit's distance from it.
            /// </summary>
            public class BrownianMotion : IStrategy
            {
                private const float mSpeed = 1;

                private Geom2d.Vector mDirection;
                /// <summary>
                /// Starts negative so the very first step with a unit always picks a heading.
                /// </summary>
                private Time mLastTurn = Time.FromSeconds(-100);
                private double mTurnLength = 1;

                public BrownianMotion(BattleTopology.PlayerRole owner)
                    : base(owner)
                { }

                public override void ProcessStep(IWorld world, ICommandSet commandSet)
                {
                    // The heading below is scaled by this local value of 4.
                    float mSpeed = 4;
                    if (mControlledUnit != null)
                    {
                        if (mLastTurn.Seconds < 0 ||
                            (DeltaTime.Delta(world.TickStart, mLastTurn).Seconds > mTurnLength))
                        {
                            mLastTurn = world.TickStart;
                            // NextDouble lies in the range 0 to 1, so each heading lasts between
                            // 0.5 and 1.5 seconds.
                            mTurnLength = 0.5 + world.Random.NextDouble() * 1;

                            double angle = world.Random.NextDouble() * 2 * Math.PI;

                            // Subtracting a tenth of the position pulls the unit back toward the
                            // origin. For example, a unit at (10,0) with angle 0 gets (4,0) minus
                            // (1,0), which is (3,0).
                            mDirection = new Geom2d.Vector((float)Math.Cos(angle) * mSpeed, (float)Math.Sin(angle) * mSpeed)
                                - mControlledUnit.Position * 0.1f;

                        }

                        // The move covers exactly the idle period, with displacement equal to
                        // direction times seconds, so mDirection acts as a velocity.
                        var waitPeriod = mControlledUnit.CurrentIdlePeriod;
                        if (!waitPeriod.IsEmpty)
                        {
                            commandSet.Push(new UntrustedSideCommands.MoveTo(mControlledUnit.Id, waitPeriod, mDirection * (float)waitPeriod.Length.Seconds));
                        }

                    }
                }
            }

            /// <summary>
            /// Waits while the unit stands still, then walks it back at 2 units per second to where
            /// it was attached. Once it is back, it heals the unit with a self-cast.
            /// </summary>
            public class ReturnToOrigin : IStrategy
            {
                private const float mSpeed = 2;

                /// <summary>
                /// The return starts only after this wait plus a random 0 to 2 s delay. Healing
                /// starts after 2 s spent at the origin.
                /// </summary>
                private DeltaTime mWaitToReturn = DeltaTime.FromSeconds(5);

                private DeltaTime mHealingTimeoit = DeltaTime.FromSeconds(2f);

                private DeltaTime mWaitDelta;

                private Time mStartWait;
                private Geom2d.Vector mOrigin;
                private Geom2d.Vector mExpectedPos;

                private Time mStartHeal;

                public ReturnToOrigin(BattleTopology.PlayerRole owner)
                    : base(owner)
                { }

                public override void AttachTo(IUnit unit)
                {
                    base.AttachTo(unit);
                }

                protected override void Attaching(IUnit unit)
                {
                    // The origin is the unit's position at the moment of attaching. mExpectedPos
                    // starts there so the first step does not count as an outside move.
                    mOrigin = mControlledUnit.Position;
                    mExpectedPos = mOrigin;
                }

                public override void ProcessStep(IWorld world, ICommandSet commandSet)
                {
                    if (mControlledUnit == null)
                    {
                        return;
                    }

                    var waitPeriod = mControlledUnit.CurrentIdlePeriod;

                    // A gap of more than 0.01 between where this strategy last sent the unit and
                    // where the unit is means something else moved it. The new position is
                    // recorded, both timers are reset, and the rest of the step is skipped.
                    if ((mExpectedPos - mControlledUnit.Position).Magnitude() > 0.01f)
                    {
                        mExpectedPos = mControlledUnit.Position;

                        mStartWait = Time.Zero;
                        mStartHeal = Time.Zero;

                        return;
                    }

                    // Time.Zero marks the wait as not started. The start time is pushed forward by
                    // 0 to 2 s, so the total wait before returning is between 5 and 7 s.
                    if (mStartWait == Time.Zero)
                    {
                        mStartWait = world.TickStart;
                        mWaitDelta = DeltaTime.FromSeconds((float)(2 * world.Random.NextDouble()));
                        mStartWait += mWaitDelta;
                    }

                    Geom2d.Vector diff = mControlledUnit.Position - mOrigin;
                    float mag = diff.Magnitude();

                    // Healing applies only at the origin and below full health. Its timer starts
                    // on the first such step.
                    if (mag < 0.01f && mControlledUnit.Health < mControlledUnit.MaxHealth)
                    {
                        if (mStartHeal == Time.Zero)
                        {
                            mStartHeal = world.TickStart;
                        }

                        // After 2 s at the origin, every step pushes a self-cast of active slot 4
                        // with ability id -1 until health is full.
                        if (DeltaTime.Delta(world.TickStart, mStartHeal).Seconds > mHealingTimeoit.Seconds)
                        {
                            var unit = mControlledUnit;
                            if (unit != null && unit.Health < unit.MaxHealth)
                            {
                                var cmd = new UntrustedSideCommands.TryCastAbility(unit.Id, world.TickStart,
                                                    AbilitySlotType.Active, 4, UniversalTarget.CreateEntity(unit.Id), -1);

                                commandSet.Push(cmd);
                            }
                        }
                    }

                    if (mag > 0.01f)
                    {
                        if (DeltaTime.Delta(world.TickStart, mStartWait).Seconds > mWaitToReturn.Seconds)
                        {

                            // Divides by the speed of 2. For example, a distance of 3 gives a
                            // return time of 1.5 s.
                            DeltaTime returnTime = DeltaTime.FromSeconds(mag / 2);

                            Geom2d.Vector move = Geom2d.Vector.Zero;
                            Geom2d.Vector norm = diff.Normalized();

                            // If the whole way back fits within the idle period, the unit moves
                            // the full distance and the wait resets. Otherwise it moves 2 units
                            // per second of the period along the direction.
                            if (returnTime < waitPeriod.Length)
                            {
                                move = diff;
                                mStartWait = Time.Zero;
                            }
                            else
                            {
                                move = norm * 2 * (float)waitPeriod.Length.Seconds;
                            }

                            var unit = mControlledUnit;

                            if (!waitPeriod.IsEmpty)
                            {
                                // Setting mExpectedPos before pushing the command lets the next
                                // step's outside-move check pass once the unit has followed the
                                // command. The move is negated because diff points from the origin
                                // to the unit.
                                mExpectedPos = unit.Position - move;
                                commandSet.Push(new UntrustedSideCommands.MoveTo(unit.Id, waitPeriod, -move));
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Each idle period, moves the controlled unit toward the target's position minus the
            /// offset. ProcessStep does not check for a missing controlled unit.
            /// </summary>
            private class Chase : IStrategy
            {
                private IUnit mTarget;
                private Geom2d.Vector mOffset;

                public Chase(BattleTopology.PlayerRole owner, IUnit target, Geom2d.Vector offset)
                    : base(owner)
                {
                    this.mTarget = target;
                    this.mOffset = offset;
                }

                public override void ProcessStep(IWorld world, ICommandSet commandSet)
                {
                    var waitPeriod = mControlledUnit.CurrentIdlePeriod;
                    if (!waitPeriod.IsEmpty)
                    {
                        var posDiff = mTarget.Position - mOffset - mControlledUnit.Position;
                        // When the squared distance exceeds 4 times the period's seconds, the step
                        // is rescaled to a length of 4 times those seconds.
                        if (posDiff.Magnitude2() > 4 * waitPeriod.Length.Seconds)
                        {
                            // we move to fast
                            posDiff = posDiff.Normalized() * (float)(4 * waitPeriod.Length.Seconds);
                        }
                        commandSet.Push(new UntrustedSideCommands.MoveTo(mControlledUnit.Id, waitPeriod, posDiff));
                    }
                }
            }

            /// <summary>
            /// Pushes no commands; the factory returns it for StrategyType.NOP.
            /// </summary>
            public class NOP : IStrategy
            {
                public NOP(BattleTopology.PlayerRole owner)
                    : base(owner)
                { }

                public override void ProcessStep(IWorld world, ICommandSet commandSet)
                {

                }
            }
        }
    }
}
