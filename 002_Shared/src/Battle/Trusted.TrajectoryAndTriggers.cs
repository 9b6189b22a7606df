/*
 * Holds part of the server-side battle logic: a trajectory base class, a family of event triggers,
 * and world-level triggers. A Trajectory takes its geometry from subclasses and its timing from a
 * LifeTimeProvider tied to the world clock. Event triggers follow one path on each update.
 * TriggerAlgorithm.Update cancels the trigger if its owner has died, and otherwise calls
 * CheckEvents. BaseEventTrigger then walks every event of type T, filters it with
 * EvaluateCriteria, publishes its units through PrepareData, and runs the action set. The
 * world-level triggers derive from Trigger and are driven through Start and Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Shared.Battle.Blueprints;


namespace Shared.Battle
{
	public
	partial class Trusted : Common
	{
		protected
		abstract partial class TrajectorySource : Common.IDynamicData, ITrajectoryDData
		{
			///////////////////// IDynamicData ///////////////////
			public
			DeltaTime StartOffset {
				get { return mStartOffset; }
			}

			public
			virtual Common.IDynamicData Clone()
			{
				// Hands back the same instance rather than a copy, so every holder of the clone
				// shares one object unless a subclass overrides this.
				return this;
			}
		}


		/// <summary>
		/// Abstract base for moving paths. Position, tangent and progress come from subclasses,
		/// while age, lifetime and completion are read from mLifeTimeProvider.
		/// </summary>
		[Common.IgnoreAlgorithmAttribute]
		protected
		abstract class Trajectory : Algorithm
		{
			/// <summary>
			/// These two constants mark the end and the start of the progress scale used by
			/// CurProgress and CurProgressTickEnd.
			/// </summary>
			public const float END_PROGRESS = 1.0f;
			public const float START_PROGRESS = 0.0f;

			protected IWorldView mWorld;
			protected LifeTimeProvider mLifeTimeProvider;


			abstract protected ITrajectory TrajectoryImpl { get; }

			abstract public Geom2d.Vector Position { get; }

			abstract public Geom2d.Vector PositionTickEnd { get; }

			abstract public Geom2d.Vector StartPosition { get; }

			abstract public Geom2d.Vector EndPosition { get; }

			abstract public float CurProgress { get; }

			abstract public float CurProgressTickEnd { get; }

			abstract public Geom2d.Vector Tangent { get; }

			abstract public Trajectory Clone();


			/// <summary>
			/// Passes null as the first base argument and takes the world from worldDData. mWorld
			/// must be assigned before InitLifeTime, because the provider is built on it. The
			/// lifetime is anchored at the world's TickStart.
			/// </summary>
			protected
			Trajectory(ITrajectoryDData trajectoryDData, IServerWorldProvider worldDData)
			:   base(null, trajectoryDData)
			{
				mWorld = worldDData.World;
				InitLifeTime(mWorld.TickStart, trajectoryDData.StartOffset, trajectoryDData.LifeTime);
			}

			/// <summary>
			/// The clone keeps the same world reference but gets a new LifeTimeProvider built from
			/// the source's, so the two trajectories do not hold one provider object. No data is
			/// passed to the base.
			/// </summary>
			protected
			Trajectory(Trajectory from)
			:   base(null, null)
			{
				mWorld = from.mWorld;
				mLifeTimeProvider = new LifeTimeProvider(from.mLifeTimeProvider);
			}


			public
			LifeTimeProvider LifeTimeProvider {
				get { return mLifeTimeProvider; }
			}

			public
			DeltaTime Age {
				get { return mLifeTimeProvider.Age; }
			}

			public
			DeltaTime LifeTime {
				get { return mLifeTimeProvider.LifeTime; }
			}

			public
			virtual DeltaTime TimeLeft {
				get { return mLifeTimeProvider.TimeToEnd; }
			}

			public
			virtual bool IsComplete {
				get { return mLifeTimeProvider.IsComplete; }
			}


			/// <summary>
			/// Moves only the start point; the offset and the lifetime set in InitLifeTime stay as
			/// they were.
			/// </summary>
			public
			void ResetStartTime(Time time)
			{
				mLifeTimeProvider.SetStart(time);
			}

			public
			virtual UniversalTarget From {
				get { return TrajectoryImpl.From; }
			}

			public
			virtual UniversalTarget To {
				get { return TrajectoryImpl.To; }
			}


			/// <summary>
			/// Sets the lifetime first, then the start offset, then the start time, all on a fresh
			/// provider bound to mWorld.
			/// </summary>
			void
			InitLifeTime(Time start, DeltaTime startOffset, DeltaTime lifeTime)
			{
				mLifeTimeProvider = new LifeTimeProvider(mWorld);
				mLifeTimeProvider.SetLifeTime(lifeTime);
				mLifeTimeProvider.SetStartOffset(startOffset);
				mLifeTimeProvider.SetStart(start);
			}

			/// <summary>
			/// Returns the signed perpendicular distance from the point to the infinite line
			/// through Position along Tangent, computed as cross(from - Position, Tangent) /
			/// |Tangent|. Example: with Tangent (1,0), Position (0,0) and point (0,2), the result
			/// is (0*0 - 2*1)/1 = -2. Points behind Position are measured against the same line. A
			/// near-zero tangent returns 0.
			/// </summary>
			public float
			DistanceToRay(Geom2d.Vector from)
			{
				Geom2d.Vector t = Tangent;
				if (t.NearZero())
					return 0.0f;

				Geom2d.Vector pos = Position;
				Geom2d.Vector path = from;

				float m = t.Magnitude();
				float ret = path.x * t.y / m - path.y * t.x / m + (t.x * pos.y - t.y * pos.x) / m;

				return ret;
			}

			/// <summary>
			/// Plain Euclidean distance from the point to Position. A near-zero offset
			/// short-circuits to 0 instead of taking the magnitude.
			/// </summary>
			public float
			DistanceFrom(Geom2d.Vector from)
			{
				Geom2d.Vector to = Position - from;

				if (to.NearZero())
					return 0.0f;

				return to.Magnitude();
			}

			/// <summary>
			/// Builds a perpendicular to Tangent whose dot product with it is zero. Example:
			/// tangent (2,4) gives (1,-0.5), normalized to about (0.894,-0.447). When the tangent's
			/// y is 0, the fallback yields (0,1). The result is flipped when needed so that
			/// Cross(normal, tangent) is not negative, which keeps the normal on a consistent side
			/// of the direction of travel.
			/// </summary>
			public Geom2d.Vector
			Normal
			{
				get
				{
					Geom2d.Vector towards = Tangent;

					Geom2d.Vector normal;
					if (towards.y != 0.0f)
					{
						normal.x = 1.0f;
						normal.y = -towards.x / towards.y;
					}
					else
					{
						normal.y = 1.0f;
						normal.x = -towards.y / towards.x;
					}

					normal = normal.Normalized();
					if (Geom2d.Vector.Cross(normal, towards) < 0)
						normal = -normal;

					return normal;
				}
			}
		}
	}



///////////////////////////////////////////////////////////////////////////


	public
	partial class Trusted : Common
	{
		/// <summary>
		/// Реагирует на события группы ApplyStatusEvent (запуск эффекта), сравнивая их с данными.
		/// </summary>
		[System.Runtime.InteropServices.Guid("60E53B57-01A8-4224-91FB-5E131FA12E98")]
		protected 
		class ApplyStatusTrigger : LogicEventTrigger<Events.ApplyStatusEvent, ILogicEventTriggerSData>
		{

			/// <summary>
			/// Adds no filtering of its own; every check comes from LogicEventTrigger for
			/// ApplyStatusEvent.
			/// </summary>
			[MainCtor]
			public
			ApplyStatusTrigger(ILogicEventTriggerSData staticData, IFatAlgorithmContextProvider contextProvider)
				: base(staticData, contextProvider)
			{
			}

			/// <summary>
			/// Each trigger class hides UseCaseNumber with new and copies its parent's value. The
			/// chain ends at TriggerAlgorithm, so every trigger here reports
			/// FatAlgorithm.UseCaseNumber + 1. For example, if that base number is 4, each trigger
			/// reports 5.
			/// </summary>
			static
			ApplyStatusTrigger()
			{
				UseCaseNumber = LogicEventTrigger<Events.ApplyStatusEvent, ILogicEventTriggerSData>.UseCaseNumber;
			}

			protected static new
			int UseCaseNumber { get; private set; }

		}
	}



	public
	partial class Trusted: Common
	{
		/// <summary>
		/// Реагирует на события группы BaseEvent, сравнивая их с данными.
		/// </summary>
		[System.Runtime.InteropServices.Guid("F8D6BE67-E5C4-4B66-BDF8-6EEA7A20B48F")]
		protected
		abstract class BaseEventTrigger<T, ST> : TriggerAlgorithm where T : Events.BaseEvent, IEvent, new() where ST : IBaseEventTriggerSData
		{
			/// <summary>
			/// A typed copy of the static data, so the subclasses can read their own filter fields
			/// without casting.
			/// </summary>
			protected ST mStaticData;

			/// <summary>
			/// These wrappers are registered as dynamic data once, at construction. PrepareData
			/// repoints their Unit on every matching event, so readers see the units of the most
			/// recently prepared event.
			/// </summary>
			readonly IUnitProviderWrapper mEventTarget = new UnitProviderWrapper();
			readonly IUnitProviderWrapper mEventAffector = new UnitProviderWrapper();


			[MainCtor]
			protected
			BaseEventTrigger(ST staticData, IFatAlgorithmContextProvider contextProvider)
				: base(staticData, contextProvider)
			{
				mStaticData = staticData;
				RegisterDynamicDatas(Context, this);
			}

			static
			BaseEventTrigger()
			{
				UseCaseNumber = TriggerAlgorithm.UseCaseNumber;
			}

			protected static new
			int UseCaseNumber { get; private set; }


			/// <summary>
			/// Called with self set to null, it registers the same keys with null values, so the
			/// keys can be declared without an instance.
			/// </summary>
			static protected
			void RegisterDynamicDatas(IDDataRegistrator registrator, BaseEventTrigger<T, ST> self)
			{
				DynamicDataHelper.RegisterDData<IUnitProvider>(registrator, self != null ? self.mEventAffector : null, "5BC1E494-88CB-44E6-9A8A-CC43A3EFABE7", "Logic Event: Affector UnitData");
				DynamicDataHelper.RegisterDData<IUnitProvider>(registrator, self != null ? self.mEventTarget : null, "D71887B7-4FB0-40FF-8135-D8967D2F9F26", "Logic Event: Target UnitData");
			}


			/// <summary>
			/// Resolves the target before the affector. If the affector is missing, the method
			/// returns false after mEventTarget has already been updated.
			/// </summary>
			protected virtual
			bool PrepareData(T evt)
			{
				IUnitImpl targetUnit = Context.World.FindUnit(evt.TargetId);
				if (targetUnit == null)
					return false;
				mEventTarget.Unit = targetUnit;

				IUnitImpl affectorUnit = Context.World.FindUnit(evt.AffectorId);
				if (affectorUnit == null)
					return false;
				mEventAffector.Unit = affectorUnit;

				return true;
			}


			/// <summary>
			/// Runs the cheap id comparisons first and then the checks that need units.
			/// affectorUnit, targetUnit and casterUnit are passed by ref, so each unit is looked up
			/// at most once and reused by later checks. casterUnit starts from Context.Caster.Unit.
			/// </summary>
			protected virtual 
			bool EvaluateCriteria(T evt)
			{
				ID<IEntity> idCaster = Context.Caster.UnitId;

				// An Ignore flag passes, True requires equal ids, and False requires different ids.
				if (!CheckUnitsEquality(mStaticData.AffectorIsCaster, evt.AffectorId, idCaster))
					return false;
				if (!CheckUnitsEquality(mStaticData.TargetIsCaster, evt.TargetId, idCaster))
					return false;
				if (!CheckUnitsEquality(mStaticData.AffectorIsTarget, evt.AffectorId, evt.TargetId))
					return false;

				IUnitImpl casterUnit = Context.Caster.Unit;
				IUnitImpl affectorUnit = null;
				IUnitImpl targetUnit = null;

				if(!CheckAntagonism(mStaticData.AffectorToCasterAntagonism, evt.AffectorId, idCaster, ref affectorUnit, ref casterUnit))
					return false;
				if (!CheckAntagonism(mStaticData.TargetToCasterAntagonism, evt.TargetId, idCaster, ref targetUnit, ref casterUnit))
					return false;
				if (!CheckAntagonism(mStaticData.AffectorToTargetAntagonism, evt.AffectorId, evt.TargetId, ref affectorUnit, ref targetUnit))
					return false;

				if (!CheckUnitClassType(mStaticData.CasterClassType, idCaster, ref casterUnit))
					return false;
				if (!CheckUnitClassType(mStaticData.AffectorClassType, evt.AffectorId, ref affectorUnit))
					return false;
				if (!CheckUnitClassType(mStaticData.TargetClassType, evt.TargetId, ref targetUnit))
					return false;

				if (!CheckSummonOwnerhsipState(mStaticData.Affector_vs_Caster_Ownership, evt.AffectorId, idCaster, ref affectorUnit, ref casterUnit))
					return false;
				if (!CheckSummonOwnerhsipState(mStaticData.Target_vs_Caster_Ownership, evt.TargetId, idCaster, ref targetUnit, ref casterUnit))
					return false;
				if (!CheckSummonOwnerhsipState(mStaticData.Affector_vs_Target_Ownership, evt.AffectorId, evt.TargetId, ref affectorUnit, ref targetUnit))
					return false;

				return true;
			}

			/// <summary>
			/// FirstIsOwner passes only when the second unit has a spawner controller whose
			/// SpawnOwnerId equals id1; SecondIsOwner is the mirror case. A unit without a spawner
			/// controller, a unit that cannot be found, or any other flag value gives false.
			/// </summary>
			private
			bool CheckSummonOwnerhsipState(TriggerSummonOwnershipFlag flag, ID<IEntity> id1, ID<IEntity> id2, ref IUnitImpl u1, ref IUnitImpl u2)
			{
				if (flag == TriggerSummonOwnershipFlag.Ignore)
				{
					return true;
				}
				else if (flag == TriggerSummonOwnershipFlag.FirstIsOwner)
				{
					if (u2 == null) { u2 = Context.World.FindUnit(id2); }
					if (u2 == null)
					{
						DBG.Diagnostics.Assert(false, "UnitData is null, Id: {0}", id2);
						return false;
					}
					return (u2.TrustedSpawnerController != null) && (u2.TrustedSpawnerController.SpawnOwnerId == id1);
				}
				else if (flag == TriggerSummonOwnershipFlag.SecondIsOwner)
				{
					if (u1 == null) { u1 = Context.World.FindUnit(id1); }
					if (u1 == null)
					{
						DBG.Diagnostics.Assert(false, "UnitData is null, Id: {0}", id1);
						return false;
					}
					return (u1.TrustedSpawnerController != null) && (u1.TrustedSpawnerController.SpawnOwnerId == id2);
				}

				return false;
			}

			/// <summary>
			/// Unknown means no class filter. Otherwise the unit is resolved and must match the
			/// flag through ClassType.Matches.
			/// </summary>
			private
			bool CheckUnitClassType(UnitClassType flag, ID<IEntity> id, ref IUnitImpl unit)
			{
				if (flag == UnitClassType.Unknown)
				{
					return true;
				}

				if (unit == null) { unit = Context.World.FindUnit(id); }
				if (unit == null)
				{
					DBG.Diagnostics.Assert(false, "UnitData is null, Id: {0}", id);
					return false;
				}

				if (unit.ClassType.Matches(flag))
				{
					return true;
				}

				return false;
			}

			/// <summary>
			/// Ignore always passes. True fails only when the ids differ, and False fails only when
			/// they are equal.
			/// </summary>
			protected
			bool CheckUnitsEquality(TriggerCheckFlag flag, ID<IEntity> id1, ID<IEntity> id2)
			{
				return !(
						(flag == TriggerCheckFlag.True && id1 != id2) 
					||	(flag == TriggerCheckFlag.False && id1 == id2)
				);
			}

			/// <summary>
			/// Ignore skips the unit lookups entirely. For any other flag, both units must exist,
			/// and the relation is decided by the battle topology from the units' roles. Flag
			/// values other than Enemy, Ally and Neutral pass.
			/// </summary>
			protected
			bool CheckAntagonism(TriggerCheckAntagonism flag, ID<IEntity> id1, ID<IEntity> id2, ref IUnitImpl u1, ref IUnitImpl u2)
			{
				if (flag == TriggerCheckAntagonism.Ignore)
					return true;

				if (u1 == null) { u1 = Context.World.FindUnit(id1); }
				if (u2 == null) { u2 = Context.World.FindUnit(id2); }

				if (u1 == null)
				{
					DBG.Diagnostics.Assert(false, "UnitData is null, Id: {0}", id1);
					return false;
				}
				if (u2 == null)
				{
					DBG.Diagnostics.Assert(false, "UnitData is null, Id: {0}", id2);
					return false;
				}
				BattleTopology topology = Context.World.Topology;

				return !(
						(flag == TriggerCheckAntagonism.Enemy && !topology.IsEnemy(u1.Role, u2.Role))
					||	(flag == TriggerCheckAntagonism.Ally && !topology.IsAlly(u1.Role, u2.Role))
					||	(flag == TriggerCheckAntagonism.Neutral && !topology.IsNeutral(u1.Role, u2.Role))
				);
			}

			/// <summary>
			/// Same pattern as CheckUnitsEquality, applied to a bool: Ignore passes, True needs val
			/// to be true, and False needs it to be false.
			/// </summary>
			protected
			bool CompareValue(TriggerCheckFlag flag, bool val)
			{
				return !(
						(flag == TriggerCheckFlag.True && !val)
					||	(flag == TriggerCheckFlag.False && val)
				);
			}


			/// <summary>
			/// Looks at every event of type T held by the event manager. Each event that passes is
			/// handled on its own, so two matching events in one update run the actions twice.
			/// </summary>
			protected override 
			void CheckEvents()
			{
				foreach (T evt in Context.World.EventManager.Events<T>())
					ProcessEvent(evt);
			}

			/// <summary>
			/// The filters run before PrepareData, so the published units are only overwritten by
			/// events that pass.
			/// </summary>
			protected virtual
			void ProcessEvent(T evt)
			{
				if (!EvaluateCriteria(evt))
					return;

				if (!PrepareData(evt))
					return;

				InvokeActions();
			}

		}
	}


	public
	partial class Trusted : Common
	{
		/// <summary>
		/// Реагирует на нанесение урона (положительное или отрицательное) группы ChangeHPEvent.
		/// Сравнивает группу событий с заранее заданными параметрами.
		/// </summary>
		[System.Runtime.InteropServices.Guid("0D493E48-7C89-4315-9D0A-9F2010F564DA")]
		protected 
		class ChangeHPTrigger : LogicEventTrigger<Events.ChangeHPEvent, IChangeHPTriggerSData>
		{
			/// <summary>
			/// Registered as dynamic data in the constructor. It holds the negated HP change of the
			/// last event that matched.
			/// </summary>
			protected ChangeHPEventValue mEventValue = new ChangeHPEventValue(0);

			[MainCtor]
			public
			ChangeHPTrigger(IChangeHPTriggerSData staticData, IFatAlgorithmContextProvider contextProvider)
				: base(staticData, contextProvider)
			{
				RegisterDynamicDatas(Context, this);
			}

			static
			ChangeHPTrigger()
			{
				UseCaseNumber = LogicEventTrigger<Events.ChangeHPEvent, IChangeHPTriggerSData>.UseCaseNumber;
			}

			protected static new
			int UseCaseNumber { get; private set; }


			static private
			void RegisterDynamicDatas(IDDataRegistrator registrator, ChangeHPTrigger self)
			{
				DynamicDataHelper.RegisterDData<IChangeHPEventValue>(registrator, self != null ? self.mEventValue : null, "6A1ECCFC-86E4-4F92-8BB0-43D17D6ED9F9", "ChangeHP Event: Value");
			}

			/// <summary>
			/// Adds three checks after the shared filters: the change-type mask, the damage flag,
			/// and rejection of zero-sized changes unless CatchZero is set.
			/// </summary>
			protected override 
			bool EvaluateCriteria(Events.ChangeHPEvent evt)
			{
				if (!base.EvaluateCriteria(evt))
					return false;

				if (!CompateType(mStaticData.ChangeType, evt.ChangeType))
					return false;

				if (!CompareValue(mStaticData.IsDamage, evt.IsDamage))
					return false;
					
				if (!mStaticData.CatchZero && evt.ChangeHP == 0) // Ignore filter
					return false;

				return true;
			}

			bool CompateType(ChangeHPType checkTypes, ChangeHPType type)
			{
				// ChangeType is a bit mask. No bits accept any type; otherwise any shared bit is
				// enough.
				if (checkTypes == 0)
					return true;

				return ((checkTypes & type) > 0);
			}

			/// <summary>
			/// Publishes the sign-flipped change. For example, a ChangeHP of -30 is stored as 30.
			/// </summary>
			protected override 
			bool PrepareData(Events.ChangeHPEvent evt)
			{
				if (!base.PrepareData(evt))
					return false;

				mEventValue.SetValue(-evt.ChangeHP);

				return true;
			}


			/// <summary>
			/// Unlike TrajectorySource, Clone here returns a new object carrying the current Value.
			/// </summary>
			protected
			class ChangeHPEventValue : IIntValueDData, IChangeHPEventValue
			{
				public
				ChangeHPEventValue(int val)
				{
					SetValue(val);
				}

				public
				int Value { get; private set; }

				public
				void SetValue(int val)
				{
					Value = val;
				}

				public
				IDynamicData Clone()
				{
					return new ChangeHPEventValue(Value);
				}
			}
		}
	}



	public
	partial class Trusted : Common
	{
		/// <summary>
		/// Реагирует на события группы KillingEvent, сравнивая их с данными.
		/// </summary>
		[System.Runtime.InteropServices.Guid("D8AA358E-0D86-4717-A730-A0B92E9F136F")]
		protected 
		class KillingTrigger : LogicEventTrigger<Events.KillingEvent, ILogicEventTriggerSData>
		{

			[MainCtor]
			public
			KillingTrigger(ILogicEventTriggerSData staticData, IFatAlgorithmContextProvider contextProvider)
				: base(staticData, contextProvider)
			{
			}

			static
			KillingTrigger()
			{
				UseCaseNumber = LogicEventTrigger<Events.KillingEvent, ILogicEventTriggerSData>.UseCaseNumber;
			}

			protected static new
			int UseCaseNumber { get; private set; }

		}
	}



	public
	partial class Trusted : Common
	{
		/// <summary>
		/// Реагирует на события группы LethalDamageEvent, сравнивая их с данными.
		/// </summary>
		[System.Runtime.InteropServices.Guid("E90C59A5-7862-4078-A7E9-567C10F06561")]
		protected 
		class LethalDamageTrigger : LogicEventTrigger<Events.LethalDamageEvent, ILogicEventTriggerSData>
		{
			[MainCtor]
			public
			LethalDamageTrigger(ILogicEventTriggerSData staticData, IFatAlgorithmContextProvider contextProvider)
				: base(staticData, contextProvider)
			{
			}

			static
			LethalDamageTrigger()
			{
				UseCaseNumber = LogicEventTrigger<Events.LethalDamageEvent, ILogicEventTriggerSData>.UseCaseNumber;
			}

			protected static new
			int UseCaseNumber { get; private set; }

		}
	}


	public
	partial class Trusted : Common
	{
		/// <summary>
		/// Реагирует на события группы LevelUpEvent, сравнивая их с данными.
		/// </summary>
		[System.Runtime.InteropServices.Guid("B455DD03-4B77-4D3C-AF86-07C94E415C40")]
		protected 
		class LevelUpTrigger : BaseEventTrigger<Events.LevelUpEvent, IBaseEventTriggerSData>
		{
			/// <summary>
			/// Derives directly from BaseEventTrigger, so only the unit, relation, class and
			/// ownership filters apply; there are no ability or status checks.
			/// </summary>
			[MainCtor]
			public
			LevelUpTrigger(IBaseEventTriggerSData staticData, IFatAlgorithmContextProvider contextProvider)
				: base(staticData, contextProvider)
			{
			}

			static
			LevelUpTrigger()
			{
				UseCaseNumber = BaseEventTrigger<Events.LevelUpEvent, IBaseEventTriggerSData>.UseCaseNumber;
			}

			protected static new
			int UseCaseNumber { get; private set; }
		}
	}


	public
	partial class Trusted : Common
	{
		/// <summary>
		/// Реагирует на события группы LogicEvent, сравнивая их с данными.
		/// </summary>
		[System.Runtime.InteropServices.Guid("FB6542A3-77C2-4A79-BB70-DFCF2652A282")]
		protected
		abstract class LogicEventTrigger<T, ST> : BaseEventTrigger<T, ST> where T : Events.LogicEvent, IEvent, new() where ST : ILogicEventTriggerSData
		{
			[MainCtor]
			protected
			LogicEventTrigger(ST staticData, IFatAlgorithmContextProvider contextProvider)
				: base(staticData, contextProvider)
			{
			}

			static
			LogicEventTrigger()
			{
				UseCaseNumber = BaseEventTrigger<T, ST>.UseCaseNumber;
			}

			protected static new
			int UseCaseNumber { get; private set; }


			/// <summary>
			/// Runs after the base unit checks. It then requires the attack flag, the ability list
			/// and the status filter to pass, in that order.
			/// </summary>
			protected override
			bool EvaluateCriteria(T evt)
			{
				if (!base.EvaluateCriteria(evt))
					return false;

				if (!CheckAbilityIsAttack(evt.AbilityId))
					return false;

				if (!CheckAbility(evt.AbilityId))
					return false;

				if (!CheckStatus(evt))
					return false;

				return true;
			}


			/// <summary>
			/// Ignore passes without a lookup. Otherwise the ability's flags must be found, and
			/// CFlags.IsBit(flags, 0), read as the attack bit, must agree with the True or False
			/// setting. An ability whose flags cannot be found fails.
			/// </summary>
			bool CheckAbilityIsAttack(int abilityId)
			{
				if (mStaticData.AbilityIsAttack == TriggerCheckFlag.Ignore)
					return true;

				uint flags = 0;
				if (StaticDataFactory.Instance.GetAbilityFlags(abilityId, out flags))
				{
					bool isAttack = CFlags.IsBit(flags, 0);
					if ((mStaticData.AbilityIsAttack == TriggerCheckFlag.True && isAttack)
						|| (mStaticData.AbilityIsAttack == TriggerCheckFlag.False && !isAttack))
						return true;
				}

				return false;
			}

			/// <summary>
			/// Cached state for CheckAbility: whether the check is active, whether a configured
			/// name failed to resolve, and the resolved ids.
			/// </summary>
			bool mNeedCheckAbility = true;
			bool mAbilityNotFound = false;
			int[] mAbilityIds;
			/// <summary>
			/// The first call with no ability names switches this check off for good. Names are
			/// resolved once, after trimming. Example: " A" and "B " are looked up as "A" and "B",
			/// and an event passes if its id equals either one. A single unknown name, or an empty
			/// list, sets mAbilityNotFound, so this check fails for every later event. Negative
			/// event ids always fail while the check is active.
			/// </summary>
			bool CheckAbility(int abilityId)
			{
				if (mNeedCheckAbility && !mStaticData.HasAbilityNames)
					mNeedCheckAbility = false;

				if (!mNeedCheckAbility)
					return true;

				if (abilityId < 0)
					return false;

				if (mAbilityNotFound)
					return false;

				// lazy initialization of event's AbilityIds
				if (mAbilityIds == null)
				{
					string[] names = mStaticData.AbilityNames;
					mAbilityIds = new int[names.Length];

					for (int i = 0; i < names.Length; i++)
					{
						string name = names[i].Trim();
						int id = StaticDataFactory.Instance.GetAbilityId(name);
						if (id < 0)
						{
							DBG.Diagnostics.Assert(false, "Ability {0} not found", name);
							mAbilityNotFound = true;
							return false;
						}

						mAbilityIds[i] = id;
					}
				}

				if (mAbilityIds == null || mAbilityIds.Length == 0)
				{
					mAbilityNotFound = true;
					return false;
				}

				for (int i = 0; i < mAbilityIds.Length; i++)
				{
					if (abilityId == mAbilityIds[i])
						return true;
				}

				return false;
			}


			/// <summary>
			/// Switched off permanently when there are neither status names nor tags. When active,
			/// an event without a status fails. A tag match is tried first, then a non-empty name
			/// listed in the static data.
			/// </summary>
			bool mNeedCheckStatus = true;
			bool CheckStatus(T evt)
			{
				if (mNeedCheckStatus && !mStaticData.HasStatusNames && mStaticData.StatusTags == 0)
					mNeedCheckStatus = false;

				if (!mNeedCheckStatus)
					return true;

				if (evt.Status == null)
					return false;

				if (mStaticData.StatusTags != 0 && evt.Status.HasTags(mStaticData.StatusTags))
					return true;

				if (string.IsNullOrEmpty(evt.Status.Name))
					return false;

				if (mStaticData.HasStatusName(evt.Status.Name))
					return true;

				return false;
			}

		}
	}



	public
	partial class Trusted : Common
	{
		/// <summary>
		/// Базовый класс триггера.
		/// </summary>
		[System.Runtime.InteropServices.Guid("A9F56C48-C34F-4F5D-92FD-340E5A1C55C4")]
		protected 
		abstract class TriggerAlgorithm : FatAlgorithm, ITrigger
		{
			/// <summary>
			/// A fresh id is created from the world in the main constructor and exposed only
			/// through ITrigger.Id.
			/// </summary>
			ID<ITrigger>  mTriggerId;
			
			/// <summary>
			/// Stays null when the static data's action set is invalid; InvokeActions then does
			/// nothing.
			/// </summary>
			readonly ActionSets.SimpleActionSet mActions;


			/// <summary>
			/// Set by the static constructor to this class's use-case number.
			/// </summary>
			[UseCaseField("Trigger")]
			protected static readonly int mUseCaseTrigger;


			TriggerAlgorithm(ID<ITrigger> id, ITriggerSData staticData, IFatAlgorithmContextProvider contextProvider)
			:   base(staticData, contextProvider)
			{
				mTriggerId = id;
			}

			/// <summary>
			/// SetForceCloneDataSources is called before the action set is built from the same
			/// ContextProvider.
			/// </summary>
			[MainCtor]
			protected
			TriggerAlgorithm(ITriggerSData staticData, IFatAlgorithmContextProvider contextProvider)
			:   this(new ID<ITrigger>(contextProvider.DDataContext.World), staticData, contextProvider)
			{
				Context.SetForceCloneDataSources();

				if(staticData.Actions.IsValid)
				{
					mActions = AlgoFactory.Instance.Build<ActionSets.SimpleActionSet>(staticData.Actions, ContextProvider);
					DBG.Diagnostics.Assert(mActions != null);
				}
			}

			static
			TriggerAlgorithm()
			{
				UseCaseNumber = FatAlgorithm.UseCaseNumber + 1;
				mUseCaseTrigger = UseCaseNumber;
			}

			protected static new
			int UseCaseNumber { get; private set; }


			ID<ITrigger>
			ITrigger.Id {
				get { return mTriggerId; }
			}


			/// <summary>
			/// Once the owner of the parent context is not alive, the trigger cancels itself and
			/// stops reading events for that update.
			/// </summary>
			protected
			override 
			void Update()
			{
				if (!Context.Parent.Owner.IsAlive)
				{
					Cancel();
					return;
				}

				CheckEvents();
			}

			abstract protected void CheckEvents();


			protected virtual
			void InvokeActions()
			{
				if (mActions != null)
					mActions.InvokeActions();
			}


			void
			ITrigger.Cancel()
			{
				Cancel();
			}

			bool ITrigger.IsDead
			{
				get { return IsDead; }
			}
		}
	}


	public
	partial class Trusted : Common
	{
		/// <summary>
		/// Ends the battle when no non-environment player has been connected for long enough.
		/// Checks run once per PlayersCheckPeriod.
		/// </summary>
		protected
		class BattleAutoFinishTrigger : Trigger
		{

			/// <summary>
			/// Set after FinishBattle so that the battle is finished only once.
			/// </summary>
			bool mFinished = false;

			Time mNextCheckTime = Time.Zero;
			Time mLastSuccessCheckTime = Time.Zero;

			public
			BattleAutoFinishTrigger(ITrustedWorldController world)
			:   base(world)
			{
			}

			/// <summary>
			/// Schedules the first check one period after the current tick end and counts the start
			/// as the last time a player was seen.
			/// </summary>
			public override
			bool Start()
			{
				mNextCheckTime = mWorld.TickEnd + mWorld.MissionConstants.PlayersCheckPeriod;
				mLastSuccessCheckTime = mWorld.TickEnd;
				return true;
			}

			/// <summary>
			/// Example: with a check period of 5 and an inactivity period of 20, if a player was
			/// last seen at 100, no finish happens before a check at or after 125. Any connected
			/// player found during a check resets the last-seen time.
			/// </summary>
			public override
			void Tick()
			{
				if (mFinished)
					return;

				if (mWorld.TickEnd < mNextCheckTime)
					return;

				mNextCheckTime = mWorld.TickEnd + mWorld.MissionConstants.PlayersCheckPeriod;

				foreach(BattleTopology.PlayerRole role in mWorld.Topology.EnumeratePlayers())
				{
					// The environment role is skipped, so only real player roles count as
					// connected.
					if (
						mWorld.Topology.GetEnviromentRole() != role // ignore self
					&&  mWorld.ClientDB.IsConnected(role))
					{
						mLastSuccessCheckTime = mWorld.TickEnd;
						return;                            
					}
				}

                if (mWorld.TickEnd < mLastSuccessCheckTime + mWorld.MissionConstants.PlayersInactivityPeriod + mWorld.MissionConstants.PlayersCheckPeriod)
                    return;

                Log.i("Automatically finish battle due to no connected players. No winners.");
                mWorld.FinishBattle(0);
                mFinished = true;
            }
        }
    }


	public
	partial class Trusted : Common
	{
		protected
		class BattleStageTrigger : Trigger
		{
			/// <summary>
			/// Keeps the spawn blueprint from being sent more than once per trigger.
			/// </summary>
			private bool _isMinionsStartSpawned;

			public
			BattleStageTrigger(ITrustedWorldController world)
				:   base(world)
			{
			}


			public override bool Start()
			{
				return true;
			}

			/// <summary>
			/// Reads only the first StartSpawnMinionsEvent to learn whether any exists. Once one is
			/// seen, the blueprint is sent and later ticks do nothing.
			/// </summary>
			public override void Tick()
			{
				if (!_isMinionsStartSpawned)
				{
					var eventsEnum = mWorld.EventManager.Events<Events.StartSpawnMinionsEvent>().GetEnumerator();
					eventsEnum.MoveNext();
					if (eventsEnum.Current != null)
					{
						mWorld.SendBluePrint(StartSpawnMinions.Construct());
						_isMinionsStartSpawned = true;
					}
				}
			}
		}
	}


	public
	partial class Trusted : Common
	{
		protected
		class CollideTrigger : Trigger
		{
			public
			CollideTrigger(ITrustedWorldController world)
				:   base(world)
			{
			}


			/// <summary>
			/// Start always succeeds and Tick does nothing, so this trigger has no effect while it
			/// runs.
			/// </summary>
			public override
			bool Start()
			{
				return true;
			}

			public override
			void Tick()
			{
			}
		}
	}



	public
	partial class Trusted : Common
	{
		protected
		partial class DebugControlledHeroDataTrigger : DebugEventTrigger
		{
			/// <summary>
			/// Maps a hero id to the last unit it applied a status to. Entries are only added or
			/// overwritten here, so a target stays shown until a newer one is recorded.
			/// </summary>
			System.Collections.Generic.Dictionary<ID<IEntity>, ID<IEntity>> lastAttackTargets = new System.Collections.Generic.Dictionary<ID<IEntity>, ID<IEntity>>();
			public
			DebugControlledHeroDataTrigger(ITrustedWorldController world)
			: base(world)
			{
			}

			/// <summary>
			/// Creates the debug panel for the role and flushes it before the base class records
			/// the subscription.
			/// </summary>
			override public
			bool SubscribePlayerRole(BattleTopology.PlayerRole role)
			{
				mWorld.XDebug.InstantiatePrefab(role, "ControlledHeroData", "DebugGUI/ControlledHeroDebugData", Geom2d.Vector.Zero, -1);
				mWorld.XDebug.Flush(role);

				return base.SubscribePlayerRole(role);
			}

			override public
			bool UnsubscribePlayerRole(BattleTopology.PlayerRole role)
			{
				mWorld.XDebug.DestroyInstance(role, "ControlledHeroData");
				mWorld.XDebug.Flush(role);

				return base.UnsubscribePlayerRole(role);
			}


			/// <summary>
			/// When the role controls no hero, the Invalid id is used for both event matching and
			/// the target lookup. The target debug is sent only when a target has been recorded for
			/// the current hero.
			/// </summary>
			override protected
			void tick(BattleTopology.PlayerRole role)
			{
				IUnitImpl activeHero = mWorld.ClientDB.GetPlayerRoleControlledHeroSet(role).CurrentHero;
				ID<IEntity> unitID = (activeHero != null) ? activeHero.Id : ID<IEntity>.Invalid;

				processEvents(unitID);

				sendActiveHeroDebug(role, unitID);

				ID<IEntity> targetID;
				if(lastAttackTargets.TryGetValue(unitID, out targetID))
					sendTargetDebug(role, targetID);

				mWorld.XDebug.Flush(role);
			}


			/// <summary>
			/// Records only the first ApplyStatusEvent in which the hero applies a status to
			/// another unit; the loop stops there.
			/// </summary>
			void
			processEvents(ID<IEntity> unitID)
			{
				foreach(var evt in mWorld.EventManager.Events<Events.ApplyStatusEvent>())
				{
					if(evt.AffectorId == unitID && evt.TargetId != unitID)
					{
						lastAttackTargets[unitID] = evt.TargetId;
						break;
					}
				}
			}
		}
	}
}
