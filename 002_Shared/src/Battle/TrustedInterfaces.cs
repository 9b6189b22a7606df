/*
 * Declares the contracts the trusted battle layer is built on: the unit implementation with its
 * movement, death and aggro calls, the repository that constructs units and raises add and remove
 * events, providers that expose a unit or target as dynamic data, spawners, and the per-unit set
 * that applies impacts and tracks statuses. It also holds the enums shared by these parts: event
 * kinds, parameter modes, impact interaction rules, quest states and formula ids. Parameters and
 * statuses are keyed by impact and algorithm ids, so the same id that applies an impact also
 * removes or suppresses its values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Geom2d;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        #region Trusted interfaces

        /// <summary>
        /// The signature of AttackSpeedNotifier below: it carries no arguments, so listeners read
        /// the new value from the speed component.
        /// </summary>
        protected delegate void NotifierDelegate();

        protected enum TEventType
        {
            ApplyStatus,
            ChangeHP,
            Creation,
            Killing,
            LethalDamage,
            LevelUp,
            StartSpawnMinions
        }

        protected interface ITrustedEntity
        {
        }

        protected interface ITrustedDispatch
        {
        }

        /// <summary>
        /// Gathers the base unit, entity and provider contracts, so a unit implementation can be
        /// registered wherever an IUnitProvider is expected.
        /// </summary>
        protected interface IUnitImpl : IBaseUnitImpl, IEntityImpl, ITrustedEntity, ITrustedUnit, IUnitProvider
        {
            ITrustedEntityExistenceComponent Existence { get; }
            ITrustedSynchronizerComponent Synchronizer { get; }

            string SkinName { get; }
            string Tag { get; }
            int Level { get; }
            bool IsActive { get; }
            Time LastMoveTime { get; }
            IUnitSpawner Spawner { get; }
            Common.IStrategy StrategyForSmartAI { get; }

            void OnConstructInit(Common.UnitDataDynamic unitData);
            LogicMessage SerializeStaticData();
            void UpdateAggroData(float radius, IEnumerable<ID<IEntity>> newVisibleUnits, IEnumerable<ID<IEntity>> newPossibleTargets, ID<IEntity> newCurrentTarget);
            void UpdateTeamProgress(int teamProgress);

            bool Move(TimeSpan time, Vector delta);
            bool Rotate(Geom2d.Vector normalizedDirection);
            bool ForcedMove(TimeSpan time, Vector delta, UnitMoveType moveType, bool dontRotate, bool noSlide);
            bool AddEffect(VisualObject visualObject);

            void Terminate(byte deathAnimId);
            void KillMe(bool respawn);
            void MarkInvulnerable(bool mark);
        }

        protected interface IUnitRepository : IEntityRepository, IEntityEnumerator<IUnitImpl>
        {
            event Action<IUnitImpl> OnAdded;
            event Action<IUnitImpl> OnBeforeRemove;

            IEntityEnumerator<IUnit> Interfaces { get; }
            /// <summary>
            /// Spawner is required; the owner defaults to null when the unit is not spawned for
            /// anyone.
            /// </summary>
            IUnitImpl Construct(IUnitDataProviderStatic staticData, Common.UnitDataDynamic dynamicData, IUnitSpawner spawner, ISpawnOwner owner = null);
        }

        /// <summary>
        /// Being IDynamicData lets a unit provider sit in the algorithm context and be fetched with
        /// GetDData by id.
        /// </summary>
        protected interface IUnitProvider : IDynamicData
        {
            ID<IEntity> UnitId { get; }
            IUnitImpl Unit { get; }
        }

        protected interface IUnitProviderWrapper : IUnitProvider
        {
            /// <summary>
            /// Re-declares Unit with a setter, so code holding the wrapper can swap the unit while
            /// readers through IUnitProvider see the same property.
            /// </summary>
            new IUnitImpl Unit { get; set; }
        }

        protected interface IUniversalTargetProvider : IDynamicData
        {
            UniversalTarget Target { get; }
        }

        protected interface ITrustedWorldController : IServerWorld, IDebugEventSupport
        {
            new ClientDB ClientDB { get; }

            void AddCheatCode(AbstractCheatCode cheat);
            bool PlayerActivateControl(BattleTopology.PlayerRole role, int slotId);
            void PauseStrategies(bool isPause);
            void FinishBattle(int winnerTeam);
        }

        protected interface IUnitSpawner
        {
            ID<SpawnPointData> Id { get; }
            bool IsDead { get; }
            bool Enable { get; set; }

            /// <summary>
            /// Settable delegate properties, not events: assigning one replaces any earlier
            /// handler.
            /// </summary>
            Action<IUnitSpawner, IUnitImpl> UnitSpawned { get; set; }
            Action<IUnitSpawner> SpawnerActivated { get; set; }

            void Tick();
            bool PushCorpse(IUnit unit);
            bool UpdateReviveTime(IUnit unit, Time time);
            bool UpdateStartSpawnDelayTime(Time time);
        }

        protected interface IUnitLogicSet
        {
            /// <summary>
            /// Returns the id of the applied impact; RemoveImpact takes that same id, and
            /// CanApplyImpact reports the rule that decides whether and how it would be applied.
            /// </summary>
            ID<LogicImpact> TryApplyImpact(LogicImpact impact);
            bool RemoveImpact(ID<LogicImpact> impactId);
            InteractionRule CanApplyImpact(LogicImpact impact);

            bool CanApplyStatus(BattleTopology.PlayerRole casterRole, Common.IBaseStatusSData statusData);
            void SetStatusImmunity(ID<LogicImpact> Id, IStatusCheckParams immunityParams);
            void AddStatus(BaseStatus status);
            void RemoveStatus(BaseStatus status);
            bool HasStatus(IStatusCheckParams statusParams, ID<IEntity> casterId);
            int GetStatusStackCount(string statusName);
            BaseStatus GetStatus(AlgorithmID id, ID<IEntity> casterId);
            BaseStatus GetStatus(ID<Algorithm> statusId);
            BaseStatus GetSharedStatus(int sharedStatusId, ID<IEntity> casterId);
            void CancelStatus(Common.IStatusCheckParams statusParams, ID<Algorithm> callerStatusId);
            void CancelAllStatuses(bool excludeAlwaysAlive);
        }

        protected interface IUnitParameter
        {
            bool HasValues { get; }

            /// <summary>
            /// Remove and Suppress take the id that Push stored a value under, so one impact's
            /// value can be dropped or muted without touching the others.
            /// </summary>
            void Remove(ID<LogicImpact> id);
            void Suppress(ID<LogicImpact> id, bool suppressed);
            void UpdateValue(bool force);
        }

        protected interface IUnitParameter<T> : IUnitParameter
        {
            T ActiveValue { get; }

            void Push(ID<LogicImpact> impactId, T value);
            IEnumerable<T> ActiveValues();
            IEnumerable<UnitParameter<T>.ImpactValue> ActiveValuesRaw();
        }

        /// <summary>
        /// FirstUse, LastUse, SingleValue or Custom: the mode names which of a parameter's pushed
        /// values is used.
        /// </summary>
        protected enum ParamUseMode
        {
            FirstUse,
            LastUse,
            SingleValue,
            Custom
        }

        /// <summary>
        /// What happens when a new (second) impact meets one the unit already has (first). The
        /// values are the numbers of ImmutableRulesTable.
        /// </summary>
        protected enum InteractionRule
        {
            /// <summary>
            /// The numbers are explicit, so renumbering or reordering these members would change
            /// what the table's stored numbers mean.
            /// </summary>
            Reject = 0,
            ApplyAndRejectPrimary = 1,
            ApplySuppressed = 2,
            Apply = 3,
            ApplyAndSuppressPrimary = 4,
            PolymorphSpecial = 5
        }

        protected interface ITrustedUnitSpeed
        {
            event NotifierDelegate AttackSpeedNotifier;

            float Speed { get; }
            float AttackSpeed { get; }

            void SetSpeedModifier(ID<LogicImpact> impactId, float value);
            void SetAttackSpeedModifier(ID<LogicImpact> impactId, float value);
            /// <summary>
            /// The force is stored under the impact id; Singularity and Wind reach a unit's
            /// movement this way through ForceImpact.
            /// </summary>
            void SetForce(ID<LogicImpact> impactId, IForce force);
        }

        protected interface ITrustedUnitTag
        {
            string Tag { get; set; }
        }

        protected interface ITrustedAutoattackAimComponent
        {
        }

        /// <summary>
        /// State of a PVE side quest. The UI names the running state Progress and the reached one
        /// Complete: they are the same values.
        /// </summary>
        public enum PVEQuestState
        {
            InProgress = 0,
            Done = 1,
            Fail = 2,
            /// <summary>
            /// Progress and InProgress are one value, as are Complete and Done, so a switch cannot
            /// list both names of a pair as separate cases, and ToString of such a value may give
            /// either name.
            /// </summary>
            Progress = InProgress,
            Complete = Done
        }

        protected interface IChangeHPEventValue : IIntValueDData
        {
        }

        public partial class UnitType
        {
            /// <summary>
            /// Property ids of a unit value in a formula: the index in Properties.
            /// </summary>
            private enum PropIds
            {
                AbilityPower,
                Damage,
                Armor,
                MagicResistance,
                HealthRegeneration,
                ArmorPenetration,
                AttackSpeed,
                MagicPenetration,
                CooldownReduction,
                Speed,
                Health,
                MaxHealth,
                Owner,
                CriticalStrikeChance,
                CriticalStrikeDamage,
                NoSelfMove,
                NoForceMove,
                NoAttack,
                NoCast,
                Blind,
                Silence,
                IsInBush,
                VisibleInBush,
                Freeze,
                Hidden,
                Invulnerable,
                Untargetable,
                Unaffectable,
                Uncontrollable
            }

            /// <summary>
            /// Function ids of a unit value in a formula: the index in Functions.
            /// </summary>
            private enum StatusFuncIds
            {
                /// <summary>
                /// The only function id, number 0.
                /// </summary>
                StatusCount
            }
        }

        protected partial class Events
        {
            public interface IApplyStatusEvent : ILogicEvent
            {
            }

            public interface IKillingEvent : ILogicEvent
            {
            }

            public interface ILethalDamageEvent : ILogicEvent
            {
            }

            /// <summary>
            /// Unlike the other event markers here, this one extends IBaseEvent rather than
            /// ILogicEvent.
            /// </summary>
            public interface IStartSpawnMinionsEvent : IBaseEvent
            {
            }
        }

        #endregion
    }
}
