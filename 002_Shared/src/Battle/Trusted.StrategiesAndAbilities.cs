/*
 * Drives unit AI strategies and runs abilities over their lifetime in the battle simulation.
 * Factory prefers the shared strategy factory and falls back to the local StandAndShoot, while
 * WinStrategy casts a summoner ability on each step where it is ready. Ability is built from
 * static and dynamic data and finishes its action, trigger and predicate setup in LateConstruct.
 * It then moves through CanStart, Start, Setup, repeated Update and OnFailCancelDone. While
 * running it holds casting and animation impacts on the caster and tells the caster's ability set
 * when it starts and completes; the nested ability classes differ in how they choose and check the
 * primary target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BattleMonitor;
using DBG;
using FSL;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected partial class StandAndShoot : Common.IStrategy
		{
			public enum StrategyState
			{
				Attacking,
			}

			public override void ProcessStep(Common.IWorld world, Common.ICommandSet commandSet)
			{
				// Order per step: refresh the target finder, advance the state machine, then let
				// whichever state is now current issue commands.
				_context.TargetFinder.Refresh(world);
				_stateMachine.Execute(0);
				(_stateMachine.CurrentState as Common.IAIState).ProcessStep(world, commandSet);
			}
		}

		protected static class Factory
		{
			public static Common.IStrategy CreateStrategy(Common.StrategyType strategyType, BattleTopology.PlayerRole owner, IUnitImpl unit)
			{
				// The shared factory is tried first; only when it returns null is StandAndShoot
				// built locally, and any other unhandled type yields null.
				Common.IStrategy strategy = Common.Strategies.Factory.CreateStrategy(strategyType, owner);

				if (strategy == null)
				{
					switch (strategyType)
					{
						case Common.StrategyType.StandAndShoot:
							strategy = new StandAndShoot(owner);
							break;
					}
				}

				return strategy;
			}
		}

		protected class WinStrategy : Common.IStrategy
		{
			public WinStrategy(BattleTopology.PlayerRole owner) : base(owner)
			{
			}

			protected override void Attaching(IUnit unit)
			{
			}

			public override void ProcessStep(
				Common.IWorld world, Common.ICommandSet commandSet)
			{
				// Looks up SummonersPower slot 1 on each step; nothing is queued while the slot is
				// empty or the ability cannot be cast at the current server time.
				var ability = mControlledUnit.AbilitySet.GetSlotInfo(Common.AbilitySlotType.SummonersPower, 1);
				if (ability != null)
				{
					if (ability.CanCast(world.ServerTime))
					{
						// The cast is aimed at a point offset by (5, 5) from the unit, e.g. a unit
						// at (10, 2) targets (15, 7).
						var cmd = new Common.TryCastAbilityCommand(
							mControlledUnit.Id, world.TickStart,
							ability.SlotType, ability.SlotTypeId,
							UniversalTarget.CreatePosition(
								mControlledUnit.Position + new Geom2d.Vector(5, 5)),
							ability.AbilityId);

						var trustedCmd = new ServerSideCommands.TryCastAbility(cmd, true);
						commandSet.Push(trustedCmd);
					}
				}
			}
		}

		[Guid("C8BDDE42-BF2B-4BEE-8B20-7E6FA3347AD3")]
		protected abstract class Ability : FatAlgorithm, IRoot
		{
			private readonly int mAbilityId;
			private List<ActionSets.AbilityMacroaction> mActions = new List<ActionSets.AbilityMacroaction>();
			protected readonly IUnitImpl mCaster;
			protected readonly UniversalTargetProviderWrapper mPrimalTarget;
			private readonly IUnitProviderWrapper mFunctionContextTargetWrapper;

			private readonly VariableSet mVariableSet;
			private readonly ConstantsSet mConstantsSet;
			private readonly Common.IFunctionSet mFunctionSet;
			private readonly IAbilityFunctionContext mFunctionContext;
			private readonly Common.IActiveRunes mRunes;

			private readonly bool mRotateToTarget;
			private readonly Common.AbilitySlotType mSlotType;
			private readonly int mSlotTypeId;

			private readonly DeltaTime mCoolDown;
			private readonly byte mCastAnimation;
			/// <summary>
			/// Not readonly because TryApplyAttackSpeed shortens it after construction.
			/// </summary>
			private DeltaTime mCastDuration;

			private CFlags mFlags = new CFlags();

			/// <summary>
			/// Ids of impacts applied to the caster; Invalid means none is applied, which lets the
			/// clear methods run repeatedly without effect.
			/// </summary>
			private ID<LogicImpact> mCastAnimImpactId = ID<LogicImpact>.Invalid;
			private ID<LogicImpact> mCastImpactId = ID<LogicImpact>.Invalid;

			/// <summary>
			/// Ensures the trigger set is invoked only once, on the first Update.
			/// </summary>
			private bool mTriggersActivated;
			private ActionSets.TriggerMacroaction mTriggers;
			private FxObjectSet mFxObjectSet;
			private Predicates.BasePredicate mCanStartPredicate;

			[UseCaseField("Main")]
			protected static readonly int mUseCaseMain;
			[UseCaseField("Trigger")]
			protected static readonly int mUseCaseTrigger;
			private Common.IAbilitySData mStaticData;

			/// <summary>
			/// Flags are decoded before anything else. Rotate flag, cooldown, cast duration and
			/// lifetime are rune parameters built with this ability passed in and evaluated once
			/// here. The FX set is created only when static data lists FX actions, so mFxObjectSet
			/// may stay null. Actions, triggers and the start predicate are built later, in
			/// LateConstruct.
			/// </summary>
			protected Ability(Common.IAbilitySData staticData, IFatAlgorithmContextProvider contextProvider, IAbilityDData dynamicData)
				: base(staticData, contextProvider)
			{
				mStaticData = staticData;
				mPrimalTarget = new UniversalTargetProviderWrapper();
				mFunctionContextTargetWrapper = new UnitProviderWrapper();

				mCaster = dynamicData.Caster.Unit;
				mRunes = mCaster.RunesComponent;

				InitFlags(mStaticData.Flags);

				mAbilityId = dynamicData.AbilityId;
				mSlotType = dynamicData.SlotType;
				mSlotTypeId = dynamicData.SlotTypeId;

				mRotateToTarget = AlgoFactory.Instance.Build<BoolRuneParameter>(mStaticData.RotateToTarget, this)
					.Evaluate();
				mCoolDown = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(mStaticData.CoolDown, this).Evaluate();
				mCastAnimation = mStaticData.CastAnimation;
				mCastDuration = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(mStaticData.CastDuration, this).
					Evaluate();

				SetLifeTime(AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(mStaticData.LifeTime, this).Evaluate());

				mConstantsSet = new ConstantsSet(mStaticData.ConstantsLists, this);
				mVariableSet = new VariableSet(mStaticData.Variables, mStaticData.VariableNames);
				mFunctionSet = new Common.FunctionSet(mStaticData.Formulas);
				if (mStaticData.FxActions != null && mStaticData.FxActions.Count > 0)
					mFxObjectSet = new FxObjectSet(
						Name, Context.World, mCaster.Id, mCaster, mStaticData.FxActions, mRunes);

				mFunctionContext = new AbilityFunctionContext(Context);

				RegisterDynamicDatas(Context, this);
			}

			int IRoot.AbilityId
			{
				get
				{
					return mAbilityId;
				}
			}

			IUnitProviderWrapper IRoot.FunctionContextTarget
			{
				get
				{
					return mFunctionContextTargetWrapper;
				}
			}

			Common.IVariablesSet IRoot.Variables
			{
				get
				{
					return mVariableSet;
				}
			}

			IConstantsSet IRoot.Constants
			{
				get
				{
					return mConstantsSet;
				}
			}

			Common.IFunctionSet IRoot.Functions
			{
				get
				{
					return mFunctionSet;
				}
			}

			IAbilityFunctionContext IRoot.FunctionContext
			{
				get
				{
					return mFunctionContext;
				}
			}

			Common.IActiveRunes IRoot.Runes
			{
				get
				{
					return mRunes;
				}
			}

			bool IRoot.IsAttack
			{
				get
				{
					return IsAttack;
				}
			}

			public IUnitProvider Caster
			{
				get
				{
					return mCaster;
				}
			}

			public IUniversalTargetProvider PrimalTarget
			{
				get
				{
					return mPrimalTarget;
				}
			}

			public bool RotateToTarget
			{
				get
				{
					return mRotateToTarget;
				}
			}

			public bool HasTags(uint tags)
			{
				return mFlags.Is(tags);
			}

			public bool IsPassive { get; private set; }

			public bool IsAlwaysAlive { get; private set; }

			public bool IsAttack { get; private set; }

			public bool IsForceCast { get; private set; }
			
			public bool IsSelfMove { get; private set; }

			public Common.AbilitySlotType SlotType
			{
				get
				{
					return mSlotType;
				}
			}

			public int SlotTypeId
			{
				get
				{
					return mSlotTypeId;
				}
			}

			public DeltaTime CoolDown
			{
				get
				{
					return mCoolDown;
				}
			}

			protected static int UseCaseNumber { get; private set; }

			/// <summary>
			/// Use-case numbers continue from the base class: with FatAlgorithm.UseCaseNumber at 3,
			/// Main becomes 4, Trigger 5, and UseCaseNumber ends at 5.
			/// </summary>
			static Ability()
			{
				UseCaseNumber = FatAlgorithm.UseCaseNumber;
				mUseCaseMain = ++UseCaseNumber;
				mUseCaseTrigger = ++UseCaseNumber;
			}

			/// <summary>
			/// TryApplyAttackSpeed must come last: it scales the offsets of the actions built just
			/// above, so calling it earlier would leave them at normal speed.
			/// </summary>
			public override void LateConstruct(IFatAlgorithmContextProvider contextProvider)
			{
				base.LateConstruct(contextProvider);

				if (mStaticData.CanStartPredicate.IsValid)
					mCanStartPredicate = AlgoFactory.Instance.Build<Predicates.BasePredicate>(
						mStaticData.CanStartPredicate, ContextProvider);
				foreach (var algoID in mStaticData.ActionList)
				{
					var actionMacros = AlgoFactory.Instance.Build<ActionSets.AbilityMacroaction>(algoID, ContextProvider);
					Diagnostics.Assert(actionMacros != null);
					mActions.Add(actionMacros);
				}

				if (mStaticData.Triggers.IsValid)
					mTriggers = AlgoFactory.Instance.Build<ActionSets.TriggerMacroaction>(
						mStaticData.Triggers, ContextProvider);

				TryApplyAttackSpeed();
			}

			/// <summary>
			/// Bit positions: 0 attack, 1 self-move, 2 passive, 3 force-cast, 4 always-alive; the
			/// full value is also kept for HasTags.
			/// </summary>
			private void InitFlags(uint flags)
			{
				mFlags.Init(flags);

				IsPassive = mFlags.IsBit(2);
				IsAlwaysAlive = mFlags.IsBit(4);
				IsAttack = mFlags.IsBit(0);
				IsForceCast = mFlags.IsBit(3);
				IsSelfMove = mFlags.IsBit(1);
			}

			/// <summary>
			/// Registers the target and caster providers; each subclass declares its own method of
			/// the same name and calls it from its constructor.
			/// </summary>
			private static void RegisterDynamicDatas(Common.IDDataRegistrator registrator, Ability self)
			{
				Common.DynamicDataHelper.RegisterDData<IUniversalTargetProvider>(registrator,
					self != null ? self.PrimalTarget : null,
					"9FB95978-3A4A-4CE4-9EC0-54DCB7B88E66", "Ability target provider", 0);
				Common.DynamicDataHelper.RegisterDData<IUnitProvider>(registrator,
					self != null ? self.mCaster : null,
					"3592FAD6-75FD-4206-A291-CFDA13FB3C2C", "Ability caster provider", 0);
			}

			/// <summary>
			/// A false result from the base returns before any side effect. Otherwise the caster's
			/// ability set records the start, a hero casting from an Active or SummonersPower slot
			/// adds a cast statistic, and abilities that are not force-cast enter the casting
			/// state.
			/// </summary>
			public override bool Start()
			{
				if (!base.Start())
					return false;

				Caster.Unit.TrustedAbilitySet.StartAbility(mSlotType, mSlotTypeId, StartTime);
				if (SlotType == Common.AbilitySlotType.Active || SlotType == Common.AbilitySlotType.SummonersPower)
				{
					if (Caster.Unit.ClassType.Matches(UnitClassType.Hero, false))
					{
						var ev = new Statistics.HeroCastEvent(
							Caster.UnitId, Caster.Unit.Role, Caster.Unit.ClassType,
							Context.World.TickStart, SlotTypeId);
						Context.World.StatEvents.AddEvent(ev);
					}
				}

				if (!IsForceCast)
					SetCastingState();

				return true;
			}

			protected override void InitStartTime()
			{
				// The start is taken from the end of the current tick.
				mLifeTimeProvider.SetStart(Context.World.TickEnd);
			}

			/// <summary>
			/// Combines the base check, the optional predicate and, for an entity target, a check
			/// that the unit can still be found in the world.
			/// </summary>
			protected override bool CanStart()
			{
				var can = base.CanStart();

				if (mCanStartPredicate != null)
					can &= mCanStartPredicate.Evaluate();

				var target = mPrimalTarget.Target;
				if (target.HasEntity)
				{
					can = can && Context.World.FindUnit(target.TargetAsEntity) != null;
					if (can)
						target.Position(Context.World);
				}
				return can;
			}

			/// <summary>
			/// Dynamic data start time is reset to the ability's start before anything else.
			/// Rotation happens only when RotateToTarget is set and the caster is not already
			/// facing the target: an entity target other than the caster, a non-zero direction
			/// whose normalized form differs from the caster's, or a position different from the
			/// caster's. Base Setup runs last, after rotation, FX and animation.
			/// </summary>
			protected override void Setup()
			{
				Context.ResetDDataStartTime(StartTime);
				var target = mPrimalTarget.Target;

				if (target.Type == UniversalTarget.UniversalTargetType.None)
				{
					Diagnostics.Assert(false, "Incorrect ability target type {0}", target.Type);
				}

				var mustRotate = false;
				if (mRotateToTarget)
				{
					switch (target.Type)
					{
						case UniversalTarget.UniversalTargetType.Entity:
							if (mCaster.Id != target.TargetAsEntity)
								mustRotate = true;
							break;
						case UniversalTarget.UniversalTargetType.EntityDirection:
						case UniversalTarget.UniversalTargetType.EntityDirectionOffset:
						{
							var direction = target.Direction(Context.World);
							if (!direction.NearZero())
							{
								if (mCaster.Direction.Normalized() != direction.Normalized())
									mustRotate = true;
							}
						}
							break;
						case UniversalTarget.UniversalTargetType.Position:
							if (!mCaster.Position.Equals(target.Position(Context.World)))
								mustRotate = true;
							break;
					}
				}

				if (mustRotate)
					RotateCasterToTarget(mCaster, target);

				SetupFx();

				if (!IsForceCast)
					CastAnimation();

				base.Setup();
			}

			private void SetupFx()
			{
				if (mFxObjectSet != null)
					mFxObjectSet.Setup();
			}

			/// <summary>
			/// Entity and position targets turn the caster toward the target's position; other
			/// types use the target's own direction. A near-zero vector, e.g. a target at the
			/// caster's own position, leaves facing unchanged.
			/// </summary>
			private void RotateCasterToTarget(IUnitProvider caster, UniversalTarget universalTarget)
			{
				if (caster == null)
					return;
				if (caster.Unit == null)
					return;

				Geom2d.Vector direction = Geom2d.Vector.Zero;

				if (universalTarget.Type == UniversalTarget.UniversalTargetType.Entity
				    || universalTarget.Type == UniversalTarget.UniversalTargetType.Position)
					direction = universalTarget.Position(Context.World) - caster.Unit.Position;
				else
					direction = universalTarget.Direction(Context.World);

				if (direction.NearZero())
					return;

				direction = direction.Normalized();
				caster.Unit.Rotate(direction);
			}

			/// <summary>
			/// IsAlive is checked before each action, so an action that ends the ability stops the
			/// remaining ones this tick. After Age reaches the cast duration the casting state is
			/// cleared on every Update, which does nothing after the first time because the impact
			/// ids are reset. Passive abilities are not ended by lifetime here.
			/// </summary>
			protected override void Update()
			{
				UpdateTriggers();
				for (var i = 0; i < mActions.Count; ++i)
				{
					if (IsAlive && mActions[i] != null)
						mActions[i].InvokeActions();
				}

				UpdateFx();

				if (!IsForceCast && Age >= mCastDuration)
					ClearCastingState();

				if (!IsPassive)
					if (IsLifeComplete)
						Done();
			}

			private void UpdateFx()
			{
				if (mFxObjectSet != null)
					mFxObjectSet.Update();
			}

			/// <summary>
			/// Runs on failure, cancel or completion: FX are destroyed, casting impacts removed and
			/// the ability set told the slot is complete, all before the base handling.
			/// </summary>
			protected override void OnFailCancelDone(bool done)
			{
				DestroyFx(done);
				ClearCastingState();
				Caster.Unit.TrustedAbilitySet.CompleteAbility(mSlotType, mSlotTypeId);
				base.OnFailCancelDone(done);
			}

			private void DestroyFx(bool done)
			{
				if (mFxObjectSet != null)
				{
					// FX are destroyed with the flag set when the ability did not complete;
					// clearing the field makes a second call do nothing.
					mFxObjectSet.Destroy(!done);
					mFxObjectSet = null;
				}
			}

			private void SetCastingState()
			{
				// The casting impact lasts the shorter of cast duration and lifetime, e.g. a 1.0 s
				// cast with a 0.6 s lifetime gives 0.6 s.
				var castTime = mCastDuration < LifeTime ? mCastDuration : LifeTime;

				if (ContextProvider.DDataContext.World.BattleMonitor.IsValid)
				{
					ContextProvider.DDataContext.World.BattleMonitor.UnitCommand(
						mCaster.Id.SerializeTo(), "CNM",
						StartTime.MilliSeconds, castTime.MilliSeconds, true);
				}

				// The impact id is kept so ClearCastingState can remove it.
				mCastImpactId = mCaster.LogicSet.TryApplyImpact(AbilityCast.Construct(
					mCaster.Id, mCaster, StartTime, castTime, AbilityCastType.SimpleCasting));
			}

			private void CastAnimation()
			{
				// Zero means no cast animation.
				if (mCastAnimation != 0)
					mCastAnimImpactId = mCaster.LogicSet.TryApplyImpact(CustomAnimImpact.
						Construct(mCaster.Id, mCaster, mCastAnimation, IsAttack));
			}

			private void ClearCastingState()
			{
				if (mCastImpactId.IsValid)
				{
					mCaster.LogicSet.RemoveImpact(mCastImpactId);
					mCastImpactId = ID<LogicImpact>.Invalid;
				}

				CancelAnimation();
			}

			private void CancelAnimation()
			{
				if (mCastAnimImpactId.IsValid)
				{
					mCaster.LogicSet.RemoveImpact(mCastAnimImpactId);
					mCastAnimImpactId = ID<LogicImpact>.Invalid;
				}
			}

			private void UpdateTriggers()
			{
				if (!mTriggersActivated && mTriggers != null)
				{
					mTriggers.InvokeActions();
					mTriggersActivated = true;
				}
			}

			public void InvokeCustomSlot(string signal)
			{
				TryInvokeCustomSlot(signal);
			}

			/// <summary>
			/// Only attack abilities scale, and a speed of exactly 1 changes nothing. Cast duration
			/// is divided by the speed, e.g. 0.5 s at speed 2 becomes 0.25 s, and actions and FX
			/// get the same speed factor.
			/// </summary>
			private void TryApplyAttackSpeed()
			{
				if (!IsAttack)
					return;

				var attackSpeed = mCaster.TrustedUnitSpeed.AttackSpeed;
				if (attackSpeed == 1f) // nothing to change
					return;

				mCastDuration = DeltaTime.FromSeconds(mCastDuration.Seconds / attackSpeed);

				foreach (var action in mActions)
					action.SpeedupOffset(attackSpeed);

				SpeedUpFx(attackSpeed);
			}

			private void SpeedUpFx(float speed)
			{
				if (mFxObjectSet != null)
					mFxObjectSet.SpeedupOffset(speed);
			}
		}

		protected static class Abilities
		{
			[Guid("ACF9A9FA-C759-416D-9E01-17928AE0F4A0")]
			[DebuggerDisplay("Name = {Name}")]
			public class BasicRangeAttack : Ability
			{
				/// <summary>
				/// Copies Ability's counter rather than incrementing it, so this class adds no use
				/// cases of its own; PassiveAbility and SkillShotAbility do the same.
				/// </summary>
				static BasicRangeAttack()
				{
					UseCaseNumber = Ability.UseCaseNumber;
				}

				public BasicRangeAttack(
					Common.IBasicRangeAbilitySData staticData,
					IFatAlgorithmContextProvider contextProvider,
					IAbilityDData dynamicData)
					: base(staticData, contextProvider, dynamicData)
				{
					// The primary target is taken directly from the dynamic data.
					mPrimalTarget.SetTarget(dynamicData.PrimalTarget.Target);
					RegisterDynamicDatas(Context, this);
				}

				protected static int UseCaseNumber { get; private set; }

				protected override bool CanStart()
				{
					// An invalid target is rejected before the base checks run, so the start
					// predicate is not evaluated for it.
					return mPrimalTarget.Target.IsValid && base.CanStart();
				}

				private static void RegisterDynamicDatas(Common.IDDataRegistrator registrator, BasicRangeAttack self)
				{
				}
			}

			[Guid("D511EF45-709C-4DD7-9F68-ABC6BF2A2FF0")]
			[DebuggerDisplay("Name = {Name}")]
			public class PassiveAbility : BasicRangeAttack
			{
				static PassiveAbility()
				{
					UseCaseNumber = BasicRangeAttack.UseCaseNumber;
				}

				public PassiveAbility(
					Common.IBasicRangeAbilitySData staticData,
					IFatAlgorithmContextProvider contextProvider,
					IAbilityDData dynamicData)
					: base(staticData, contextProvider, dynamicData)
				{
					RegisterDynamicDatas(Context, this);
				}

				protected static int UseCaseNumber { get; private set; }

				private static void RegisterDynamicDatas(Common.IDDataRegistrator registrator, BasicRangeAttack self)
				{
				}
			}

			[Guid("05216744-AE71-4267-885F-78D9C530FB80")]
			[DebuggerDisplay("Name = {Name}")]
			public class SkillShotAbility : Ability
			{
				protected float mMaxRange;
				private UniversalTarget mCasterAsUniversalTarget;

				static SkillShotAbility()
				{
					UseCaseNumber = Ability.UseCaseNumber;
				}

				public SkillShotAbility(
					Common.ISkillShotAbilitySData staticData,
					IFatAlgorithmContextProvider contextProvider,
					IAbilityDData dynamicData)
					: base(staticData, contextProvider, dynamicData)
				{
					// Direction targets are turned into a fixed point at maximum range, e.g.
					// caster at (0, 0), direction (1, 0), range 8 gives (8, 0); position or entity
					// targets are kept as they are, and any other type throws.
					Diagnostics.Assert(dynamicData.PrimalTarget.Target.Type == UniversalTarget.UniversalTargetType.EntityDirection);
					mMaxRange = AlgoFactory.Instance.Build<FloatRuneParameter>(staticData.MaxRange, this).Evaluate();
					UniversalTarget target;
					if (dynamicData.PrimalTarget.Target.HasDirection)
						target = UniversalTarget.CreatePosition(mCaster.Position + dynamicData.PrimalTarget.Target.Direction(contextProvider.DDataContext.World) * mMaxRange);
					else if (dynamicData.PrimalTarget.Target.HasPosition || dynamicData.PrimalTarget.Target.HasEntity)
						target = dynamicData.PrimalTarget.Target;
					else
						throw new NotImplementedException("Wrong target type");

					mPrimalTarget.SetTarget(target);
					mCasterAsUniversalTarget = UniversalTarget.CreateEntity(mCaster.Id);
					RegisterDynamicDatas(Context, this);
				}

				/// <summary>
				/// Builds a new wrapper on each call around a target that names the caster.
				/// </summary>
				public IUniversalTargetProvider GetCasterProvider()
				{
					return new UniversalTargetProviderWrapper(mCasterAsUniversalTarget);
				}

				protected static int UseCaseNumber { get; private set; }

				private static void RegisterDynamicDatas(Common.IDDataRegistrator registrator, SkillShotAbility self)
				{
				}

			}
		}
	}
}
