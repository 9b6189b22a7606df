/*
 * Declares, inside the partial class Common, the contracts that battle code works against: a
 * movement and passability service, per-entity components, trusted-side and untrusted-side
 * transports, statistics, and many data descriptions. Many data interfaces combine IDataStruct
 * with IStaticData or IResourceData and add a few typed fields, often AlgorithmID handles rather
 * than raw numbers. Resource forms such as ITargetSelectorGeomResData mirror runtime forms,
 * swapping float fields for ResourceID. IWorld ties the services together by exposing IMovement, a
 * base unit selector, statistics and geometry. The enums at the end supply indices and counters
 * such as _COUNT and MAX.
 */
using BattleMonitor;
using Geom2d;
using Shared.BinarySerializer;
using Color32 = UnityEngine.Color32;
using Shared.Battle.Components;
using Shared.Protocol;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		/// <summary>
		/// Tracks bodies by team, radius and position and answers passability queries. AddUser
		/// registers a body and returns the ID that every per-user call below takes, and RemoveUser
		/// ends that registration. IsPointPassable and ClosestPassablePoint take team and radius
		/// directly, so a spot can be tested before any user is placed there.
		/// </summary>
		public interface IMovement
		{
			/// <summary>
			/// Keep the returned ID: every later per-user call, including RemoveUser, is keyed by
			/// it.
			/// </summary>
			ID<IMovementUser> AddUser(int teamID, float radius, Vector position);

			void RemoveUser(ID<IMovementUser> id);

			/// <summary>
			/// Sets the position without a hasCollision output, unlike Move, MoveNoSlide and
			/// Teleport.
			/// </summary>
			void ForcedMove(ID<IMovementUser> id, Vector position);

			//Если во время движения найдено препятствие, сдвигаемся максимально вдоль направления, без отскока.
			Vector Move(ID<IMovementUser> id, Vector newPosition, out bool hasCollision);

			//Двигаемся прямо, в случае столкновения - остаемся на месте.
			Vector MoveNoSlide(ID<IMovementUser> id, Vector newPosition, out bool hasCollision);

			//Телепортируем юнита в указанную точку. Если точка должна быть проходима, но сама недоступна, ищем ближайшую с проходимой областью
			Vector Teleport(ID<IMovementUser> id, Vector newPosition, out bool hasCollision);

			//Предлагает до первого препятствия или до достижения lookDistance двигаться параллельно от курсу, в сторону цели. Если прямо двигаться не получается, то по касательной
			Vector LocalAvoidance(ID<IMovementUser> id, float lookDistance, Vector toGoPosition);

			/// <summary>
			/// Takes no team or radius, only the id from AddUser and a test point;
			/// maxDistanceFromUser bounds how far from the user the answer may lie.
			/// </summary>
			Vector ClosestPassablePointToPointNearUser(ID<IMovementUser> id, Vector testPosition, float maxDistanceFromUser);

			//Проверяет, находиться ли юнит в кусте
			bool IsInBush(ID<IMovementUser> id, out int bushID);

			//Возращает ID зоны проходимости, в которой расположен юнит
			int AreaID(ID<IMovementUser> id);

			//Проверяет, можно ли телепортировать юнита в определённую точку
			bool IsPointPassable(int teamID, float radius, Vector position);

			//Если точка непроходима, находит ближайшую проходимую
			Vector ClosestPassablePoint(int teamID, float radius, Vector position, out bool found);

			//Устанавливает области флагов проходимости
			void SetAreaPassability(int teamID, int areaId, bool value);

			//Основной интерефейс для установки разрешения точкам сохранять свойства проходимости из запечённых областей
			void SetAreaPassabilityMask(int areaId, int value, int mask);
		}

		/// <summary>
		/// Through ITDispatchSData this also carries TrajectoryProviderId, DispatchFxActions and
		/// IsMaterial. MaxUnitsCount and GeomPredicate are AlgorithmID handles, not a count or a
		/// shape held directly. PriorityPredicates is an array, so several predicates can be
		/// listed.
		/// </summary>
		protected interface IMultiTargetTDispatchSData : IDataStruct, IFatAlgorithmSData, IStaticData, ILogicTDispatchSData, ITDispatchSData
		{
			AlgorithmID[] PriorityPredicates { get; }
			AlgorithmID GeomPredicate { get; }
			AlgorithmID MaxUnitsCount { get; }
			DistanceSortType TargetsDistanceSort { get; }
			bool NotIgnoreUnaffectable { get; }
		}

		protected interface IObjectSelectorPredicate
		{
			bool Check(IUnit unit);
		}

		/// <summary>
		/// Units is a read-only view of the candidate pool. SelectUnits filters it either by a
		/// Predicate&lt;TUnit&gt; or by a UnitClassValue mask. The absolute flag defaults to true,
		/// so a caller passing only a mask gets that mode. TargetsTemp filters by player role and a
		/// RoleClassSideObjectSelectorPredicate.
		/// </summary>
		protected interface IObjectSelector<TUnit> where TUnit : class
		{
			ReadOnlyCollection<TUnit> Units { get; }
			IEnumerable<TUnit> SelectUnits(Predicate<TUnit> pred);
			IEnumerable<TUnit> SelectUnits(UnitClassValue mask, bool absolute = true);
			IEnumerable<TUnit> TargetsTemp(BattleTopology.PlayerRole player, ObjectSelectors.RoleClassSideObjectSelectorPredicate pred);
		}

		/// <summary>
		/// Radius and step are plain floats here rather than AlgorithmID handles, and
		/// OriginProviderId names a provider by integer id.
		/// </summary>
		protected interface IPanicStrategySData : IDataStruct, IBehaviourStrategySData, IImpactSData, IStaticData
		{
			int OriginProviderId { get; }
			float MovingZoneRadius { get; }
			float StepDistance { get; }
		}

		/// <summary>
		/// CollisionEnabled is the only property in this file with a setter.
		/// </summary>
		public interface IPathFinder
		{
			bool HasCollision(Geom2d.Vector position);
			bool CollisionEnabled { get; set; }
		}

		protected interface IPlayAnimationSData : IDataStruct, IImpactSData, IStaticData
		{
			byte Animation { get; }
		}

		protected interface IPointTrajectoryDDataSourceSData : IDataStruct, IStaticData
		{
			int GeomProviderId { get; }
			AlgorithmID LifeTime { get; }
			bool FixedPosition { get; }
		}

		/// <summary>
		/// UnitDescriptionID is a short, as in ISummonSData, and the animations are byte ids.
		/// Restrictions is the IInitRestrictions interface here, whereas ISummonSData holds the
		/// InitRestrictions type.
		/// </summary>
		protected interface IPolymorphSData : IDataStruct, IImpactSData, IStaticData
		{
			short UnitDescriptionID { get; }
			byte StartAnimationID { get; }
			byte DeathAnimationID { get; }
			bool LockUseAbilities { get; }
			IInitRestrictions Restrictions { get; }
		}

		/// <summary>
		/// Nested in Common, this name hides Shared.Battle.Components.IPositionComponent for code
		/// inside Common, so an unqualified IPositionComponent there means this extended form. It
		/// adds a PositionChanged event carrying a Vector, a timed SetPosition with a rotation, and
		/// sampling by a float parameter through GetPosition and GetMoveDirection.
		/// </summary>
		protected interface IPositionComponent : Shared.Battle.Components.IPositionComponent
		{
			event Action<Vector> PositionChanged;

			/// <summary>
			/// Returns bool rather than void, so callers can branch on the outcome.
			/// </summary>
			bool SetPosition(TimeSpan timeSpan, Vector position, Rotation rotation);

			void FinalizeChunk();

			Vector GetPosition(float t);
			Vector GetMoveDirection(float t);

			Vector ChunkPath { get; }
		}

		protected interface IPositionForceFieldSData : IDataStruct, IImpactSData, IStaticData
		{
			int TrajectoryProviderId { get; }
			AlgorithmID Velocity { get; }
			AlgorithmID Border { get; }
		}

		/// <summary>
		/// DataSource is an integer id. IPredicate2SData extends this interface with DataSource2,
		/// so a two-source predicate also carries the first source.
		/// </summary>
		protected interface IPredicate1SData : IDataStruct, IPredicateSData, IStaticData
		{
			int DataSource { get; }
		}

		protected interface IPredicate2SData : IDataStruct, IPredicate1SData, IPredicateSData, IStaticData
		{
			int DataSource2 { get; }
		}

		/// <summary>
		/// A recipe is a description listing IRecipeData entries, each tagged with a byte Level and
		/// SubLevel and naming its components.
		/// </summary>
		protected interface IRecipe : IDescriptionBase
		{
			IEnumerable<IRecipeData> Data { get; }
		}

		public interface IRecipeData
		{
			byte Level { get; }
			byte SubLevel { get; }

			IEnumerable<IRecipeItemData> Components { get; }
		}

		/// <summary>
		/// Count is a byte, so one item entry can ask for at most 255 of a component.
		/// </summary>
		public interface IRecipeItemData
		{
			short ComponentId { get; }
			byte Count { get; }
		}

		/// <summary>
		/// Through ITrajectoryGeomPredicateSData the rectangle also gets TrajectoryProviderId, Dx
		/// and Dy. Width, height and rotation are AlgorithmID handles, not fixed numbers.
		/// </summary>
		protected interface IRectGeomPredicateSData : IDataStruct, IBaseGeomPredicateSData, ITrajectoryGeomPredicateSData, IStaticData
		{
			AlgorithmID Width { get; }
			AlgorithmID Height { get; }
			AlgorithmID Rotation { get; }
		}

		/// <summary>
		/// Lists both the nested IPositionComponent above and the Components version, and adds
		/// RotateToDirection and HasMovements.
		/// </summary>
		protected interface IRegularPositionComponent : IPositionComponent, IComponent<IEntityData>, Shared.Battle.Components.IPositionComponent
		{
			void RotateToDirection(Rotation rotation);
			bool HasMovements { get; }
		}

		/// <summary>
		/// Same shape as IResetAbilityToGlobalCooldownSData, plus a Cooldown algorithm. SlotType
		/// together with the SlotTypeIds list selects the slots.
		/// </summary>
		protected interface IResetAbilityToCooldownSData : IDataStruct, IImpactSData, IStaticData
		{
			AbilitySlotType SlotType { get; }
			IList<int> SlotTypeIds { get; }
			AlgorithmID Cooldown { get; }
		}

		protected interface IResetAbilityToGlobalCooldownSData : IDataStruct, IImpactSData, IStaticData
		{
			AbilitySlotType SlotType { get; }
			IList<int> SlotTypeIds { get; }
		}

		/// <summary>
		/// Construct returns object, so ResourceType is the only member that tells a caller the
		/// real type of the built value.
		/// </summary>
		public interface IResourceConstructor
		{
			Type ResourceType { get; }
			object Construct();
		}

		protected interface IRotateSData : IDataStruct, IImpactSData, IStaticData
		{
			int TrajectoryProviderId { get; }
		}

		protected interface IRpgParameterModifierSData : IDataStruct, IImpactSData, IStaticData
		{
			bool IsPercent { get; }
			ID<IFunctionSet> FunctionId { get; }
			RpgParameter RpgParameter { get; }
			float ModifyValueByStatusStack { get; }
		}

		protected interface IRuneIsEnabledSData : IDataStruct, IPredicateSData, IStaticData
		{
			byte RuneId { get; }
		}

		/// <summary>
		/// Has the same members as IRuneStaticData&lt;T&gt; but builds on IResourceData instead of
		/// IStaticData. Function holds one RuneParameterFunction, rune ids are bytes, and the
		/// influence values share type T with BaseValue.
		/// </summary>
		protected interface IRuneResourceData<T> : IDataStruct, IResourceData
		{
			T BaseValue { get; }
			RuneParameterFunction Function { get; }
			bool Replace { get; }
			byte[] RuneInfluenceIds { get; }
			T[] RuneInfluenceValues { get; }
		}

		/// <summary>
		/// ActiveRunesData is a raw byte array, the same element type as
		/// IUnitDataProviderStatic.ActiveRunes.
		/// </summary>
		protected interface IRuneSetComponent : IActiveRunes, Shared.Battle.IActiveRunes
		{
            byte[] ActiveRunesData { get; }
		}

		protected interface IRuneStaticData<T> : IDataStruct, IStaticData
		{
			T BaseValue { get; }
			RuneParameterFunction Function { get; }
			bool Replace { get; }
			byte[] RuneInfluenceIds { get; }
			T[] RuneInfluenceValues { get; }
		}

		public interface ISSUnitOwner
		{
			string Name { get; }
		}

		protected interface IShieldSData : IDataStruct, IImpactSData, IStaticData
		{
			ID<IFunctionSet> ShieldFormulaId { get; }
		}

		protected interface ISinglePredicateSData : IDataStruct, IPredicateSData, IStaticData
		{
			AlgorithmID Predicate1 { get; }
		}

		protected interface ISkillShotAbilitySData : IDataStruct, IAbilitySData, IFatAlgorithmSData, IStaticData
		{
			AlgorithmID MaxRange { get; }
		}

		/// <summary>
		/// Holds a name and an OnAction algorithm; unlike the SData interfaces around it, it does
		/// not extend IStaticData.
		/// </summary>
		public interface ISlotSData : IDataStruct
		{
			string Name { get; }
			AlgorithmID OnAction { get; }
		}

		protected interface ISpawnOwnerDDataSourceSData : IDataStruct, IStaticData
		{
			int UnitProviderDDataId { get; }
		}

		/// <summary>
		/// The TrustedStaticData attribute tags this base with AlgorithmsType.Abilities. UserData
		/// is an untyped object slot.
		/// </summary>
		[TrustedStaticData(AlgorithmsType.Abilities)]
		public interface IStaticData : IDataStruct
		{
			object UserData { get; }
		}

		/// <summary>
		/// HasChanged and ClearChanged form a change flag that a caller can poll and reset. Team
		/// summaries are fetched by player role or by team id, hero summaries by entity id.
		/// SerializeSummary produces a StatisticsModel, with full choosing its extent, and
		/// Deserialize reads one back using MissionConstants.
		/// </summary>
		public interface IStatisticsSummary
		{
			bool HasChanged();
			void ClearChanged();
			void ConstructTeamsStatictics(BattleTopology topology);
			SummaryHeroStatisticsInfo ConstructHeroStatictics(BattleTopology.PlayerRole role, ID<IEntity> id, short heroId, short summonersPowerId, string playerName, int groupId, string facebookId, string facebookEmail);
			SummaryTeamStatisticsInfo GetSummaryTeam(BattleTopology.PlayerRole role);
			SummaryTeamStatisticsInfo GetSummaryTeam(int teamID);
			SummaryHeroStatisticsInfo GetSummaryHero(ID<IEntity> id);

			int WinnerTeamId { get; }

			IEnumerable<SummaryHeroStatisticsInfo> EnumHeroesSummary();
			IEnumerable<SummaryTeamStatisticsInfo> EnumTeamsSummary();

			StatisticsModel SerializeSummary(bool full);
			void Deserialize(MissionConstants constants, StatisticsModel model);
		}

		/// <summary>
		/// ImmunityParams in IStatusImmunitySData has this type. Tags is a uint, and names are
		/// tested one at a time through HasName.
		/// </summary>
		protected interface IStatusCheckParams
		{
			StatusState State { get; }
			uint Tags { get; }
			bool HasTags { get; }
			bool HasNames { get; }
			bool HasName(string name);
		}

		protected interface IStatusImmunitySData : IDataStruct, IImpactSData, IStaticData
		{
			IStatusCheckParams ImmunityParams { get; }
			bool Dispell { get; }
		}

		/// <summary>
		/// Spawn facing comes from SpawnViewDirection, lifetime from the TimeToLife algorithm, and
		/// placement data from a trajectory provider id.
		/// </summary>
		protected interface ISummonSData : IDataStruct, IImpactSData, IStaticData
		{
			short UnitDescriptionID { get; }
			StrategyType Strategy { get; }
			SpawnViewDirection ViewDirection { get; }
			AlgorithmID TimeToLife { get; }
			int TrajectoryProviderId { get; }
			InitRestrictions Restrictions { get; }
		}

		public interface ISummonersPowerData
		{
			short Id { get; }
			string Tag { get; }
			string Name { get; }
			string Description { get; }
			bool Enabled { get; }
			byte AccountLevel { get; }
		}

		/// <summary>
		/// Lookups are keyed by a short description id; GetAbilityData also accepts an
		/// ISummonersPower directly.
		/// </summary>
		public interface ISummonersPowerDescriptions
		{
			IEnumerable<ISummonersPower> Descriptions { get; }
			ISummonersPower GetSummonersPower(short descriptionId);

			IAbilitySlotData GetSlotData(short descriptionId);
			IAbilityData GetAbilityData(short descId);
			IAbilityData GetAbilityData(ISummonersPower power);
			string GetIconPath(short descId);
			string GetTutorialPath(short descId);
		}

		/// <summary>
		/// Names per-tick stages with Trusted_, Untrusted_ and Global_ prefixes, alongside
		/// BeginProfile and EndProfile.
		/// </summary>
		protected interface ISupportProfile
		{
			void Trusted_ProcessBattleScript();
			void Untrusted_SyncFromServer();
			void Trusted_ProcessAbilities();
			void Trusted_CollectCommands();
			void Untrusted_ProcessStrategies();
			void Trusted_ProcessStrategies();
			void Untrusted_SendCommands();
			void Trusted_ProcessCommands();
			void Global_RefreshEntities();
			void Untrusted_DestroyEntities();
			void Trusted_DestroyEntities();
			void Trusted_PostProcessBattleScript();
			void Trusted_ProcessStatistics();
			void Trusted_SendSyncWorld();
			void Trusted_ResetEvents();
			void Untrusted_NotifyEnvironment();
			void Trusted_ProcessCheats();
			void BeginProfile();
			void EndProfile();
		}

		protected interface ITDispatchSData : IDataStruct, IFatAlgorithmSData, IStaticData
		{
			int TrajectoryProviderId { get; }
			IList<DispatchFxActionData> DispatchFxActions { get; }
			bool IsMaterial { get; }
		}

		/// <summary>
		/// Runtime selector whose parts hold plain values. CheckTargetValidity tests a
		/// UniversalTarget for a caster at a given cast time and takes a silence flag.
		/// </summary>
		public interface ITargetSelectorData
		{
			ITargetSelectorUIData UIData { get; }
			ITargetSelectorGeomData GeomData { get; }
			ITargetSelectorUnitData UnitData { get; }
			bool CollisionCorrection { get; }
			bool CheckTargetValidity(IWorldView world, BattleTopology topology, IUnit caster, UniversalTarget target, Time castTime, bool silence);
		}

		public interface ITargetSelectorGeomData
		{
			AreaOfEffectType AreaOfEffectType { get; }
			float AreaOfTargetRadius { get; }
			float AttackRange { get; }
			float MainAxisSize { get; }
			float SecondaryAxisSize { get; }
			float RadialOffset { get; }
			float SectorAngle { get; }
			bool WallRotateBy90 { get; }
		}

		/// <summary>
		/// Mirrors ITargetSelectorGeomData, but all six size and angle fields are ResourceID
		/// instead of float; the AreaOfEffectType and WallRotateBy90 keep their types.
		/// </summary>
		public interface ITargetSelectorGeomResData : IDataStruct, IResourceData
		{
			AreaOfEffectType AreaOfEffectType { get; }
			ResourceID AreaOfTargetRadius { get; }
			ResourceID AttackRange { get; }
			ResourceID MainAxisSize { get; }
			ResourceID SecondaryAxisSize { get; }
			ResourceID RadialOffset { get; }
			ResourceID SectorAngle { get; }
			bool WallRotateBy90 { get; }
		}

		/// <summary>
		/// Resource form of ITargetSelectorData: each part is swapped for its Res counterpart, and
		/// there is no CheckTargetValidity.
		/// </summary>
		public interface ITargetSelectorResData : IDataStruct, IResourceData
		{
			ITargetSelectorUIResData UIData { get; }
			ITargetSelectorGeomResData GeomData { get; }
			ITargetSelectorUnitResData UnitData { get; }
			bool CollisionCorrection { get; }
		}

		public interface ITargetSelectorUIData
		{
			ushort JoystickIconPrefabId { get; }
			ushort AreaOfTargetPrefabId { get; }
			ushort SelectorPrefabId { get; }

			float CircleAOERotationSpeed { get; }
			bool UseMiniJoystick { get; }
		}

		/// <summary>
		/// Only CircleAOERotationSpeed becomes a ResourceID; the prefab ids stay ushort, as in
		/// ITargetSelectorUIData.
		/// </summary>
		public interface ITargetSelectorUIResData : IDataStruct, IResourceData
		{
			ushort JoystickIconPrefabId { get; }
			ushort AreaOfTargetPrefabId { get; }
			ushort SelectorPrefabId { get; }

			ResourceID CircleAOERotationSpeed { get; }
			bool UseMiniJoystick { get; }
		}

		public interface ITargetSelectorUnitData
		{
			UnitClassValue ClassMask { get; }
			UnitSide Side { get; }
			IEnumerable<UnitClassValue> Priorities { get; }
			bool Targetable { get; }
			float AutoCastRange { get; }
			float Range { get; }
			int HealthWeight { get; }
			int RangeWeight { get; }
		}

		/// <summary>
		/// ClassMask, Side, Targetable and Priorities match ITargetSelectorUnitData. The two ranges
		/// and two weights are ResourceID here, where the runtime form uses float ranges and int
		/// weights.
		/// </summary>
		public interface ITargetSelectorUnitResData : IDataStruct, IResourceData
		{
			UnitClassValue ClassMask { get; }
			UnitSide Side { get; }
			bool Targetable { get; }

			IEnumerable<UnitClassValue> Priorities { get; }
			ResourceID AutoCastRange { get; }
			ResourceID Range { get; }
			ResourceID HealthWeight { get; }
			ResourceID RangeWeight { get; }
		}

		protected interface ITerminateSData : IDataStruct, IImpactSData, IStaticData
		{
			byte DeathAnimationId { get; }
			string Signal { get; }
		}

		/// <summary>
		/// SourceTimeParam holds one LifeTimeParam value (TimeToEnd, Age or TotalLifeTime) for the
		/// provider named by ProviderId; ExtraTime is an AlgorithmID.
		/// </summary>
		protected interface ITimeDDataSourceSData : IDataStruct, IStaticData
		{
			int ProviderId { get; }
			LifeTimeParam SourceTimeParam { get; }
			AlgorithmID ExtraTime { get; }
		}


		protected interface ITrajectoryConstructorDDataSourceSData : IDataStruct, IStaticData
		{
			int TrajectoryProviderId { get; }
			int StartUniversalTargetProviderId { get; }

			bool FixedStartPosition { get; }
			AlgorithmID Angle { get; }

			bool LifeByParent { get; }
			AlgorithmID Length { get; }
			AlgorithmID Velocity { get; }
			bool IsBarier { get; }
			AlgorithmID StartOffset { get; }
		}

		protected interface ITrajectoryGeomPredicateSData : IDataStruct, IBaseGeomPredicateSData, IStaticData
		{
			int TrajectoryProviderId { get; }
			AlgorithmID Dx { get; }
			AlgorithmID Dy { get; }
		}

		protected interface ITriggerSData : IDataStruct, IFatAlgorithmSData, IStaticData
		{
			AlgorithmID Actions { get; }
		}

		/// <summary>
		/// Predicate1 comes from ISinglePredicateSData; this interface adds Predicate3 on top of
		/// IDoublePredicateSData.
		/// </summary>
		protected interface ITriplePredicateSData : IDataStruct, IDoublePredicateSData, IPredicateSData, ISinglePredicateSData, IStaticData
		{
			AlgorithmID Predicate3 { get; }
		}

		/// <summary>
		/// Raises OnConnect and OnDisconnect with a PlayerRole, lists clients, sends tick data, and
		/// sends a LogicMessage either to one role or through BroadcastEvent.
		/// </summary>
		protected interface ITrustedSideTransport : ITrustedSideTransportHandler, IBaseUnknown
		{
			event Action<BattleTopology.PlayerRole> OnConnect;
			event Action<BattleTopology.PlayerRole> OnDisconnect;
			bool IsSharedTransport { get; }
			IEnumerable<IClientInfo> EnumerateClientInfo(IWorld provider);
			IEnumerable<BattleTopology.PlayerRole> EnumerateClients();

			void SendTickData();
			void SendEvent(BattleTopology.PlayerRole receiver, LogicMessage msg);
			void BroadcastEvent(LogicMessage msg);
			void Close();
		}

		/// <summary>
		/// EaseCurveType is a plain int, UseLifeTime sits beside both Velocity and LifeTime, and
		/// TrimEnd is a float rather than an algorithm.
		/// </summary>
		protected interface ITwoUniversalTargetsLineTrajectoryDDataSourceSData : IDataStruct, ITwoUniversalTargetsSData, IStaticData
		{
			int EaseCurveType { get; }
			AlgorithmID Velocity { get; }
			AlgorithmID LifeTime { get; }
			AlgorithmID StartOffset { get; }
			bool UseLifeTime { get; }
			float TrimEnd { get; }
		}

		protected interface ITwoUniversalTargetsSData : IDataStruct, IStaticData
		{
			int StartUniversalTargetProviderId { get; }
			int EndUniversalTargetProviderId { get; }
			bool FixedStartPosition { get; }
			bool FixedEndPosition { get; }
		}

		/// <summary>
		/// EffectId is a ResourceID here, while IUIObjectResData stores it as ushort.
		/// </summary>
		protected interface IUIActionData
		{
			ResourceID EffectId { get; }
			UIEffectType EffectType { get; }
			byte Priority { get; }
		}

		public interface IUIObjectResData : IDataStruct, IResourceData
		{
			ushort EffectId { get; }

			byte Priority { get; }
			bool ShowCounter { get; }
			bool ShowTimeline { get; }
		}

		protected interface IUnitAnimationStateComponent : IComponent<IUnitData>, Shared.Battle.Components.IUnitAnimationStateComponent
		{
			void Idle();
			void Run(float spead);

			void SetStrongAnimation(byte animId, float spead, Time startTime);
			void RelaxAnimation();

			void TrySetRun(float spead);
		}

		protected interface IUnitControlComponent : IChangeableComponent, IComponent<IUnitData>, IChangeableComponent<IUnitData>
		{
			WorldType ControlledBy { get; }
		}

		/// <summary>
		/// Each unit carries both a TrustedOwner and an UntrustedOwner, next to its role and class.
		/// </summary>
		protected interface IUnitData : IEntityData
		{
			BattleTopology.PlayerRole Role { get; }
			UnitClassValue ClassType { get; }
			IUnit TrustedOwner { get; }
			IUnit UntrustedOwner { get; }
		}

		/// <summary>
		/// SkinId is a short, the key type that IUnitSkinSetData takes.
		/// </summary>
		public interface IUnitDataProviderStatic
		{
			BattleTopology.PlayerRole Role { get; }
			UnitClassValue ClassType { get; }
			short DescriptionId { get; }
			short SkinId { get; }
			IAbilitySetData Abilities { get; }
			byte[] ActiveRunes { get; }
			short SummonersPowerId { get; }
		}

		public interface IUnitDescription
		{
			short DescriptionId { get; }
			string Name { get; }
		}

		/// <summary>
		/// Health is the only IntGrowParameter; the other growing stats are FloatGrowParameter, and
		/// each field ending in Base is a plain float.
		/// </summary>
		public interface IUnitDescriptionData : IDataStruct
		{
			UnitClassType UnitClassType { get; }
			CharacterRole CharacterRole { get; }
			short DescriptionId { get; }
			IAbilitySetData Abilities { get; }
			string Name { get; }
			string DisplayName { get; }
			float UnitLogicSize { get; }
			float VisibilityRadius { get; }
			int BaseDeathExp { get; }
			DeltaTime ReviveTimeout { get; }
			float HealthRegenerationBase { get; }
			IntGrowParameter Health { get; }
			FloatGrowParameter MagicResistance { get; }
			FloatGrowParameter Armor { get; }
			FloatGrowParameter AttackDamage { get; }
			FloatGrowParameter ArmorPenetration { get; }
			float CriticalStrikeChanceBase { get; }
			float CriticalStrikeDamageBase { get; }
			float AttackSpeedBase { get; }
			float LifeStealBase { get; }
			float SpeedBase { get; }
			FloatGrowParameter AbilityPower { get; }
			FloatGrowParameter MagicPenetration { get; }
			float SpellVampBase { get; }
			IUnitRunesData UnitRunes { get; }
			string FolderName { get; }
			Color32 BackgroundColor { get; }
			Color32 ForegroundColor { get; }
			IUnitSkinSetData SkinData { get; }
			IEquipment Equipment { get; }
		}

		protected interface IUnitModelComponent : IComponent<IUnitData>, Shared.Battle.Components.IUnitModelComponent
		{
			float Size { get; }
		}

		/// <summary>
		/// Construct needs the entity id, the static unit data, a creation Time and the world.
		/// </summary>
		protected interface IUnitRepositorySource : IEntityRepositorySource<IUnitData>
		{
			void Construct(ID<IEntity> id, IUnitDataProviderStatic data, Time creationTime, IWorld world);
		}

		public interface IUnitRuneItem : IBaseUnitRuneItem
		{
			Color32 RuneColor { get; }
			Guid Guid { get; }
		}

		public interface IUnitRunesData : IDataStruct
		{
			ReadOnlyCollection<IUnitRuneItem> Runes { get; }
		}

		public interface IUnitSkinSetData
		{
			string GetName(short skinId);
			string GetData(short skinId, UnitSkinDataKind dataType);
		}

		protected interface IUnitSpeedComponent : IComponent<IUnitData>, Shared.Battle.Components.IUnitSpeedComponent
		{
			float Speed { get; }
			float SpeedUp { get; }
			float AttackSpeed { get; }
		}

		protected interface IUniversalTargetConstructorDDataSourceSData : IDataStruct, IStaticData
		{
			int UniversalTargetProviderId { get; }
			int TrajectoryProviderId { get; }

			AlgorithmID Angle { get; }
			AlgorithmID Offset { get; }
		}

		protected interface IUniversalTargetDDataSourceSData : IDataStruct, IStaticData
		{
			int UnitProviderDDataId { get; }
		}

		/// <summary>
		/// Apply takes the world and a DeltaTime offset and returns bool.
		/// </summary>
		protected interface IUntrustedSideCommand : IDataStruct, ICommand
		{
			bool Apply(IWorld world, DeltaTime offset);
		}

		/// <summary>
		/// Raises OnReceiveEvent with each LogicMessage, sends an ICommandQueue, and yields
		/// TrustedLogicTickData through EnumerateTrustedLogicTicks.
		/// </summary>
		protected interface IUntrustedSideTransport : IUntrustedSideTransportHandler
		{
			event Action<LogicMessage> OnReceiveEvent;
			bool IsSharedTransport { get; }
			void SendCommands(IWorld provider, ICommandQueue commands);
			IEnumerable<TrustedLogicTickData> EnumerateTrustedLogicTicks();

			void Close();
		}

		protected interface IVariableIsSData : IDataStruct, IPredicateSData, IStaticData
		{
			ID<IVariablesSet> VariableId { get; }
			CompareOperation Operation { get; }
			int Value { get; }
		}

		protected interface IVariableModifierActionSData : IDataStruct, IActionSData, IStaticData
		{
			IVariableModifierSData ModifyData { get; }
		}

		protected interface IVariableModifierImpactSData : IDataStruct, IImpactSData, IStaticData
		{
			IVariableModifierSData ModifyData { get; }
		}

		public interface IVariableModifierSData
		{
			ID<IVariablesSet> VariableId { get; }
			VariableModifyOperation Operation { get; }
			int Value { get; }
			ID<IFunctionSet> FunctionId { get; }
			int UnitProviderId { get; }
		}

		/// <summary>
		/// Integer variables keyed by ID&lt;IVariablesSet&gt;. GetIdByNameCollection pairs each id
		/// with a string name.
		/// </summary>
		public interface IVariablesSet
		{
			int GetVariable(ID<IVariablesSet> id);

			void SetVariable(ID<IVariablesSet> id, int var);

			IVariablesSet Clone();

			ReadOnlyCollection<KeyValuePair<ID<IVariablesSet>, string>> GetIdByNameCollection();
		}

		/// <summary>
		/// Additions carry full VisualObjectData while removals carry only ids; all three
		/// collections are exposed as mutable List instances.
		/// </summary>
		protected interface IVisualObjectSetComponent : IComponent<IUnitData>, Shared.Battle.Components.IVisualObjectSetComponent
		{
			int ActiveCount { get; }
			List<VisualObjectData> ActiveObjects { get; }
			List<VisualObjectData> ObjectsToAdd { get; }
			List<ID<IVisualObject>> ObjectsToRemove { get; }

			void Clear();
		}

		/// <summary>
		/// Exposes the world services: Random, command set, topology, base unit selector,
		/// statistics, geometry, movement and AI resources.
		/// </summary>
		protected interface IWorld : IWorldView
		{
			Random Random { get; }
			ICommandSet CommandSet { get; }
			BattleTopology Topology { get; }
			IObjectSelector<IUnit> BaseSelector { get; }
			IStatisticsSummary StatSummary { get; }
			IGeometryManager GeometryManager { get; }
			IMovement Movement { get; }
			Ai.IResources AiResources { get; }
		}

		/// <summary>
		/// Values count from 0, so TeleportBlink is 0, Summon is 28 and _COUNT is 29.
		/// ImpactImmunity is set equal to _COUNT, so ImpactImmunity through Revive (29 to 34) fall
		/// outside anything sized by _COUNT, and MAX is 35 for the whole list.
		/// </summary>
		public enum ImpactType
		{
			TeleportBlink,			//	TRAVELING 1
			SingularityWind,		//	TRAVELING 2
			DashPushPull,			//	TRAVELING 3
			Jump,					//	TRAVELING 4
			Knockback,				//	TRAVELING 5
			Knockup,				//	TRAVELING 6
			Stasis,					//	NOT ACTION 1
			Root,					//	NOT ACTION 2
			Stun,					//	NOT ACTION 3
			Silence,				//	NOT ACTION 4
			Blind,					//	NOT ACTION 5
			Charm,					//	CONTROL 1
			Panic,					//	CONTROL 2
			Fear,					//	CONTROL 3
			Taunt,					//	CONTROL 4
			Polymorph,				//	CONTROL 5
			CatchLethalDamage,		//	NEW SCENARIO 1
			DamageAmplify,			//	NEW SCENARIO 2		
			DamageReduce,			//	NEW SCENARIO 3		
			HealReduce,				//	NEW SCENARIO 4		
			RpgParameterModifier,	//	NEW SCENARIO 5		
			Hide,					//	VISIBILITY 1
			VisibleInBush,			//	VISIBILITY 2
			Uncontrollable,			//	VISIBILITY 3
			Invisibility,			//	VISIBILITY 4
			Invulnerability,		//	VISIBILITY 5
			Untargetable,			//	VISIBILITY 6
			Unaffectable,           //  VISIBILITY 7
			Summon,

			_COUNT,

			ImpactImmunity = _COUNT,
			StatusImmunity,
			CustomAnimState,
			AbilityCast,
			Death,
			Revive,

			MAX
		}
		public enum InfluenceType
		{
			Incoming,
			Outgoing,
		}

		/// <summary>
		/// Byte-backed, with None as 0.
		/// </summary>
		protected enum ItemType : byte
		{
			None,
			Currency,
			Component,
			Container,
			Consumamble,
			Key
		}

		/// <summary>
		/// Byte-backed; ITimeDDataSourceSData.SourceTimeParam holds one of these.
		/// </summary>
		protected enum LifeTimeParam : byte
		{
			TimeToEnd,
			Age,
			TotalLifeTime
		}
		public enum PingNotification : byte
		{
			Warning,
			Attack,
			Defence,
			Roshan
		}

		/// <summary>
		/// MAX follows the 15 parameters, so it equals 15 and can size a table indexed by
		/// parameter.
		/// </summary>
		public enum RpgParameter
		{
			MaxHealth,
			Armor,
			MagicResistance,
			HealthRegeneration,
			AttackDamage,
			ArmorPenetration,
			CriticalStrikeChance,
			CriticalStrikeDamage,
			AttackSpeed,
			LifeSteal,
			AbilityPower,
			MagicPenetration,
			CooldownReduction,
			SpellVamp,
			Speed,
			MAX,
		}

		/// <summary>
		/// Type of the Function member in IRuneStaticData and IRuneResourceData.
		/// </summary>
		protected enum RuneParameterFunction
		{
			Sum,
			Mult,
			Min,
			Max
		}

		/// <summary>
		/// Byte-backed; ISummonSData.ViewDirection holds one of these.
		/// </summary>
		protected enum SpawnViewDirection : byte
		{
			Ignore,
			ViewOnCamera,
			Random,
			ToCaster,
			FromCaster,
			AsCaster
		}

		/// <summary>
		/// Values are plain indices, not powers of two: Control is 0 and Undispellable 8, so _TAGS
		/// is 9. Move shares 9 with _TAGS, leaving Stackable at 10, Stack_Refreshable at 11,
		/// Stack_RemoveBy1 at 12 and _COUNT at 13. A comparison against _TAGS separates the first
		/// nine entries from the rest.
		/// </summary>
		public enum StatusFlags
		{
			Control,
			RootAndSlow,
			StunAndKnock,
			FearCharmTaunt,
			PullAndPush,
			CastRestriction,
			Weakness,
			AlwaysAlive,
			Undispellable,
			_TAGS,
            Move = _TAGS,
			Stackable,
			Stack_Refreshable,
			Stack_RemoveBy1,
			_COUNT
		}
	}
}
