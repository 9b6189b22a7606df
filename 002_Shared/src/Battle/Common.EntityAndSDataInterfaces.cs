/*
 * Declares, inside the partial Common class, the interface contracts the battle simulation is
 * built on. These cover entity implementations and their component slots, and the change-tracking
 * protocol through which components are written as full or delta snapshots and read back. They
 * also cover entity repositories and enumerators, command queues, and the static-data (SData) and
 * dynamic-data (DData) shapes of abilities, statuses, dispatches, triggers and data sources.
 * Components register with a per-entity manager, and the manager drives each component's change
 * flags and serialization through per-component writers and readers handed out one after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Geom2d;
using Geom3d;

namespace Shared.Battle
{
    using BinarySerializer;

    using Shared.Battle.LogicMessages;
    using Shared.Protocol;

    public abstract partial class Common
    {
        //
        // complementary definitions
        //

        public interface IGrowParameter<T> : IDataStruct
        {
            /// <summary>
            /// A value given as a base plus two growth terms; the interface does not fix how the
            /// three combine, so that rule belongs to whoever consumes it.
            /// </summary>
            T BaseValue { get; }
            T LevelGrowth { get; }
            T TeamGrowth { get; }
        }


        /// <summary>
        /// Level and OrderInLevel are bytes, so both stay within 0..255; together they give an item
        /// a position by level and by order inside that level.
        /// </summary>
        public interface IBaseUnitRuneItem
        {
            string Tag { get; }
            string Name { get; }
            string Description { get; }
            byte Level { get; }
            byte OrderInLevel { get; }
            bool Enabled { get; }
            bool Default { get; }
        }


        protected interface IDataReader
        {
            /// <summary>
            /// The component's bytes are the slice of the returned array from startPos for count
            /// bytes, so a reader must not assume the data starts at index zero or fills the array.
            /// </summary>
            byte[] Data(out int startPos, out int count);
            DataReader Reader { get; }
            bool IsFullMode { get; }
            string DbgDataName { get; }
        }


        /// <summary>
        /// The type parameter is named IOwner but is a generic parameter, not an interface; the
        /// constraint means a component's Owner is the entity's data object, not the entity
        /// implementation.
        /// </summary>
        protected interface IComponent<IOwner>
                where IOwner : IEntityData
        {
            IOwner Owner { get; }
        }


        protected interface IChangeableComponent
        {
            // Данные ExternalChange() затираются после каждого пересчёта тика.
            // Поэтому вызывать ExternalChange() необходимо прямо перед вызовом Tick().
            void ExternalChange();
            /// <summary>
            /// ClearChangeFlag and ProcessChangeFlag are the per-component halves of
            /// IChangeableComponentManagerEx.ProcessChangedComponents and ClearChangedComponents.
            /// </summary>
            void ClearChangeFlag();
            void ProcessChangeFlag();

            /// <summary>
            /// Lets a component demand a full snapshot even when the manager is producing a delta.
            /// </summary>
            bool ForceFullSerialization { get; }

            void SerializeFull(IDataWriter writer);
            /// <summary>
            /// SerializeDelta receives a reader over the previous snapshot so it can write only
            /// what differs from it; Deserialize takes a single reader for either kind of snapshot.
            /// </summary>
            void SerializeDelta(IDataWriter writer, IDataReader prevData);
            void Deserialize(IDataReader reader);
        }


        protected interface IChangeableComponentsDataReader
        {
            /// <summary>
            /// Reset rewinds the sequence, and each NextComponentReader call yields the reader for
            /// the next component, so components are consumed in a fixed sequence.
            /// </summary>
            void Reset();
            IDataReader NextComponentReader();
        }


        protected interface IChangeableComponentsDataWriter
        {
            /// <summary>
            /// Write-side counterpart of NextComponentReader: each call yields the writer for the
            /// next component in sequence.
            /// </summary>
            IDataWriter NextComponentWriter();
        }


        /// <summary>
        /// The manager is itself a component owned by the entity data; Registrate adds a component
        /// to the set the manager tracks and serializes.
        /// </summary>
        protected interface IChangeableComponentManager : IComponent<IEntityData>
        {
            void Registrate(IChangeableComponent component);
        }


        protected interface IChangeableComponentManagerEx : IChangeableComponentManager
        {
            /// <summary>
            /// Carries the same three values that IEntityImpl.PushData receives: update mode, chunk
            /// length and raw bytes.
            /// </summary>
            event Action<EntityUpdateMessage.UpdateMode, DeltaTime, byte[]> OnReceiveData;

            void SerializeFull(IChangeableComponentsDataWriter receiver);
            /// <summary>
            /// The delta form takes a reader over the base snapshot, which is then split per
            /// component through IChangeableComponentsDataReader.
            /// </summary>
            void SerializeDelta(IChangeableComponentsDataWriter receiver, IChangeableComponentsDataReader baseData);
            void DeserializeChunk(byte[] data);

            /// <summary>
            /// Manager-wide forms of each registered component's ProcessChangeFlag and
            /// ClearChangeFlag.
            /// </summary>
            void ProcessChangedComponents();
            void ClearChangedComponents();
        }


        protected interface IEntityImpl : IEntity
        {
            /// <summary>
            /// Data, the three fixed components and the changeable-component manager are all
            /// reachable from the entity implementation, so world logic can reach any of them from
            /// one reference.
            /// </summary>
            IEntityData Data { get; }
            IEntityCoreComponent CoreComponent { get; }
            IEntityTimeComponent TimeComponent { get; }
            IEntityRoleComponent RoleComponent { get; }

            IChangeableComponentManager ChangeableComponents { get; }

            void Tick();
            /// <summary>
            /// Same argument triple as IChangeableComponentManagerEx.OnReceiveData: how the bytes
            /// are to be applied, the time span they cover, and the bytes themselves.
            /// </summary>
            void PushData(EntityUpdateMessage.UpdateMode updateMode, DeltaTime chunkLength, byte[] data);
            /// <summary>
            /// Destruction has two calls, PrepareForDestroy and Destroy, plus the IsReadyToDestroy
            /// query; IEntityCoreComponent exposes a similar IsReadyForDestroy flag.
            /// </summary>
            void PrepareForDestroy();
            void Destroy();
            bool IsReadyToDestroy { get; }
        }


        protected interface IEntityEventListener
        {
            /// <summary>
            /// One RefreshComponent overload per component interface; C# picks the overload by the
            /// argument's static type, so a component must be passed through its interface type to
            /// reach the matching overload.
            /// </summary>
            void RefreshComponent(IEntityCoreComponent component);
            void RefreshComponent(IRegularPositionComponent component);
            void RefreshComponent(IDispatchPositionComponent component);
            void RefreshComponent(IAbilitySetComponent component);
            void RefreshComponent(IDispatchProgressComponent component);
            void RefreshComponent(IVisualObjectSetComponent component);
            void RefreshComponent(IUnitHealthComponent component);
            void RefreshComponent(IUnitSpeedComponent component);
            void RefreshComponent(IUnitModelComponent component);
            void RefreshComponent(IUnitAnimationStateComponent component);
            void RefreshComponent(IUnitParamSetComponent component);
            void RefreshComponent(IUnitClassTypeComponent component);
            void RefreshComponent(IAggroComponent component);
            void RefreshComponent(IAutoattackAimComponent component);
        }


        protected interface IEntityData
        {
            ID<IEntity> Id { get; }

            // в идеале это должен быть механизм эвёнтов,
            // но терять по нему данные, - не получится на нвнисимо насколько высоких скоростях,
            // потому что не ясно как реагировать на ситуацию о полной недоставке этих данных
            ID<IMovementUser> CollisionCacheId { get; }

            /// <summary>
            /// Installs the IEntityEventListener whose RefreshComponent overloads receive this
            /// entity's component refreshes.
            /// </summary>
            void SetComponentEventListener(IEntityEventListener eventListener);

            /// <summary>
            /// Static data travels as a LogicMessage, apart from the per-tick component snapshots.
            /// </summary>
            LogicMessage SerializeStaticData();

            BattleTopology.PlayerRole ControlledBy { get; }

            IChangeableComponentManager ChangeableComponentManager { get; }

            /// <summary>
            /// IDispatchData redeclares both owner properties with type IDispatch, which hides
            /// these; access through IEntityData yields IEntity, and access through IDispatchData
            /// yields IDispatch.
            /// </summary>
            IEntity TrustedOwner { get; }
            IEntity UntrustedOwner { get; }
        }


        //
        // required by world logic 
        //

        protected interface IClientInfo
        {
            BattleTopology.PlayerRole Role { get; }
            /// <summary>
            /// The DeltaTime argument caps the combined length of the commands taken, and the
            /// result is grouped as per-tick data.
            /// </summary>
            List<UntrustedLogicTickData> ExtractCommands(DeltaTime maxCommandsTotalLength);
        }

        //
        // entities
        //

        protected interface IEntityRepository
        {
            void ClearAll();
            /// <summary>
            /// The removeSource flag chooses whether destroyed entities are also removed from their
            /// underlying source.
            /// </summary>
            void ClearDestroyed(bool removeSource);
            int Count();
        }


        protected interface IEntityRepositorySource<ITEntityData>
                where ITEntityData : IEntityData
        {
            /// <summary>
            /// OnBeforeRemove is raised before removal, so handlers can still read the data being
            /// removed; OnAdded passes the newly added data.
            /// </summary>
            event Action<ITEntityData> OnAdded;
            event Action<ITEntityData> OnBeforeRemove;

            void Remove(ID<IEntity> id);
            void ClearAll();

            /// <summary>
            /// Looks up entity data by its typed entity id.
            /// </summary>
            ITEntityData FindData(ID<IEntity> id);
        }


        protected interface IEntityEnumerator<TEntity>
        {
            /// <summary>
            /// All is read-only, so callers can enumerate entities but not add or remove them
            /// through this interface.
            /// </summary>
            ReadOnlyCollection<TEntity> All { get; }
            TEntity Find(ID<IEntity> id);
        }


        //
        // unit queries
        //

        protected interface IGeometryManagerInt<TUnitImpl> : IGeometryManager
        {
            /// <summary>
            /// Region queries take a Circle and return the implementation type TUnitImpl, not the
            /// public unit interface.
            /// </summary>
            IEnumerable<TUnitImpl> SelectUnitsInRegion(Circle region);
        }


        protected interface IFixedTargetTDispatchSData : IFatAlgorithmSData, IStaticData, ILogicTDispatchSData
        {
            /// <summary>
            /// TargetDDataId is an int that selects which dynamic data supplies the dispatch
            /// target.
            /// </summary>
            int TargetDDataId { get; }
            /// <summary>
            /// The flag is phrased negatively: it is named for not ignoring untargetable targets.
            /// </summary>
            bool NotIgnoreUntargetable { get; }
        }


        /// <summary>
        /// IFatAlgorithmSData and IStaticData are also inherited through
        /// IFixedTargetTDispatchSData; listing them again changes nothing.
        /// </summary>
        protected interface IContiniousFixedTargetTDispatchSData : IFatAlgorithmSData, IStaticData, IFixedTargetTDispatchSData
        {
            bool LiveByTrajectory { get; }
            /// <summary>
            /// Lifetime, tick period and first-tick offset are AlgorithmID references rather than
            /// plain numbers.
            /// </summary>
            AlgorithmID LifeTime { get; }

            AlgorithmID TickTime { get; }
            AlgorithmID TickTimeStartOffset { get; }

            IEnumerable<AlgorithmID> TickActionsList { get; }
        }

        //
        // component slots
        //


        protected interface IEntityCoreComponent : IChangeableComponent, IComponent<IEntityData>, IChangeableComponent<IEntityData>
        {
            /// <summary>
            /// Lets the core component report whether it allows the entity to be destroyed.
            /// </summary>
            bool IsReadyForDestroy { get; }
        }


        protected interface IEntityTimeComponent
        {
            Time Time { get; }
            /// <summary>
            /// Advance moves the entity's clock to the given time; CurTimeChunk and
            /// MovePossibleTime are reported as TimeSpan, while Time is its own type.
            /// </summary>
            void Advance(Time time);
            TimeSpan MovePossibleTime { get; }
            TimeSpan CurTimeChunk { get; }
            /// <summary>
            /// Closes the current time chunk that CurTimeChunk reports.
            /// </summary>
            void FinalizeChunk();
        }


        public interface IDescriptionBase
        {
            /// <summary>
            /// Ids are short, so they fall within -32768..32767; IDescriptions keys unit
            /// descriptions by the same short type.
            /// </summary>
            short Id { get; }
            string Tag { get; }
        }


        protected interface IItemData : IDescriptionBase
        {
            ItemType ItemType { get; }
            /// <summary>
            /// MaxStack is a short while MaxCount is a byte, so count per item caps at 255.
            /// </summary>
            short MaxStack { get; }
            byte MaxCount { get; }
            int SellPrice { get; }
        }


        public interface IInitUnitParams : IUnitDescription
        {
            UnitClassType ClassType { get; }
            float UnitLogicSize { get; }
            float VisibilityRadius { get; }
            /// <summary>
            /// ReviveTimeout is a DeltaTime, the same time type used for cooldowns and chunk
            /// lengths elsewhere here.
            /// </summary>
            DeltaTime ReviveTimeout { get; }
        }


        protected interface IInitRestrictions
        {
            bool NoSelfMove { get; }
            bool NoForceMove { get; }
            bool Uncontrollable { get; }
            bool Untargetable { get; }
            bool Unaffectable { get; }
            /// <summary>
            /// HasRestrictions is a separate property; the interface does not tie it to the five
            /// flags above, so implementers decide how it is computed.
            /// </summary>
            bool HasRestrictions { get; }
        }


        protected interface IEntityRoleComponent
        {
            BattleTopology.PlayerRole Role { get; }
        }


        public interface IIAbilitySlotItemInfo
        {
            int AbilityId { get; }

            /// <summary>
            /// Cooldown and ActiveTimeout are both DeltaTime; TargetSelector describes how the slot
            /// picks targets.
            /// </summary>
            DeltaTime Cooldown { get; }
            ITargetSelectorData TargetSelector { get; }
            DeltaTime ActiveTimeout { get; }
        }

        public interface IBuffData
        {
            RpgParameter Parameter { get; }
            /// <summary>
            /// IsPercent selects whether Value is read as a percentage or as an absolute amount for
            /// Parameter.
            /// </summary>
            bool IsPercent { get; }
            float Value { get; }
        }

        public interface IEquipmentBuffData
        {
            /// <summary>
            /// Each buff entry pairs a Power value with a group of parameter buffs.
            /// </summary>
            int Power { get; }
            IEnumerable<IBuffData> Data { get; }
        }

        public interface IEquipmentItemData
        {
            /// <summary>
            /// RecipeId is a short, the same width as description ids.
            /// </summary>
            short RecipeId { get; }
            IEnumerable<IEquipmentBuffData> BuffsData { get; }
        }

        public interface IEquipment
        {
            IEnumerable<IEquipmentItemData> Items { get; }
        }

        public interface IInitRPGParams
        {
            /// <summary>
            /// Stats typed as grow parameters scale with level and team, while stats given as a
            /// single float carry only a base value.
            /// </summary>
            int BaseDeathExp { get; }

            IntGrowParameter Health { get; }

            float HealthRegenerationBase { get; }

            FloatGrowParameter Armor { get; }
            FloatGrowParameter MagicResistance { get; }

            FloatGrowParameter AttackDamage { get; }

            FloatGrowParameter ArmorPenetration { get; }

            float CriticalStrikeChanceBase { get; }
            float CriticalStrikeDamageBase { get; }

            float AttackSpeedBase { get; }

            float LifeStealBase { get; }

            FloatGrowParameter AbilityPower { get; }

            FloatGrowParameter MagicPenetration { get; }

            float SpellVampBase { get; }

            float SpeedBase { get; }
        }


        protected interface IBaseUnitImpl : IEntityImpl, IUnit
        {
            /// <summary>
            /// Collects every component slot a unit exposes, on top of the entity-level slots from
            /// IEntityImpl.
            /// </summary>
            IPositionComponent PositionComponent { get; }
            IUnitClassTypeComponent ClassTypeComponent { get; }
            IUnitModelComponent ModelComponent { get; }
            IUnitAnimationStateComponent AnimationStateComponent { get; }
            IUnitParamSetComponent UnitParametersComponent { get; }
            IUnitHealthComponent HealthComponent { get; }
            IUnitSpeedComponent SpeedComponent { get; }
            IAbilitySetComponent AbilitiesComponent { get; }
            IVisualObjectSetComponent VisualObjectsComponent { get; }
            IRuneSetComponent RunesComponent { get; }

            /// <summary>
            /// ControlComponent is the only unit slot here that is neither a data nor a visual
            /// component.
            /// </summary>
            IUnitControlComponent ControlComponent { get; }
        }


        protected interface IBaseDispatchImpl : IEntityImpl, IDispatch
        {
            /// <summary>
            /// A dispatch carries only position and progress components besides the entity-level
            /// ones.
            /// </summary>
            IPositionComponent PositionComponent { get; }
            IDispatchProgressComponent ProgressComponent { get; }
        }


        public interface IFunctionSet
        {
            /// <summary>
            /// Expressions are looked up by a typed id; the ValueFunctionId and formula ids in the
            /// SData interfaces below are of this id type.
            /// </summary>
            FSL.IExpression GetExpression(ID<IFunctionSet> id);
            /// <summary>
            /// Clone returns an IFunctionSet, so a copy can be used wherever the original was.
            /// </summary>
            IFunctionSet Clone();
        }


        public interface IJoystickResData : IResourceData
        {
            // Автоприцеливание
            bool IsAutoTarget { get; } //(тру, фолс)
            // Чувствительность джойстика (0.1-10.0)
            float Sensitivity { get; }
        }


        public interface IFxObjectResData : IResourceData
        {
            /// <summary>
            /// PrefabId is a ushort, so it ranges over 0..65535.
            /// </summary>
            ushort PrefabId { get; }

            Constants.AnchorType Anchor { get; }

            FxLookDirection LookDirection { get; }

            bool FollowAnchor { get; }

            /// <summary>
            /// Each axis of rotation can be ignored independently.
            /// </summary>
            bool IgnoreRotationX { get; }
            bool IgnoreRotationY { get; }
            bool IgnoreRotationZ { get; }

            Vector3 LocalPosition { get; }
            Vector3 LocalRotation { get; }
            Vector3 LocalScale { get; }

            float SpeedMultiplier { get; }
            float CameraZOffset { get; }
            float FadeOutDuration { get; }
        }


        public interface IDispatchResData : IResourceData
        {
            ushort PrefabId { get; }

            /// <summary>
            /// A dispatch has separate From and To anchors, each with its own local position and
            /// rotation offsets.
            /// </summary>
            Constants.AnchorType ToAnchor { get; }

            Vector3 ToLocalRotation { get; }
            Vector3 ToLocalPosition { get; }

            Constants.AnchorType FromAnchor { get; }

            Vector3 FromLocalRotation { get; }
            Vector3 FromLocalPosition { get; }

            Vector3 LocalScale { get; }

            bool IgnoreRotationX { get; }
            bool IgnoreRotationY { get; }
            bool IgnoreRotationZ { get; }

            float CameraZOffset { get; }
            float FadeOutDuration { get; }

            bool LookAtTarget { get; }

            /// <summary>
            /// IsParabolic turns on an arc whose height comes from ParabolaHeight;
            /// EndHeigtSameAsStartHeigt is a separate flag for the end height.
            /// </summary>
            bool IsParabolic { get; }
            bool EndHeigtSameAsStartHeigt { get; }
            float ParabolaHeight { get; }
        }


        protected interface IDispatchData : IEntityData
        {
            /// <summary>
            /// These hide IEntityData's owner properties with IDispatch-typed versions.
            /// </summary>
            IDispatch TrustedOwner { get; }
            IDispatch UntrustedOwner { get; }
        }


        public interface IDescriptions
        {
            ReadOnlyDictionary<short, UnitDescription> UnitDescriptions { get; }
            /// <summary>
            /// GetUnitDescription takes the same short key as the UnitDescriptions dictionary.
            /// </summary>
            UnitDescription GetUnitDescription(short descriptionId);
        }


        //
        // activities
        //


        public interface IFatAlgorithmSData : IStaticData
        {
            string Name { get; }
            ID<IFatAlgorithmSData> Id { get; }

            /// <summary>
            /// Four separate outcome actions, one each for done, fail, cancel and finish, each
            /// given as an AlgorithmID.
            /// </summary>
            AlgorithmID OnDoneAction { get; }
            AlgorithmID OnFailAction { get; }
            AlgorithmID OnCancelAction { get; }
            AlgorithmID OnFinishAction { get; }

            /// <summary>
            /// Extra slots the algorithm declares beyond its fixed properties.
            /// </summary>
            IEnumerable<ISlotSData> CustomSlots { get; }
        }


        protected interface IFatAlgorithmContextSData : IStaticData
        {
            /// <summary>
            /// Dynamic-data providers are split by the context they read from: the parent context
            /// or the current one.
            /// </summary>
            IEnumerable<AlgorithmID> ContextDDataProvidersParentContext { get; }
            IEnumerable<AlgorithmID> ContextDDataProvidersCurrentContext { get; }
        }


        protected interface IActionSetSData : IStaticData
        {
            /// <summary>
            /// An ordered enumeration of action references.
            /// </summary>
            IEnumerable<AlgorithmID> Actions { get; }
        }


        protected interface IActionSData : IStaticData
        {
            /// <summary>
            /// The action's predicate is an AlgorithmID reference, like the action lists that hold
            /// actions.
            /// </summary>
            AlgorithmID Predicate { get; }
        }


        protected interface IBaseConstantSData : IDataStruct, IStaticData
        {
            /// <summary>
            /// Value refers to an algorithm rather than holding a number directly; Name labels the
            /// constant.
            /// </summary>
            AlgorithmID Value { get; }
            string Name { get; }
        }


        protected interface IBasicRangeAbilitySData : IFatAlgorithmSData, IAbilitySData, IStaticData
        {
            /// <summary>
            /// Attack range is an AlgorithmID, so it can be computed rather than fixed.
            /// </summary>
            AlgorithmID AttackRange { get; }
        }


        [Guid("76D0DFC2-58D4-4CC0-8978-A0FD263DF19C")]
        public interface IDynamicData
        {
            /// <summary>
            /// The Guid attribute gives this interface a fixed identifier, readable by reflection
            /// through Type.GUID.
            /// </summary>
            IDynamicData Clone();
        }


        protected interface IDataWriter
        {
            /// <summary>
            /// Sets the mode and the debug name for the data that follows, so it is called before
            /// the component writes through Writer.
            /// </summary>
            void SetWriteMode(bool fullData, string dbgDataName);
            DataWriter Writer { get; }
        }


        protected interface ICommand : IDataStruct
        {
            /// <summary>
            /// IsValid and IsTrusted are separate flags, in line with the trusted and untrusted
            /// owners kept on entity data.
            /// </summary>
            bool IsValid { get; }
            bool IsTrusted { get; }

            Command.CommandType Type { get; }
            ID<IEntity> Target { get; }
            TimeSpan Period { get; }

            /// <summary>
            /// GetCore is constrained to class types that implement ICommand, so a command can be
            /// viewed as a more specific command interface.
            /// </summary>
            T GetCore<T>() where T : class, ICommand;

            /// <summary>
            /// Init binds the command to a root that supplies ids and a time offset; ShiftTime
            /// moves it by a DeltaTime.
            /// </summary>
            void Init(ICommandRoot root);
            void ShiftTime(DeltaTime dTime);
        }


        protected interface ICommandQueueReader
        {
            /// <summary>
            /// PopAll and ShowAll both return the queued commands; Serialize returns them as
            /// IDataStruct, which every ICommand also is.
            /// </summary>
            IEnumerable<ICommand> PopAll();
            IEnumerable<ICommand> ShowAll();
            IDataStruct[] Serialize();
        }


        protected interface ICommandQueue : ICommandQueueReader
        {
            /// <summary>
            /// Push adds a command and Sort reorders the queue; neither states the sort key.
            /// </summary>
            void Push(ICommand cmd);
            void Sort();
        }


        protected interface ICommandRoot
        {
            IDSource<ICommand> IDSource { get; } // нужны на время root'а
            /// <summary>
            /// Offset is the DeltaTime shift a root applies to the commands under it.
            /// </summary>
            DeltaTime Offset { get; }
        }


        /// <summary>
        /// ICommandQueue already extends ICommandQueueReader, so listing both adds nothing; the set
        /// adds Prepare, which takes the world view.
        /// </summary>
        protected interface ICommandSet : ICommandQueueReader, ICommandQueue,
                ICommandRoot // техническая сборка репозитория
        {
            void Prepare(IWorldView world);
        }


        // реализация логики игры
        public interface IActiveRunes : Shared.Battle.IActiveRunes
        {
            /// <summary>
            /// Returns id-to-name pairs as a read-only list rather than a dictionary.
            /// </summary>
            ReadOnlyCollection<KeyValuePair<int, string>> GetIdByNameCollection();
        }


        protected interface IDDataRegistrator
        {
            /// <summary>
            /// IsEditor lets registration behave differently in an editor context.
            /// </summary>
            bool IsEditor { get; }

            /// <summary>
            /// Append accepts only IDynamicData types; SetDDataRestriction keys restrictions by a
            /// guid string and stores them as an int.
            /// </summary>
            void Append<TDData>(TDData dData)
                where TDData : IDynamicData;

            void SetDDataRestriction(string guid, int restrictions);
        }


        protected interface IDispatchProgressComponent : Shared.Battle.Components.IDispatchProgressComponent, IComponent<IDispatchData>
        {
            float ProgressDelta { get; }
            /// <summary>
            /// GetProgress maps a float t to a progress value; ProgressDelta is exposed alongside
            /// it.
            /// </summary>
            float GetProgress(float t);
        }


        protected interface IDispatchRepositorySource : IEntityRepositorySource<IDispatchData>
        {
            /// <summary>
            /// Construction takes the new id, the static dispatch parameters, the creation time and
            /// the world, all supplied at once.
            /// </summary>
            void Construct(ID<IEntity> id, IDispatchDataProviderStatic data, Time creationTime,
                    IWorld world);
        }

        public interface IDispatchDataProviderStatic
        {
            // Эти параметры выставляются один раз при создании Dispatch'а в соответствии с Dispatch'ем
            // (действует в сетевой игре)
            ResourceID EffectId { get; }
            /// <summary>
            /// From and To are UniversalTarget values, set once together with EffectId.
            /// </summary>
            UniversalTarget From { get; }
            UniversalTarget To { get; }
        }

        //
        // contracts
        //


        protected interface IHasStatusSData : IPredicateSData, IPredicate1SData, IPredicate2SData
        {
            /// <summary>
            /// A status predicate that can take one or two operands, checked against StatusParams.
            /// </summary>
            IStatusCheckParams StatusParams { get; }
        }


        protected interface IDispellSData : IImpactSData, IStaticData
        {
            /// <summary>
            /// Dispell uses the same IStatusCheckParams shape as IHasStatusSData to match statuses.
            /// </summary>
            IStatusCheckParams StatusParams { get; }
        }


        protected interface IFloatParamSData : IImpactSData
        {
            /// <summary>
            /// Impacts that carry one float value; IIntParamSData is the int counterpart.
            /// </summary>
            float Value { get; }
        }


        protected interface IIntParamSData : IImpactSData
        {
            int Value { get; }
        }


        protected interface IBaseStatusSData : IFatAlgorithmSData, IStaticData
        {
            // ... for checking
            int TargetDData { get; }
            /// <summary>
            /// SharedStatusId and TargetDData are plain ints, while Ttl is an AlgorithmID with a
            /// separate TtlSourceId.
            /// </summary>
            int SharedStatusId { get; }

            AlgorithmID Ttl { get; }
            int TtlSourceId { get; }

            /// <summary>
            /// Predicates and impacts are held as pairs of algorithm ids.
            /// </summary>
            IEnumerable<AlgorithmIdsPair> PredicatesAndImpactsHolders { get; }
            IList<FxActionData> FxActions { get; }
            IList<UIActionData> UIActions { get; }
            /// <summary>
            /// Flags is a 32-bit field, so up to 32 status flags can be set.
            /// </summary>
            UInt32 Flags { get; }
            /// <summary>
            /// MaxStackCount and Triggers are also algorithm references rather than fixed values.
            /// </summary>
            AlgorithmID MaxStackCount { get; }
            AlgorithmID Triggers { get; }
        }


        protected interface IMoveStatusSData : IBaseStatusSData
        {
            /// <summary>
            /// MoveType and TrajectoryProviderId together describe how the unit is moved; Animaton
            /// is a byte index.
            /// </summary>
            UnitMoveType MoveType { get; }
            int TrajectoryProviderId { get; }
            byte Animaton { get; }

            bool SlideOnCollisions { get; }
            bool DontRotate { get; }

            /// <summary>
            /// Offset is a DeltaTime, and FirstImpact is a separate flag.
            /// </summary>
            DeltaTime Offset { get; }
            bool FirstImpact { get; }
        }


        protected interface IImmunitySData : IImpactSData
        {
            /// <summary>
            /// Dispell decides whether existing effects are removed; ImpactTypes lists the impact
            /// type ids covered.
            /// </summary>
            bool Dispell { get; }
            IEnumerable<int> ImpactTypes { get; }
        }


        protected interface IDamageModifyParams
        {
            /// <summary>
            /// The filter that chooses which damage a modifier applies to: damage type, affection,
            /// class mask, and optionally only damage from the caster.
            /// </summary>
            DamageModifyType DamageType { get; }
            AbilityAffection Affection { get; }
            UnitClassValue ClassMask { get; }

            bool FromCasterOnly { get; }
        }


        protected interface IDamageModifySData : IImpactSData
        {
            IDamageModifyParams ModifyParams { get; }

            /// <summary>
            /// Influence is given apart from the filter in ModifyParams.
            /// </summary>
            InfluenceType Influence { get; }

            bool IsPercent { get; }
            ID<IFunctionSet> ValueFunctionId { get; } // compile-time алгоритм часто упоминается

            float ModifyValueByStatusStack { get; } // old, not used
        }


        protected interface IChangeHPSData : IImpactSData
        {
            /// <summary>
            /// HP change picks between separate physical and magical formulas by id.
            /// </summary>
            float ModifyValueByStatusStack { get; }

            bool RestrictNotyfy { get; }

            ID<IFunctionSet> PhysicalHPChangeFormulaId { get; }
            ID<IFunctionSet> MagicalHPChangeFormulaId { get; }

            /// <summary>
            /// ChangeHpDataSource is an int id of the data that feeds the change; ChangeType is the
            /// kind of HP change.
            /// </summary>
            int ChangeHpDataSource { get; }
            ChangeHPType ChangeType { get; }
        }


        protected interface IHealModifySData : IImpactSData
        {
            /// <summary>
            /// Same value settings as IDamageModifySData, but with no filter parameters.
            /// </summary>
            bool IsPercent { get; }
            ID<IFunctionSet> ValueFunctionId { get; } // compile-time алгоритм часто упоминается

            float ModifyValueByStatusStack { get; } // old, not used
        }


        //
        // rpg algorithms
        //

        protected interface IBehaviourStrategySData : IImpactSData
        {
            /// <summary>
            /// ControllerProviderId selects the controller source; SpeedFunctionId names a
            /// function-set expression for speed.
            /// </summary>
            int ControllerProviderId { get; }

            ID<IFunctionSet> SpeedFunctionId { get; }
        }


        protected interface IControllerSlaveStrategySData : IBehaviourStrategySData
        {
            // environement
            float Distance { get; }
            bool IgnoreUnitSize { get; }
        }


        protected interface IBaseStrategyComponent
        {
            /// <summary>
            /// Hooks a strategy receives when its unit dies and when it revives.
            /// </summary>
            void OnDie();
            void OnRevive();
        }


        //
        // action triggers
        //

        protected interface IBaseEventTriggerSData : IFatAlgorithmSData, ITriggerSData
        {
            // .._vs_.. - default direction

            TriggerCheckFlag AffectorIsCaster { get; }
            TriggerCheckFlag TargetIsCaster { get; }
            TriggerCheckFlag AffectorIsTarget { get; }

            /// <summary>
            /// Each of the three pairings among caster, affector and target has a flag check, an
            /// antagonism check and an ownership check, and each role has a class type filter.
            /// </summary>
            TriggerCheckAntagonism AffectorToCasterAntagonism { get; }
            TriggerCheckAntagonism TargetToCasterAntagonism { get; }
            TriggerCheckAntagonism AffectorToTargetAntagonism { get; }

            UnitClassType CasterClassType { get; }
            UnitClassType AffectorClassType { get; }
            UnitClassType TargetClassType { get; }

            TriggerSummonOwnershipFlag Affector_vs_Caster_Ownership { get; }
            TriggerSummonOwnershipFlag Target_vs_Caster_Ownership { get; }
            TriggerSummonOwnershipFlag Affector_vs_Target_Ownership { get; }
        }


        /// <summary>
        /// ILogicEventTriggerSData already extends IBaseEventTriggerSData, so listing both adds no
        /// members.
        /// </summary>
        protected interface IChangeHPTriggerSData : IBaseEventTriggerSData,
                ILogicEventTriggerSData
        {
            // Проверять получившего урон или восстановление
            ChangeHPType ChangeType { get; }

            // Проверять нанёс урон или исцелил?
            TriggerCheckFlag IsDamage { get; }

            /// <summary>
            /// Умер-е (устарело, не используется!)
            /// </summary>
            bool CatchZero { get; }
        }


        protected interface ILogicEventTriggerSData : IBaseEventTriggerSData
        {
            // что вызвало: аттака или абилка? (минорный фильтр, определитесь !!)
            TriggerCheckFlag AbilityIsAttack { get; }

            /// <summary>
            /// HasStatusNames and HasAbilityNames say whether a name filter is present; status
            /// names are checked through HasStatusName, while ability names are exposed as an
            /// array.
            /// </summary>
            bool HasStatusNames { get; }
            bool HasAbilityNames { get; }
            string[] AbilityNames { get; }
            bool HasStatusName(string name);
            /// <summary>
            /// StatusTags is a 32-bit field of tags.
            /// </summary>
            UInt32 StatusTags { get; }
        }


        protected interface IBaseRangeTDispatchSData : IFatAlgorithmSData, IStaticData,
                ILogicTDispatchSData
        {
            /// <summary>
            /// Ranged dispatches add a float projectile velocity to the logic dispatch data.
            /// </summary>
            float ProjectileVelocity { get; }
        }


        protected interface ILogicTDispatchSData : IFatAlgorithmSData, IStaticData,
                ITDispatchSData
        {
            /// <summary>
            /// Dispatches carry lists of action lists, referenced by AlgorithmID.
            /// </summary>
            IEnumerable<AlgorithmID> ActionLists { get; }
        }


        protected interface IImpactHolderSData : IStaticData
        {
            AlgorithmID Impact { get; }
            DeltaTime Offset { get; }
            /// <summary>
            /// OneTime and RestartOnChangeStack control whether the impact repeats and whether a
            /// change in stack count restarts it.
            /// </summary>
            bool OneTime { get; }
            bool RestartOnChangeStack { get; }
        }


        protected interface IInstantaneousImpactHolderSData : IImpactHolderSData, IStaticData
        {
            /// <summary>
            /// An instantaneous holder has only a Period; a continuous one has both an active time
            /// and a period.
            /// </summary>
            AlgorithmID Period { get; }
        }

        protected interface IContinuousImplactHolderSData : IImpactHolderSData, IStaticData
        {
            AlgorithmID ImpactActiveTime { get; }
            AlgorithmID ImpactPeriod { get; }
        }


        /// <summary>
        /// Constantly capture specified targets until they untargettable without terminate ability
        /// </summary>
        [Guid("8823A6E9-D0A8-4FF8-80B7-F29281C50080")]
        protected interface IContiniousMultiTargetTDispatchSData : IFatAlgorithmSData,
                IStaticData, ILogicTDispatchSData, IMultiTargetTDispatchSData
        {
            /// <summary>
            /// Also inherits the multi-target dispatch contract, adding lost-target actions and
            /// re-entry options to the continuous timing fields.
            /// </summary>
            bool LiveByTrajectory { get; }
            AlgorithmID LifeTime { get; }

            AlgorithmID TickTime { get; }
            AlgorithmID TickTimeStartOffset { get; }

            IEnumerable<AlgorithmID> TickActionsList { get; }
            IEnumerable<AlgorithmID> TargetLostActionsList { get; }

            bool UseReEnterTargets { get; }
            /// <summary>
            /// LostTargetsOnTerminate and TickOnlyForTargets are separate switches for termination
            /// handling and tick behaviour.
            /// </summary>
            bool LostTargetsOnTerminate { get; }
            bool TickOnlyForTargets { get; }
        }


        protected interface IDirectionForceFieldSData : IImpactSData
        {
            /// <summary>
            /// Force field direction and velocity are both algorithm references.
            /// </summary>
            AlgorithmID Direction { get; }
            AlgorithmID Velocity { get; }
        }


        protected interface IAbilitySlotReplaceSData : IImpactSData
        {
            AbilitySlotType SlotType { get; }

            /// <summary>
            /// Replacement goes from one slot type id to another within SlotType, for a time given
            /// by ReplaceTime.
            /// </summary>
            int FromSlotTypeId { get; }
            int ToSlotTypeId { get; }

            AlgorithmID ReplaceTime { get; }
        }

        // data sources

        protected interface IDDataCopySData : IStaticData
        {
            /// <summary>
            /// DataStreamId is an int id of the stream being copied.
            /// </summary>
            int DataStreamId { get; }
        }

        [Guid("43274B00-3034-4EEF-9C31-CAE5541ABB64")]
        protected interface IFloatValueDData : IDynamicData
        {
            /// <summary>
            /// Float- and int-valued dynamic data each carry a Guid attribute, like IDynamicData.
            /// </summary>
            float Value { get; }
        }


        [Guid("8D881A28-A5AD-4DD4-BB4D-97C2EEB13DF2")]
        protected interface IIntValueDData : IDynamicData
        {
            int Value { get; }
        }

        // unit events data
        protected interface IHPChangeByValueDDataSourceSData : IStaticData
        {
            // calculation params
            int ValueProviderId { get; }

            // filtration params
            bool IsMagical { get; }
            /// <summary>
            /// IsMagical and IsPositive restrict which HP changes are counted.
            /// </summary>
            bool IsPositive { get; }
        }


        protected interface IHPChangeByConstantsDDataSourceSData : IStaticData
        {
            // calculation params (r constants providers)
            int PhysicalPartConstId { get; }
            /// <summary>
            /// Physical and magical parts come from separate constant providers, referenced by int
            /// id.
            /// </summary>
            int MagicalPartConstId { get; }

            // filtration params
            bool IsPositive { get; }
        }


        /// <summary>
        /// Adds a VariableId to the constants-based source.
        /// </summary>
        protected interface IHPChangeByConstantsMultByValDDataSourceSData :
                IHPChangeByConstantsDDataSourceSData
        {
            // additionnal calculation params
            ID<IVariablesSet> VariableId { get; }
        }


        protected interface IMoveToTargetTrajectoryDDataSourceSData : ITwoUniversalTargetsSData,
                IStaticData
        {
            /// <summary>
            /// Start offset, velocity, acceleration, lifetime and max distance are all algorithm
            /// references.
            /// </summary>
            AlgorithmID StartOffset { get; }

            AlgorithmID Velocity { get; }
            AlgorithmID Acceleration { get; }

            AlgorithmID LifeTime { get; }

            AlgorithmID MaxDistance { get; }

            /// <summary>
            /// UseLifeTime chooses whether LifeTime applies.
            /// </summary>
            bool UseLifeTime { get; }
        }


        protected interface IFormulaPredicateSData : IPredicateSData, IPredicate1SData
        {
            /// <summary>
            /// The formula, looked up by FormulaId, is evaluated for the unit that UnitProviderId
            /// provides.
            /// </summary>
            int UnitProviderId { get; }

            ID<IFunctionSet> FormulaId { get; }
        }


        protected interface IDistanceSData : IPredicateSData, IPredicate1SData, IPredicate2SData
        {
            /// <summary>
            /// Compares a distance to Value using Operation.
            /// </summary>
            CompareOperation Operation { get; }
            float Value { get; }
        }


        protected interface IDoublePredicateSData : IPredicateSData, ISinglePredicateSData
        {
            /// <summary>
            /// Adds a second predicate reference to a single-predicate definition.
            /// </summary>
            AlgorithmID Predicate2 { get; }
        }


        protected interface IFDispatchSData : IFatAlgorithmSData, IStaticData
        {
            /// <summary>
            /// TargetDData is an int id that selects the targets, filtered by Predicate before
            /// ActionLists apply.
            /// </summary>
            int TargetDData { get; }
            AlgorithmID Predicate { get; }
            IEnumerable<AlgorithmID> ActionLists { get; }
        }


        protected interface ICircleGeomPredicateSData : IBaseGeomPredicateSData,
                ITrajectoryGeomPredicateSData, IStaticData
        {

            /// <summary>
            /// Radius is an algorithm reference, so the circle size can be computed.
            /// </summary>
            AlgorithmID Radius { get; }

        }


        protected interface ICircleSectorGeomPredicateSData : IBaseGeomPredicateSData,
                ICircleGeomPredicateSData, ITrajectoryGeomPredicateSData
        {
            /// <summary>
            /// A sector extends the circle predicate with an angle and a rotation, both algorithm
            /// references.
            /// </summary>
            AlgorithmID Angle { get; }
            AlgorithmID Rotation { get; }
        }


        protected interface ICancelFatAlgorithmSData : IActionSData, IStaticData
         {
             /// <summary>
             /// Path is a sequence of algorithm ids that names the algorithm to cancel.
             /// </summary>
             IEnumerable<ID<IFatAlgorithmSData>> Path { get; }
         }
    }
}
