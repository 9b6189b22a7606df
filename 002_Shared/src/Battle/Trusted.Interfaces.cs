/*
 * Declares, inside the partial Trusted class, the server-side contracts the battle simulation is
 * written against: statistic events, a per-role debug message buffer, and protected interfaces for
 * units, statuses, impacts, triggers, logic geometry, trajectories, dispatches and the server
 * world. Statistic events fix their owner id, role, unit class and time at construction, and each
 * event processes itself against an IServerWorld. Experience-carrying events add their positive
 * experience to the owner's team summary. GUIDebugSendMessageConsumer collects debug structures
 * per player role until FlushAll or Flush wraps them in a debug blueprint and hands them to the
 * world. IServerWorld gathers entity lookup, object creation, spawners, strategies, statistics and
 * blueprint sending behind one interface.
 */
namespace Shared.Battle
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Runtime.InteropServices;
    using Geom2d;
    using Shared.Battle.DebugBlueprints;
    using Shared.Battle.LogicMessages;
    using Shared.BinarySerializer;

    using XDebug;

    public partial class Trusted : Common
    {
        /// <summary>
        /// String constants for cheat operands, so code that builds cheat commands and code that
        /// reads them compare against the same literal spelling.
        /// </summary>
        public static class CheatOperands
        {
            public const string Self = "self";

            public const string Enemy = "enemy";
        }

        protected partial class Statistics
        {
            #region Interface

            /// <summary>
            /// Unknown is pinned to 0, so a default-initialized EventType reads as Unknown; the
            /// rest take consecutive values from 1 (StartBattle = 1 through Respawn = 9). Inserting
            /// a member in the middle shifts every later value, which matters wherever these values
            /// are stored or compared numerically.
            /// </summary>
            public enum EventType
            {
                Unknown = 0,

                StartBattle,

                TimedExperience,

                ApplyStatus,

                ChangeHP,

                Kill,

                Assist,

                LevelUp,

                HeroCast,

                Respawn
            }

            public interface IStatisticEvent
            {
                /// <summary>
                /// The event kind is the key that IBattleStatistics.EnumerateLatestEvents filters
                /// on, so each concrete event must report a stable value here.
                /// </summary>
                EventType EventType { get; }

                /// <summary>
                /// Only debug
                /// </summary>
                void Serialize();

                // Sometimes there event processing leads to the immediate event evocation
                // (ex: ExperienceEvent changes level that leads to a new event evocation, that must be processed faster
                // then current event is being processed)
                // So StatisticEvent must process itself (the owner is notified that the event is processed).
                void Process(IServerWorld world);
            }

            /// <summary>
            /// Store and query surface for statistic events: AddEvent records one, EnumerateEvents
            /// walks them all, and EnumerateLatestEvents narrows to one EventType bounded by
            /// tillTime and yields them typed as T.
            /// </summary>
            public interface IBattleStatistics
            {
                void AddEvent(StatisticEvent evt);

                /// <summary>
                /// T is constrained to StatisticEvent so callers receive the concrete event class
                /// for the requested EventType without casting themselves.
                /// </summary>
                IEnumerable<T> EnumerateLatestEvents<T>(EventType eventType, Time tillTime) where T : StatisticEvent;

                IEnumerable<StatisticEvent> EnumerateEvents();
            }

            /// <summary>
            /// Base for every statistic event; the owner fields and time are readonly, so an event
            /// describes one moment and cannot be retargeted after construction.
            /// </summary>
            public abstract class StatisticEvent : IStatisticEvent
            {
                protected readonly ID<IEntity> mOwnerId;
                protected readonly BattleTopology.PlayerRole mOwnerRole;
                protected readonly UnitClassValue mOwnerUnitClass;
                protected readonly Time mTime;

                /// <summary>
                /// For events that have no owning entity: the id is Invalid, the role InvalidRole
                /// and the unit class the default UnitClassType. Because the role is invalid,
                /// ExperienceEvent.Process skips the team update for such events.
                /// </summary>
                protected StatisticEvent(Time time) : this(ID<IEntity>.Invalid, BattleTopology.PlayerRole.InvalidRole, new UnitClassValue(default(UnitClassType)), time)
                {}

                /// <summary>
                /// Stores the four owner values exactly as given; no validation happens here, so an
                /// invalid role is only filtered later where the role is used.
                /// </summary>
                public StatisticEvent(ID<IEntity> ownerId, BattleTopology.PlayerRole ownerRole, UnitClassValue ownerUnitClass, Time time)
                {
                    mOwnerId = ownerId;
                    mOwnerRole = ownerRole;
                    mOwnerUnitClass = ownerUnitClass;
                    mTime = time;
                }

                /// <summary>
                /// Кто совершил событие
                /// </summary>
                public ID<IEntity> OwnerId { get { return mOwnerId; } }

                /// <summary>
                /// Selects the team summary in ExperienceEvent.Process; an invalid role there means
                /// no team receives experience.
                /// </summary>
                public BattleTopology.PlayerRole OwnerRole { get { return mOwnerRole; } }

                public UnitClassValue OwnerUnitClass { get { return mOwnerUnitClass; } }

                public Time Time { get { return mTime; } }

                /// <summary>
                /// Each concrete event returns its fixed kind; Serialize prints it first and
                /// statistics queries filter on it.
                /// </summary>
                public abstract EventType EventType { get; }

                /// <summary>
                /// Only debug
                /// </summary>
                public virtual void Serialize()
                {
                    // Writes one debug log line with the kind and all owner fields; subclasses
                    // that override Serialize can call this to keep the common prefix.
                    Log.d("{0}: owner {1}, role {2}, class {3}, time {4}", EventType, mOwnerId, mOwnerRole, mOwnerUnitClass, mTime);
                }

                // Sometimes there event processing leads to the immediate event evocation
                // (ex: ExperienceEvent changes level that leads to a new event evocation, that must be processed faster
                // then current event is being processed)
                // So StatisticEvent must process itself (the owner is notified that the event is processed).
                public abstract void Process(IServerWorld world);
            }

            public abstract partial class ExperienceEvent : StatisticEvent
            {
                #region Auto properties

                /// <summary>
                /// Only settable from inside ExperienceEvent, so the amount fixed when the event is
                /// built is what Process later adds.
                /// </summary>
                public int Experience { get; private set; }

                #endregion

                /// <summary>
                /// Adds experience to the owner's team only when Experience is positive and
                /// OwnerRole is valid; zero, negative or ownerless events change nothing. Example:
                /// Experience 50 with a valid role raises that team summary's Experience by 50.
                /// </summary>
                public override void Process(IServerWorld world)
                {
                    if (Experience > 0)
                    {
                        if (OwnerRole.IsValid)
                        {
                            // The summary is looked up by role on each call, so the world's
                            // StatSummary must already have an entry for that role.
                            var teamStat = world.StatSummary.GetSummaryTeam(OwnerRole);

                            ChangeTeamExperience(teamStat);
                        }
                    }
                }

                /// <summary>
                /// Repeats the positive check so a subclass calling this directly with any team
                /// summary also never lowers the team total.
                /// </summary>
                protected void ChangeTeamExperience(SummaryTeamStatisticsInfo teamStat)
                {
                    if (Experience > 0)
                    {
                        teamStat.Experience += Experience;
                    }
                }
            }

            /// <summary>
            /// Adds a target entity, role and class to an experience event; Experience travels
            /// through the base constructor. Unless a subclass overrides Process, the experience
            /// goes to the owner's team, never the target's.
            /// </summary>
            public abstract class UnitsInteractionEvent : ExperienceEvent
            {
                protected readonly ID<IEntity> mTargetId;
                protected readonly BattleTopology.PlayerRole mTargetRole;
                protected readonly UnitClassValue mTargetUnitClass;

                /// <summary>
                /// The parameter is spelled expirience; it is passed on unchanged as the experience
                /// amount of the base event.
                /// </summary>
                public UnitsInteractionEvent(ID<IEntity> ownerId, BattleTopology.PlayerRole ownerRole, UnitClassValue ownerUnitClass,
                    ID<IEntity> targetId, BattleTopology.PlayerRole targetRole, UnitClassValue targetUnitClass, Time time, int expirience) : base(ownerId, ownerRole, ownerUnitClass, time, expirience)
                {
                    mTargetId = targetId;
                    mTargetRole = targetRole;
                    mTargetUnitClass = targetUnitClass;
                }

                /// <summary>
                /// Для какой сущности совершено событие
                /// </summary>
                public ID<IEntity> TargetId { get { return mTargetId; } }
                
                /// <summary>
                /// Kept alongside TargetId so consumers can know the target's side without looking
                /// the entity up in the world.
                /// </summary>
                public BattleTopology.PlayerRole TargetRole { get { return mTargetRole; } }
                
                public UnitClassValue TargetUnitClass { get { return mTargetUnitClass; } }
            }

            #endregion
        }

        private interface ITimeLine
        {
            /// <summary>
            /// Moves the timeline's start to the given time; implementers rebase their time
            /// reckoning on it.
            /// </summary>
            void ResetStartTime(Time time);
        }

        /// <summary>
        /// Buffers debug data structures per player role instead of sending each one; nothing
        /// reaches a client until Flush or FlushAll is called.
        /// </summary>
        protected class GUIDebugSendMessageConsumer : IMessageConsumer<IDataStruct>
        {
            /// <summary>
            /// Used only to send the blueprints built at flush time.
            /// </summary>
            IServerWorld world;
            /// <summary>
            /// One list per role, created on that role's first message, so a role with no pending
            /// messages has no entry at all.
            /// </summary>
            Dictionary<BattleTopology.PlayerRole, List<IDataStruct>> messages = new Dictionary<BattleTopology.PlayerRole, List<IDataStruct>>();

            public GUIDebugSendMessageConsumer(IServerWorld world)
            {
                this.world = world;
            }

            #region IMessageConsumer<IDataStruct> Members

            /// <summary>
            /// Appends in arrival order, so each role's blueprint lists messages in the order they
            /// were consumed; the first message for a role creates its list.
            /// </summary>
            public void ProcessMessage(BattleTopology.PlayerRole role, IDataStruct message)
            {
                if (messages.ContainsKey(role))
                {
                    messages[role].Add(message);

                }
                else
                {
                    messages[role] = new List<IDataStruct>() { message };
                }
            }

            #endregion

            /// <summary>
            /// Sends one blueprint per role holding all of that role's buffered messages, then
            /// empties the buffer. The return value of SendBluePrint is not checked, so the buffer
            /// is cleared whether or not each send succeeded.
            /// </summary>
            public void FlushAll()
            {
                foreach (var pair in messages)
                {
                    world.SendBluePrint(pair.Key,
                        DebugUniversalBlueprint.Construct(new GUIDebugDataHandler(pair.Value)));
                }
                // Cleared after the loop, because changing a Dictionary while enumerating it
                // throws InvalidOperationException.
                messages.Clear();
            }

            /// <summary>
            /// Sends and drops only the given role's buffer; a role with nothing buffered sends
            /// nothing and leaves the others untouched.
            /// </summary>
            public void Flush(BattleTopology.PlayerRole role)
            {
                List<IDataStruct>messagesForRole;
                if (messages.TryGetValue(role, out messagesForRole))
                {
                    world.SendBluePrint(role, DebugUniversalBlueprint.Construct(new GUIDebugDataHandler(messagesForRole)));
                    // Removed only after the blueprint is built from the list, so the sent handler
                    // holds the messages gathered so far.
                    messages.Remove(role); 
                }
            }
        }

        #region Interfaces

        // interfaces for ALL
        public interface IBattleScript
        {
            /// <summary>
            /// The player layout of the battle the script runs in.
            /// </summary>
            BattleTopology Topology { get; }
        }

        public interface IPVEBattleScript
        {
            /// <summary>
            /// Returns whether the command was accepted.
            /// </summary>
            bool SendCommand(PVEBattleScriptCommand cmd);
        }

        public interface IPVEBattleScriptExtension
        {
            /// <summary>
            /// Init hands the extension the script it can send commands back through; Send delivers
            /// script events to the extension.
            /// </summary>
            void Init(IPVEBattleScript pveBattleScript);
            void Send(PVEBattleScriptEvent evt);
        }

        public interface IGlobalProfiler
        {
            /// <summary>
            /// Accumulates elapsed time in milliseconds under a named section.
            /// </summary>
            void Inc(string section, double dTimeMs);
        }

        // interfaces for SERVER
        [Guid("3F8279AE-C33B-454E-BD1A-EC710E76FF39")]
        protected interface IStatusInfo : IDynamicData
        {
            /// <summary>
            /// Describes one applied status: its ids, display name, lifetime and stacking state.
            /// HasTags tests the status against a bit mask of tag flags. The Guid attribute fixes
            /// the value Type.GUID reports for this interface.
            /// </summary>
            ID<Algorithm> StatusId { get; }
            AlgorithmID AlgorithmId { get; }
            int SharedStatusId { get; }
            string Name { get; }
            DeltaTime LifeTime { get; }
            IStatusStackableState StackableState { get; }
            bool HasTags(uint flafs);
        }

        protected interface IStatusStackableState
        {
            /// <summary>
            /// Stack counts are bytes, so they range from 0 to 255; the Is* queries report the
            /// stacking rules and whether the stack is full or empty.
            /// </summary>
            byte MaxStackCount { get; }
            byte CurStackCount { get; }
            bool IsStackable();
            bool IsStackRefreshable();
            bool IsStackRemoveBy1();
            bool IsStackFull();
            bool IsStackEmpty();
        }

        protected interface IImpactHolder
        {
            /// <summary>
            /// IsContinuous and NeedTerminateStatus tell the owning status how the impact runs and
            /// whether it should end the status.
            /// </summary>
            bool IsContinuous { get; }
            bool NeedTerminateStatus { get; }

            void Restart();
            /// <summary>
            /// The flag tells the holder whether a new cycle may begin during this update.
            /// </summary>
            void Update(bool canStartNewCicle);
            void Finish();
            void ActualizeStack();
        }

        protected interface ILogicImpactOwner
        {
            /// <summary>
            /// Called back with the impact that has terminated, so the owner can react to it.
            /// </summary>
            void ImpactTerminated(LogicImpact impact);
        }

        protected interface ITrigger
        {
            /// <summary>
            /// Trigger lifecycle: Start returns whether the trigger began, Tick advances it, Cancel
            /// stops it, and IsDead reports it finished.
            /// </summary>
            ID<ITrigger> Id { get; }
            bool IsDead { get; }
            bool Start();
            void Tick();
            void Cancel();
        }

        protected interface IScenarioManager
        {
            /// <summary>
            /// Scenario triggers are switched on and off by their ids.
            /// </summary>
            void ActivateTrigger(ID<ScenarioTrigger> id);
            void DeactivateTrigger(ID<ScenarioTrigger> id);
        }

        protected interface IPVEScenarioManager : IScenarioManager
        {
            /// <summary>
            /// Raised with a string argument when a dialog ends.
            /// </summary>
            event Action<string> DialogEnded;
            void SendPVEEvent(PVEBattleScriptEvent evt);

            bool CastAbility(int slotId, UniversalTarget universalTarget);
            /// <summary>
            /// FreezeWorld and ResumeWorld take the same target object, pairing a resume with the
            /// freeze it ends.
            /// </summary>
            void FreezeWorld(Object target);
            void ResumeWorld(Object target);
        }

        protected interface IFogOfWar
        {
            /// <summary>
            /// Advanced once per call with the server world it reads from.
            /// </summary>
            void Tick(IServerWorld world);
        }

        protected interface IControllableHeroes
        {
            /// <summary>
            /// The hero currently controlled, available both as an object and as an entity id.
            /// </summary>
            IUnitImpl CurrentHero { get; }
            ID<IEntity> CurrentHeroId { get; }

            IEnumerable<IUnitImpl> Enumerate();
            /// <summary>
            /// Enumerate yields the units lazily; ListControllableUnits returns their ids as an
            /// array.
            /// </summary>
            ID<IEntity>[] ListControllableUnits();
        }

        protected interface ITrustedEntityExistenceComponent : IComponent<IEntityData>
        {
            /// <summary>
            /// Destruction is two-step: MarkForDestroy flags the entity and IsReadyToDestroy
            /// reports when it may actually be removed.
            /// </summary>
            bool IsReadyToDestroy { get; }

            void MarkForDestroy();
        }

        protected interface ITrustedStrategyComponent
        {
            /// <summary>
            /// OnNewTick runs with the server world; ProcessStep works on the general world and a
            /// command set.
            /// </summary>
            void OnNewTick(IServerWorld world);
            void ProcessStep(IWorld world, ICommandSet commandSet);
            void SetBaseStrategy(IStrategy strategy);
            /// <summary>
            /// Impact strategies are pushed keyed by the LogicImpact id that installs them, on top
            /// of the base strategy set by SetBaseStrategy.
            /// </summary>
            void PushImpactStrategy(IStrategy strategy, ID<LogicImpact> impactId);
            bool Paused { get; set; }
            bool Enabled { get; set; }
        }

        protected interface ITrustedSynchronizerComponent
        {
            /// <summary>
            /// forcedBroadcast asks for sending even when nothing is marked changed.
            /// </summary>
            void BroadcastUpdates(ITrustedSideTransport transport, bool forcedBroadcast);
            void ForgetPlayerHistory(BattleTopology.PlayerRole role);
            /// <summary>
            /// ForgetPlayerHistory drops what was tracked for one role; ClearChangedComponents
            /// resets the change marks.
            /// </summary>
            void ClearChangedComponents();
        }

        protected interface ITrustedLogicGeometry : ITrustedLogicInfoUpdate
        {
            /// <summary>
            /// Moves the geometry's origin and facing; SetContext supplies the algorithm context it
            /// works in.
            /// </summary>
            void UpdateOrigin(Vector center, Vector direction);
            void SetContext(FatAlgorithmContext context);
        }

        protected interface ITrustedLogicInfoCollector
        {
            /// <summary>
            /// Geometry is fetched by the owning logic info id in one of three shapes, and
            /// FreeLogicInfo releases an id.
            /// </summary>
            void FreeLogicInfo(ID<ILogicInfo> id);
            ITrustedRectLogicGeometry GetRectGeometry(ID<ILogicInfo> ownerId);
            ITrustedCircleLogicGeometry GetCircleGeometry(ID<ILogicInfo> ownerId);
            ITrustedCircleSectorLogicGeometry GetCircleSectorGeometry(ID<ILogicInfo> ownerId);
        }

        protected interface ITrustedLogicInformer : ITrustedLogicInfoCollector
        {
            /// <summary>
            /// Pushes the data the collector has gathered.
            /// </summary>
            void PushCollectedData();
        }

        protected interface ITrustedCommand : IDataStruct, ICommand
        {
            /// <summary>
            /// A command carried as a data structure that applies itself to the world controller
            /// and reports success.
            /// </summary>
            bool Apply(ITrustedWorldController world);
        }

        protected interface ITrustedLogicInfo : ILogicInfo
        {
            /// <summary>
            /// IsAlive and IsChanged report liveness and pending changes of a logic info entry.
            /// </summary>
            bool IsAlive { get; }
            bool IsChanged { get; }
        }

        protected interface ITrustedLogicInfoUpdate : ITrustedLogicInfo
        {
            /// <summary>
            /// ClearChanged resets the change mark; ReadyToDie marks the entry as ending.
            /// </summary>
            void ClearChanged();
            void ReadyToDie();
        }

        protected interface ITrustedRectLogicGeometry : ITrustedLogicGeometry
        {
            /// <summary>
            /// Rectangle geometry takes a Quad.
            /// </summary>
            void Update(Quad quad);
        }

        protected interface ITrustedCircleLogicGeometry : ITrustedLogicGeometry
        {
            /// <summary>
            /// Circle geometry takes a Circle.
            /// </summary>
            void Update(Circle circle);
        }

        protected interface ITrustedCircleSectorLogicGeometry : ITrustedLogicGeometry
        {
            /// <summary>
            /// Sector geometry takes a CircleSector.
            /// </summary>
            void Update(CircleSector sector);
        }

        protected interface IDebugTrigger : ITrigger
        {
            /// <summary>
            /// Debug triggers keep subscriptions per player role; each call reports success as a
            /// bool.
            /// </summary>
            bool SubscribePlayerRole(BattleTopology.PlayerRole role);
            bool UnsubscribePlayerRole(BattleTopology.PlayerRole role);
            bool ResetSubscription(BattleTopology.PlayerRole role);
        }

        protected interface ITrustedUnitParams : ITrustedRPGParams
        {
            /// <summary>
            /// Set up from RPG init data with a generation and team progress; the bool result
            /// reports success.
            /// </summary>
            bool Init(IInitRPGParams initData, int generation, int teamProgress);

            /// <summary>
            /// Each restriction is keyed by the LogicImpact id that imposes it; casting and
            /// attacking also carry the caster and an end time.
            /// </summary>
            void RestrictCasting(ID<LogicImpact> impactId, ID<IEntity> casterId, Time tillTime);
            void RestrictAttacking(ID<LogicImpact> impactId, ID<IEntity> casterId, Time tillTime);
            void RestrictSelfMoving(ID<LogicImpact> impactId, Time moveReadiness);
            void RestrictForceMoving(ID<LogicImpact> impactId);
            void RestrictAffects(ID<LogicImpact> impactId);
            void RestrictTargeting(ID<LogicImpact> impactId);
            void RestrictTakeDamage(ID<LogicImpact> impactId);
            void RestrictControl(ID<LogicImpact> impactId); /* Alias for affects + move */

            void Freeze(ID<LogicImpact> impactId);
            void Hide(ID<LogicImpact> impactId);

            void CatchLethalDamage(ID<LogicImpact> impactId);

            /// <summary>
            /// Plays an animation id on behalf of an impact and caster; isAttack marks it as an
            /// attack animation.
            /// </summary>
            void SetAnimation(ID<LogicImpact> impactId, ID<IEntity> casterId, byte animId, bool isAttack);

            void SetCasting(AbilityCastType castType, Time tillTime);

            /// <summary>
            /// The uint mask and the bush flag together describe the unit's visibility.
            /// </summary>
            void SetVisibilityState(uint mask, bool isInBush);
            void RestrictHideInBush(ID<LogicImpact> impactId);

            void Silence(ID<LogicImpact> impactId);
            void Blind(ID<LogicImpact> impactId);
            
            /// <summary>
            /// Keyed by the impact id like the other restrictions, with an end time and a flag for
            /// the visual.
            /// </summary>
            void ToTheSky(ID<LogicImpact> Id, Time tillTime, bool setVisual);
           
            /// <summary>
            /// The generation value given to Init.
            /// </summary>
            int UnitGeneration { get; }
        }

        protected interface ITrustedRPGParams
        {
            /// <summary>
            /// Base experience value tied to death.
            /// </summary>
            int BaseDeathExp { get; }
        }

        protected interface ITrustedUnitDefense
        {
            /// <summary>
            /// Takes physical and magical damage with their penetrations and returns an int; the
            /// out values report whether lethal damage was caught and the incoming physical and
            /// magical damage.
            /// </summary>
            int ApplyDamage(ID<IEntity> casterId, bool isAttack, float physicalDamage, float outcomingArmorPenetration, float magicalDamage, float outcomingMagicPenetration, out bool catchedLetalDamage, out float incomingPhysicalDamage, out float incomingMagicalDamage);
            int Heal(float delta, bool canReduce);
            int HealByStealingHP(float incomingPhysicalDamage, float incomingMagicalDamage);

            int ChangeHPRaw(int delta);         // Direct changing of HP. If unit goes to Dead, finishes him (nameRaw)
            /// <summary>
            /// Modifiers are keyed by LogicImpact id; isRelative selects a relative rather than
            /// absolute value.
            /// </summary>
            void SetMaxHealthModifier(ID<LogicImpact> impactId, float value, bool isRelative);
            void AddShield(ID<LogicImpact> impactId, float value);
            void SetHealthRegenerationModifier(ID<LogicImpact> impactId, float value, bool isRelative);
            void SetArmorModifier(ID<LogicImpact> impactId, float value, bool isRelative);
            void SetMagicResistanceModifier(ID<LogicImpact> impactId, float value, bool isRelative);

            /// <summary>
            /// Amplifier and reduction take DamageModifyData instead of a single float.
            /// </summary>
            void SetIncomingDamageAmplifier(ID<LogicImpact> impactId, DamageModifyData value, bool isRelative);
            void SetIncomingDamageReduction(ID<LogicImpact> impactId, DamageModifyData value, bool isRelative);

            void SetHealReduction(ID<LogicImpact> impactId, float value, bool isRelative);

            /// <summary>
            /// Life steal and spell vamp modifiers take no relative flag.
            /// </summary>
            void SetLifeStealModifier(ID<LogicImpact> impactId, float value);
            void SetSpellVampModifier(ID<LogicImpact> impactId, float value);

            /// <summary>
            /// Current derived defense values after modifiers.
            /// </summary>
            float HealthRegeneration { get; }
            float Armor { get; }
            float MagicResistance { get; }
            float LifeSteal { get; }
            float SpellVamp { get; }
            float Health { get; }
            float MaxHealth { get; }
            float Shield { get; }
        }

        protected interface ITrustedUnitAttack
        {
            /// <summary>
            /// Attack stat modifiers keyed by impact id; critical chance and damage take no
            /// relative flag.
            /// </summary>
            void SetAbilityPowerModifier(ID<LogicImpact> impactId, float value, bool isRelative);
            void SetAttackDamageModifier(ID<LogicImpact> impactId, float value, bool isRelative);
            void SetMagicPenetrationModifier(ID<LogicImpact> impactId, float value, bool isRelative);
            void SetArmorPenetrationModifier(ID<LogicImpact> impactId, float value, bool isRelative);
            void SetCriticalStrikeChanceModifier(ID<LogicImpact> impactId, float value);
            void SetCriticalStrikeDamageModifier(ID<LogicImpact> impactId, float value);

            void SetOutgoingDamageAmplifier(ID<LogicImpact> impactId, DamageModifyData value, bool isRelative);
            void SetOutgoingDamageReduction(ID<LogicImpact> impactId, DamageModifyData value, bool isRelative);

            /// <summary>
            /// Computes outgoing damage from a base amount against a target; isAttack separates
            /// attacks from abilities.
            /// </summary>
            float OutgoingPhysicalDamage(IUnit target, float baseDamage, bool isAttack);
            float OutgoingMagicalDamage(IUnit target, float baseDamage, bool isAttack);

            /// <summary>
            /// Current derived attack values.
            /// </summary>
            float AbilityPower { get; }
            float AttackDamage { get; }
            float MagicPenetration { get; }
            float ArmorPenetration { get; }
            float CriticalStrikeChance { get; }
            float CriticalStrikeDamage { get; }
        }

        protected interface ITrustedUnitAbility
        {
            // Ability section
            event NotifierDelegate CooldownReductionNotifier;

            /// <summary>
            /// Cooldown reduction modifier keyed by impact id.
            /// </summary>
            void SetCooldownReductionModifier(ID<LogicImpact> impactId, float value);

            float CooldownReduction { get; }
            /// <summary>
            /// Lock sets the lock state that IsLocked reports.
            /// </summary>
            bool IsLocked { get; }

            void Lock(bool locked);
        }

        protected interface ITrustedSpawnerController
        {
            // Summon section
            ID<IEntity> SpawnOwnerId { get; }
            /// <summary>
            /// The owner is available as an id and as a unit, with the summon's lifetime and
            /// disintegration time.
            /// </summary>
            IUnitImpl SpawnOwner { get; }
            DeltaTime TimeToLife { get; }
            Time TimeToDesintegrate { get; }
        }

        protected interface ITrustedAbilitySet
        {
            /// <summary>
            /// Starts passive abilities by their cooldowns.
            /// </summary>
            void AutostartPassiveByCooldown();

            /// <summary>
            /// Abilities are addressed by slot type plus slot type id.
            /// </summary>
            void StartAbility(AbilitySlotType slotType, int slotTypeId, Time time);
            void CompleteAbility(AbilitySlotType slotType, int slotTypeId);

            /// <summary>
            /// isPercent chooses whether reducement is a percentage or an absolute amount.
            /// </summary>
            void ReduceCooldown(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeId, float reducement, bool isPercent);
            void ReduceCooldownToZero(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeId);
            void ResetAbilityToGlobalCooldown(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeIds);
            void ResetAbilityToCooldown(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeIds, DeltaTime cooldown);

            /// <summary>
            /// Replaces one slot type id with another until tillTime; ResetSlotsReplacement undoes
            /// replacements.
            /// </summary>
            void ReplaceSlot(AbilitySlotType slotType, int fromSlotTypeId, int toSlotTypeId, Time tillTime);
            void ResetSlotsReplacement();
        }

        protected interface ITrustedUnit : ITrustedEntity
        {
            /// <summary>
            /// Server view of a unit that exposes its components; UnitUntrusted gives the IUnit
            /// view of the same unit.
            /// </summary>
            IUnit UnitUntrusted { get; } 

            ITrustedUnitParams TrustedUnitParams { get; }

            IUnitLogicSet LogicSet { get; }
            ITrustedUnitDefense TrustedUnitDefense { get; }
            ITrustedUnitSpeed TrustedUnitSpeed { get; }
            ITrustedUnitAttack TrustedUnitAttack { get; }
            ITrustedUnitAbility TrustedUnitAbility { get; }

            ITrustedSpawnerController TrustedSpawnerController { get; }

            ITrustedUnitTag TrustedUnitTag { get; }

            ITrustedAbilitySet TrustedAbilitySet { get; }

            ITrustedStrategyComponent TrustedStrategy { get; }

            /// <summary>
            /// Polymorph takes a description id, a death animation and whether abilities are
            /// locked; ClearPolymorhp removes it.
            /// </summary>
            void ApplyPolymorhp(short descriptionID, byte deathAnim, bool lockUseAbilities);
            void ClearPolymorhp();
        }

        protected interface ITrustedUnitParamsProvider
        {
            /// <summary>
            /// Enumerates the unit's parameters.
            /// </summary>
            IEnumerable<IUnitParameter> Parameters();
        }

        protected interface IRoot
        {
            /// <summary>
            /// Ability execution root: caster, targets, variables, constants, functions, runes and
            /// the function context.
            /// </summary>
            int AbilityId { get; }
            bool IsAttack { get; }

            IUnitProvider Caster { get; }
            IUniversalTargetProvider PrimalTarget { get; }
            IUnitProviderWrapper FunctionContextTarget { get; }

            IVariablesSet Variables { get; }
            IConstantsSet Constants { get; }
            IFunctionSet Functions { get; }
            IAbilityFunctionContext FunctionContext { get; }

            IActiveRunes Runes { get; }
        }

        protected interface IAbilityFunctionContext : FSL.IContext
        {
            /// <summary>
            /// Copies the function context bound to another fat algorithm context provider.
            /// </summary>
            IAbilityFunctionContext Clone(IFatAlgorithmContextProvider fatCtx);
        }

        protected interface IEvent
        {
            /// <summary>
            /// The event kind is exposed as TEventType.
            /// </summary>
            TEventType EventType { get; }
        }

        protected interface ICheatSuppurtClientDB
        {
            /// <summary>
            /// Gives cheats the set of heroes a role controls.
            /// </summary>
            ControllableHeroes GetPlayerRoleControlledHeroSet(BattleTopology.PlayerRole role);
        }

        protected interface IClientDB : ICheatSuppurtClientDB
        {
            /// <summary>
            /// Per-role connection state and the end time of that client's last tick.
            /// </summary>
            Time GetLastTickEnd(BattleTopology.PlayerRole clientRole);
            bool IsConnected(BattleTopology.PlayerRole clientRole);
        }

        [Guid("E0EF30A9-7B87-41F7-BB71-89BA6988D593")]
        protected interface IServerWorld : IDynamicData, IWorld,
                               IDSource<IEntity>, IDSource<ITrigger>, IDSource<Algorithm>, IDSource<IVisualObject>,
                               IServerWorldProvider, IWorldView
        {
            /// <summary>
            /// The world interface server logic works against, combining entity, trigger, algorithm
            /// and visual-object id sources with creation, lookup and messaging.
            /// </summary>
            BattleMonitor.IBattleServerMonitor BattleMonitor { get; }
            ResourcesUsageCollector ResourcesUsageCollector { get; }
            ITrustedLogicInfoCollector LogicInfoCollector { get; }

            /// <summary>
            /// Creates an effect object with owner, caster and lifetime; externalControlled marks
            /// it as driven from outside.
            /// </summary>
            FxObject CreateFxObject(string castByAbility, ResourceID effectId, ID<IEntity> ownerId, ID<IEntity> casterId, DeltaTime lifeTime, bool externalControlled);

            UIObject CreateUIObject(string castByAbility, ID<IEntity> ownerId, ID<IEntity> casterId, IUIActionData effectData, Time ttl, byte count, byte maxCount);

            IDispatchImpl CreateDispatchObject(IUnitImpl caster, string castByAbility, ResourceID effectId, Trajectory trajectory);

            void AddSpawner(IUnitSpawner spawner);
            /// <summary>
            /// Finds a registered spawner by spawn point id, typed as the requested spawner class.
            /// </summary>
            TSpawner FindSpawner<TSpawner>(ID<SpawnPointData> id) where TSpawner : class, IUnitSpawner;
            IEnumerable<TSpawner> Spawners<TSpawner>() where TSpawner : class, IUnitSpawner;
            /// <summary>
            /// One overload assigns a ready strategy; the other builds one from a type, template
            /// id, AI configuration and owning role.
            /// </summary>
            void SetStrategy(IUnitImpl unit, IStrategy strategy);
            void SetStrategy(StrategyType StrategyType, int strategyTemplateId, AiConfiguration aiConfig, BattleTopology.PlayerRole owner, IUnitImpl unit);

            IClientDB ClientDB { get; }
            EventManager EventManager { get; }
            ImmutableRulesTable ImmutableRules { get; }

            /// <summary>
            /// Returns whether the ability was added.
            /// </summary>
            bool AddAbility(Ability ability);
            void AddTDispatch(TDispatch dispatch);
            void AddFDispatch(FDispatch dispatch);

            void AddStatus(IUnitImpl owner, BaseStatus status);

            void AddTrigger(ITrigger trigger);

            /// <summary>
            /// Completes the abilities of a unit in one slot; done is passed as the completion
            /// result.
            /// </summary>
            bool CompleteAbilities(ID<IEntity> unitId, AbilitySlotType slotType, int slotTypeId, bool done);
            void EmitAbilitiesSignal(ID<IEntity> unitId, AbilitySlotType slotType, int slotTypeId, string signal);

            bool CompleteActiveAbilities(ID<IEntity> unitId);   // complete all active abilities deactivatable with AbilityActive.DeactivateOn(casterDeath)
            bool CompleteActiveAbilities(ID<IEntity> unitId, bool isAttack);   // complete all active abilities deactivatable with AbilityActive.DeactivateOn(casterDeath) only of mode isAttack

            /// <summary>
            /// The statistics store that statistic events are added to and queried from.
            /// </summary>
            Statistics.IBattleStatistics StatEvents { get; }

            IUnitRepository UnitRepository { get; }
            IObjectSelector<IUnitImpl> Selector { get; }
            IGeometryManagerInt<IUnitImpl> GeometryManager { get; }
            BaseCircleObjectSet<IUnitImpl> GeometrySelectorCore { get; }
            /// <summary>
            /// FindUnit and FindDispatch resolve entity ids to objects.
            /// </summary>
            IUnitImpl FindUnit(ID<IEntity> unitId);
            IDispatchImpl FindDispatch(ID<IEntity> dispatchId);

            /// <summary>
            /// Blueprint sending with or without a target role; both report a bool result.
            /// </summary>
            bool SendBluePrint(Shared.Battle.LogicMessages.BlueprintMessage blueprint);
            bool SendBluePrint(BattleTopology.PlayerRole role, Shared.Battle.LogicMessages.BlueprintMessage blueprint);
            /// <summary>
            /// Debug sender exposed by the world.
            /// </summary>
            Sender XDebug { get; }
        }

        [Guid("9BB379A4-0DD4-4E9F-B86A-7AB15F92A723")]
        protected interface IServerWorldProvider : IDynamicData
        {
            /// <summary>
            /// Lets dynamic data reach the server world.
            /// </summary>
            IServerWorld World { get; }
        }

        protected interface IConstantsSet
        {
            /// <summary>
            /// Try-style lookup: returns whether the constant exists and writes its value to val.
            /// </summary>
            bool GetValue(int id, out float val);
            ReadOnlyCollection<KeyValuePair<int, string>> GetIdByNameCollection();
            ConstantsSet Clone();
        }

        protected interface IForce
        {
            /// <summary>
            /// Returns the displacement the force causes over deltaTime at the given position.
            /// </summary>
            Vector Delta(IServerWorld world, DeltaTime deltaTime, Vector position);
        }

        protected interface IEvaluator
        {
            /// <summary>
            /// Evaluates on an array of FSL values and returns one value.
            /// </summary>
            FSL.IValue Evaluate(FSL.IValue[] args);
        }

        protected interface IDispatchRepository : IEntityRepository, IEntityEnumerator<IDispatchImpl>
        {
            /// <summary>
            /// OnAdded fires for new dispatches and OnBeforeRemove before one is removed.
            /// </summary>
            event Action<IDispatchImpl> OnAdded;
            event Action<IDispatchImpl> OnBeforeRemove;

            IEntityEnumerator<IDispatch> Interfaces { get; }
            /// <summary>
            /// Builds a dispatch from static data, dynamic data, trajectory, caster and the ability
            /// name.
            /// </summary>
            IDispatchImpl Construct(IDispatchDataProviderStatic staticData, DispatchDataDynamic dynamicData, Trajectory trajectory, IUnitImpl caster, string castByAbility);
        }

        [Guid("02B74D79-0618-428A-8FBC-B80A9711B378")]
        protected interface IFatAlgorithmContextProvider : IDynamicData
        {
            /// <summary>
            /// Exposes the fat algorithm context.
            /// </summary>
            FatAlgorithmContext DDataContext { get; }
        }

        protected interface IAlgorithmConstructor<TAction> where TAction : Action
        {
            /// <summary>
            /// Creates an action of type TAction for an algorithm id.
            /// </summary>
            TAction CreateAction(AlgorithmID actionId);
        }

        [Guid("E23E93C2-E8A2-4668-9614-C4F75474E44B")]
        protected interface ITrajectoryProvider : IDynamicData
        {
            /// <summary>
            /// Exposes the trajectory.
            /// </summary>
            Trajectory Trajectory { get; }
        }

        [Guid("D606E4C9-164D-4AAC-B6D1-169A2380E08E")]
        protected interface ITrajectoryDData : IDynamicData
        {
            /// <summary>
            /// Lifetime, start offset and the From and To targets shared by trajectory data.
            /// </summary>
            DeltaTime LifeTime { get; }
            DeltaTime StartOffset { get; }
            UniversalTarget From { get; }
            UniversalTarget To { get; }
        }

        [Guid("8476C38C-EBD4-4635-AF03-FBE8073B2C2D")]
        protected interface IFixedLifeTimeTrajectoryDData : IDynamicData, ITrajectoryDData
        {
            /// <summary>
            /// Fixed-lifetime trajectories add an ease curve.
            /// </summary>
            EaseCurve EaseCurve { get; }
        }

        [Guid("6BF25042-6E07-40D6-A3CD-D03180705C6D")]
        protected interface IMoveToTargetTrajectoryDData : IDynamicData, ITrajectoryDData
        {
            /// <summary>
            /// Move-to-target trajectories add distance limit, velocity and acceleration.
            /// </summary>
            float MaxDistance { get; }
            float Velocity { get; }
            float Acceleration { get; }
        }

        [Guid("58212FC5-BFBB-433A-B42C-D8C15921C060")]
        protected interface IPrimalTargetDData : IDynamicData
        {
            /// <summary>
            /// The primal target of an ability.
            /// </summary>
            UniversalTarget Target { get; }
        }

        [Guid("2C3D7A70-A60D-4CBC-AC34-684837A36FA5")]
        protected interface IAbilityDData : IDynamicData
        {
            /// <summary>
            /// Caster, primal target and slot addressing of an ability instance.
            /// </summary>
            IUnitProvider Caster { get; }

            IPrimalTargetDData PrimalTarget { get; }

            AbilitySlotType SlotType { get; }
            int SlotTypeId { get; }
            int AbilityId { get; }
        }

        protected interface IImpactInteractionTable
        {
            /// <summary>
            /// Parameters come second first, then first; callers must pass them in this order.
            /// </summary>
            InteractionRule Rule(ImpactType second, ImpactType first);
        }

        [Guid("81ED306A-1140-42DC-B436-F3AFF347464F")]
        protected interface IChangeHPDData : IDynamicData
        {
            /// <summary>
            /// HP change split into magical and physical amounts as ints.
            /// </summary>
            int Magical { get; }
            int Physical { get; }
        }

        [Guid("A5BC088E-58C4-4472-8C16-F126D6A161C8")]
        protected interface ILifeTimeProvider : IDynamicData
        {
            /// <summary>
            /// Start and End times with derived lifetime, time left, age and completion.
            /// </summary>
            Time Start { get; }
            Time End { get; }
            DeltaTime LifeTime { get; }
            DeltaTime TimeToEnd { get; }
            DeltaTime Age { get; }
            bool IsComplete { get; }
        }

        protected interface IDispatchImpl : IBaseDispatchImpl, IEntityImpl, ITrustedEntity, ITrustedDispatch
        {
            /// <summary>
            /// Dispatch data plus existence and synchronizer components.
            /// </summary>
            IDispatchData Data { get; }
            ITrustedEntityExistenceComponent Existence { get; }
            ITrustedSynchronizerComponent Synchronizer { get; }

            /// <summary>
            /// Serializes the dispatch's static data into a logic message.
            /// </summary>
            LogicMessage SerializeStaticData();
        }

        protected interface IDebugEventSupport
        {
            /// <summary>
            /// Debug trigger registration and per-role listener and DPS counter control.
            /// </summary>
            void AddDebugTrigger(ITrigger trigger);

            bool SubscribeListener(BattleTopology.PlayerRole role);
            bool UnsubscribeListener(BattleTopology.PlayerRole role);
            bool ResetDpsCounter(BattleTopology.PlayerRole role);
        }

        [Guid("6893E9FB-1303-4C59-8D78-4A08AF0111C7")]
        protected interface IDeltaTime : IDynamicData
        {
            /// <summary>
            /// Exposes a DeltaTime value.
            /// </summary>
            DeltaTime DeltaTime { get; }
        }

        #endregion
    }

}
