/*
 * Strategies for bot-controlled units on the trusted side. Each strategy builds a tree of engine
 * strategies on the first OnNewTick and remaps unit indices on later ticks. On every ProcessStep
 * the tree is ticked into a one-command queue, and that command becomes a MoveTo or TryCastAbility
 * push. The creep strategy patrols waypoints and breaks off to attack. The tower strategy attacks
 * without moving and also pushes UpdateAggroData whenever its target or nearby enemy creeps
 * change. The template strategy wires ability triggers and agro parameters from a template.
 * OnNewTick must run before ProcessStep, because the strategy tree only exists after the first
 * OnNewTick.
 */
using System;
using System.Collections.Generic;

using Geom2d;
using Shared;


namespace Shared.Battle
{
    public partial class Trusted
    {
  
        /// <summary>
        /// AI для контроля юнита ботом(вместо игрока).
        /// Только для засланного Trusted bot-a - для local bot-а будет свой класс.
        /// User - не путать с игроком, здесь имеется в виду главный персонаж, управляемый ботом.
        /// </summary>
        protected partial class AiTrusted : Ai
        {
            /// <summary>
            /// Minion bot: the root strategy is a patrol over a waypoint follower and an agro
            /// strategy that wraps an attack strategy. Attaching only logs when the unit is not a
            /// minion; it does not refuse the unit.
            /// </summary>
            protected class StrategyCreep : StrategyBaseBot
            {

                /// <summary>
                /// Active slot 0 is the basic shot. Its target selector geometry supplies both the
                /// attack range and the area radius used below.
                /// </summary>
                private const int SHOT_SLOT_ID = 0;

                /// <summary>
                /// Passed to both the waypoint strategy and the attack strategy, so both
                /// recalculate paths at the same interval.
                /// </summary>
                private const int recalcPathDelayMs = 1000;
                /// <summary>
                /// Given to the agro strategy's SetSelectTargetDelayTime, which sets how often it
                /// reconsiders its target.
                /// </summary>
                private const int selectTargetDelayTime = 250;
                /// <summary>
                /// Applied as collisionRadiusScale to both the waypoint mover and the attack mover.
                /// </summary>
                private const float CollisionRadiusScale = 2.0f; // множитель радиуса коллизии


                public StrategyCreep(Resources aiResources, BattleTopology.PlayerRole owner, IUnitImpl unitImpl)
                    : base(aiResources, owner, unitImpl)
                {
                }

                /// <summary>
                /// Only checks the unit class. On a mismatch it logs an error and returns normally,
                /// so the strategy is still attached.
                /// </summary>
                protected override void Attaching(IUnit unit)
                {
                    if (!unit.ClassType.Matches(UnitClassType.Minion, false))
                    {
                        global::Log.e("Attaching CreepAi to not a creep");
                    }
                }

                /// <summary>
                /// Called once by StrategyBaseBot.OnNewTick while no strategy exists yet. By then
                /// selfIndex already points at this unit in the given world, which is why world and
                /// state can be indexed with it here.
                /// </summary>
                protected override Ai.IEngineStrategy BuildStrategy(Ai.World world, Ai.StateWorld state, GameConstants gConstants)
                {
                    // The world unit is used for its waypoints. The live selfUnit is used below
                    // for ability slot data.
                    var self = world.GetUnit(selfIndex);
                    var slotInfo = selfUnit.AbilitySet.GetSlotInfo(AbilitySlotType.Active, SHOT_SLOT_ID);
                    var attackRange = slotInfo.TargetSelector.GeomData.AttackRange;

                    // solider
                    var wpData = new StrategyMoveTo.DataSource();
                    var mWpStrategy = new StrategyMoveByWayPoints(wpData, aiResources.aiStrategyContext);
                    // Waypoints are taken in their given order and are not looped (false),
                    // starting from index 0.
                    mWpStrategy.SetWayPoints(self.GetWayPoints(), false, 0);
                    mWpStrategy.SetWpSize(1.7f);
                    mWpStrategy.SetRecalcPathDelayMs(recalcPathDelayMs);
                    mWpStrategy.collisionRadiusScale = CollisionRadiusScale;

                    // - attack enemy
                    var attackUnitData = new StrategyMoveToUnit.DataSource();
                    var attackStrategy = new StrategyAttackUnit(attackUnitData, aiResources.aiStrategyContext);
                    attackStrategy.SetRecalcPathDelayMs(recalcPathDelayMs);
                    attackStrategy.SetAttackSlotId(SHOT_SLOT_ID);
                    // The follow range is half the attack range. For example, an attack range of 4
                    // gives a follow range of 2.
                    attackStrategy.SetFolowRange(attackRange * 0.5f);
                    attackStrategy.AttackRange = attackRange;
                    attackStrategy.collisionRadiusScale = CollisionRadiusScale;

                    // agro strategy - nested strategies builder
                    var agroData = new StrategyAgro.DataSource();
                    // The return point is fixed at the unit's position on the tick the strategy is
                    // built. It is not updated afterwards.
                    agroData.ReturnPoint = state.GetUnit(selfIndex).Position;
                    var agroStrategy = new StrategyAgro(attackStrategy, agroData, world);
                    // moveRange is the area radius minus the attack range, clamped at zero. For
                    // example, radius 6 and range 4 give 2; radius 3 and range 4 would give -1,
                    // which becomes 0.
                    var moveRange = Math.Max(0f, slotInfo.TargetSelector.GeomData.AreaOfTargetRadius - attackRange);
                    agroStrategy.SetMoveRange(moveRange);
                    agroStrategy.SetAgroRange(10000);
                    // Unlike the fixed agro range above, the range for receiving SOS calls follows
                    // the slot's area radius.
                    agroStrategy.SetReceiveSOSRange(slotInfo.TargetSelector.GeomData.AreaOfTargetRadius);
                    agroStrategy.SetAgroTime(5000);
                    agroStrategy.SetSelectTargetDelayTime(selectTargetDelayTime);
                    // Ally and self SOS priorities are 0, and keeping the current target weighs 2,
                    // the same as a hero target below.
                    agroStrategy.aliesSosPriority = 0;
                    agroStrategy.selfSosPriority = 0;
                    agroStrategy.curTargetPriority = 2;
                    // Sized UnitType.Other + 1 so that every enum value up to Other can index it.
                    // Entries not set here keep the C# default of 0. The resulting order is Hero
                    // 2, Tower 1, Creep 0.
                    agroStrategy.targetTypesPriorities = new int[(int)UnitType.Other + 1];
                    agroStrategy.targetTypesPriorities[(int)UnitType.Hero] = 2;
                    agroStrategy.targetTypesPriorities[(int)UnitType.Tower] = 1;
                    agroStrategy.targetTypesPriorities[(int)UnitType.Creep] = 0;
                    // A square table indexed by two UnitType values. Pairs not listed stay 0. The
                    // listed pairs rise from 3 to 7, with Creep/Creep highest.
                    agroStrategy.sosTypedPriorities = new int[(int)UnitType.Other + 1, (int)UnitType.Other + 1];
                    agroStrategy.sosTypedPriorities[(int)UnitType.Creep, (int)UnitType.Hero] = 3;
                    agroStrategy.sosTypedPriorities[(int)UnitType.Tower, (int)UnitType.Hero] = 4;
                    agroStrategy.sosTypedPriorities[(int)UnitType.Hero, (int)UnitType.Hero] = 5;
                    agroStrategy.sosTypedPriorities[(int)UnitType.Hero, (int)UnitType.Creep] = 6;
                    agroStrategy.sosTypedPriorities[(int)UnitType.Creep, (int)UnitType.Creep] = 7;

                    // The patrol is the root that StrategyBaseBot stores and ticks. It holds the
                    // agro strategy and the waypoint strategy built above.
                    Ai.StrategyPatrol patrolStrategy = new Ai.StrategyPatrol(agroStrategy, mWpStrategy);
                    return patrolStrategy;
                }

            }

            /// <summary>
            /// Стратегия бота башни.
            /// </summary>
            private class StrategyTowerBot : StrategyBaseBot
            {
            private const int CHANNELING_SLOT_ID = 1;

                private const int SHOT_SLOT_ID = 0;

                private const int selectTargetDelayTime = 250;

                /// <summary>
                /// Визульное значение дальности атаки башни слегка больше чем реальная.
                /// Юнит, который находится в этой зоне атаки, но за пределами фактической атаки, 
                /// считается как near_unit (см. nearUnits), у него синяя полоска здоровья.
                /// Значение синхронизированно со значением в TowerBaseViewHandler.cs
                /// INSERT KEYWORD HERE = 20132013
                /// </summary>
                public const float VISIBLE_ATTACK_RANGE_MULTIPLIER = 1.2f;

                /// <summary>
                /// The attack strategy receives this same data object. ProcessStep reads its
                /// TargetIndex to learn what the tower is shooting at.
                /// </summary>
                private Ai.StrategyMoveToUnit.DataSource attackData;
                private float attackRange;
                /// <summary>
                /// Set in BuildStrategy as attackRange times VISIBLE_ATTACK_RANGE_MULTIPLIER.
                /// </summary>
                private float nearRange; // Range to which the unit is close enough to rise the flag 'isClose'

                // view state data
                private ID<IEntity> mCurTargetId = ID<IEntity>.Invalid;
                /// <summary>
                /// nearUnits and possibleTargets are refilled on each ProcessStep. The two cache
                /// lists hold the sets from the last UpdateAggroData push. The pairs are exchanged
                /// with Swap rather than copied.
                /// </summary>
                private List<ID<IEntity>> nearUnits = new List<ID<IEntity>>();
                private List<ID<IEntity>> possibleTargets = new List<ID<IEntity>>();
                private List<ID<IEntity>> nearUnitsCache = new List<ID<IEntity>>();
                private List<ID<IEntity>> possibleTargetsCache = new List<ID<IEntity>>();

                public StrategyTowerBot(Resources aiResources, BattleTopology.PlayerRole owner, IUnitImpl unitImpl)
                    : base(aiResources, owner, unitImpl)
                {
                }

                protected override void Attaching(IUnit unit)
                {
                    // As with the creep bot, a non-tower unit only produces a log line and stays
                    // attached.
                    if (!unit.ClassType.Matches(UnitClassType.Tower, false))
                    {
                        global::Log.e("Attaching TowerAi to not a tower");
                    }
                }

                /// <summary>
                /// Tower variant: the agro strategy itself is the root, with no patrol or
                /// waypoints. Building it also fills attackRange, nearRange and attackData, which
                /// ProcessStep depends on.
                /// </summary>
                protected override Ai.IEngineStrategy BuildStrategy(Ai.World world, Ai.StateWorld state, GameConstants gConstants)
                {
                    var slotInfo = selfUnit.AbilitySet.GetSlotInfo(AbilitySlotType.Active, SHOT_SLOT_ID);
                    attackRange = slotInfo.TargetSelector.GeomData.AttackRange;
                    // For example, an attack range of 10 gives a near range of 12.
                    nearRange = attackRange * VISIBLE_ATTACK_RANGE_MULTIPLIER;

                    // attack unit
                    attackData = new Ai.StrategyMoveToUnit.DataSource();
                    var attackStrategy = new Ai.StrategyAttackUnit(attackData, aiResources.aiStrategyContext);
                    // The attack strategy is told not to move, so a target is only shot while in
                    // reach.
                    attackStrategy.SetCanMove(false);
                    attackStrategy.SetAttackSlotId(SHOT_SLOT_ID);
                    attackStrategy.AttackRange = attackRange;

                    // agro strategy - nested strategies builder
                    var agroData = new Ai.StrategyAgro.DataSource();
                    agroData.ReturnPoint = state.GetUnit(selfIndex).Position;
                    var agroStrategy = new Ai.StrategyAgro(attackStrategy, agroData, world);
                    // Agro and SOS ranges are both 10000, and the agro time is far larger than the
                    // creep's 5000. SetMaxInvalidTime is given 1.
                    agroStrategy.SetAgroRange(10000);
                    agroStrategy.SetReceiveSOSRange(10000);
                    agroStrategy.SetAgroTime(1000000);
                    agroStrategy.SetSelectTargetDelayTime(selectTargetDelayTime);
                    agroStrategy.SetMaxInvalidTime(1);
                    agroStrategy.aliesSosPriority = 0;
                    agroStrategy.selfSosPriority = 0;
                    // Keeping the current target weighs 6, above every per-type value set below
                    // except nothing; the highest type value is Tower at 5.
                    agroStrategy.curTargetPriority = 6;
                    // Creep subtypes are ranked Heavy 4, Other 3, Melee 2, Range 1. The array is
                    // sized CreepType.Other + 1, and any subtype not listed stays 0.
                    agroStrategy.creepTypesPriorities = new int[(int)CreepType.Other + 1];
                    agroStrategy.creepTypesPriorities[(int)CreepType.Heavy] = 4;
                    agroStrategy.creepTypesPriorities[(int)CreepType.Other] = 3;
                    agroStrategy.creepTypesPriorities[(int)CreepType.Melee] = 2;
                    agroStrategy.creepTypesPriorities[(int)CreepType.Range] = 1;
                    agroStrategy.targetTypesPriorities = new int[(int)UnitType.Other + 1];
                    agroStrategy.targetTypesPriorities[(int)UnitType.Tower] = 5;
                    agroStrategy.targetTypesPriorities[(int)UnitType.Hero] = 1;
                    agroStrategy.targetTypesPriorities[(int)UnitType.Creep] = 0;
                    agroStrategy.sosTypedPriorities = new int[(int)UnitType.Other + 1, (int)UnitType.Other + 1];
                    // Only the Creep/Creep SOS pair is set, at 8. Every other pair stays 0.
                    agroStrategy.sosTypedPriorities[(int)UnitType.Creep, (int)UnitType.Creep] = 8;

                    return agroStrategy;
                }

                /// <summary>
                /// Runs the base step first, which may push a move or cast command. It then works
                /// out the current target and the sets of enemy creeps near the tower and within
                /// reach. An UpdateAggroData is pushed only when something differs from the last
                /// pushed state.
                /// </summary>
                public override void ProcessStep(Common.IWorld world, Common.ICommandSet commandSet)
                {
                    base.ProcessStep(world, commandSet);
                    try
                    {
                        AiStateData stateData = aiResources.GetData();
                        bool noticed = false;

                        // Curr target
                        ID<IEntity> curTargetId = ID<IEntity>.Invalid;
                        // A negative TargetIndex means the attack strategy has no target, so
                        // curTargetId stays Invalid.
                        var targetIndex = attackData.TargetIndex;
                        if (targetIndex >= 0)
                            curTargetId = stateData.world.GetUnit(targetIndex).id;
                        // Any change of target marks the step as noticed, including losing the
                        // target (which becomes Invalid).
                        if (curTargetId != mCurTargetId)
                        {
                            mCurTargetId = curTargetId;
                            noticed = true;
                        }

                        // Near & Possible targets
                        nearUnits.Clear();
                        possibleTargets.Clear();
                        var self = stateData.world.GetUnit(selfIndex);
                        var selfState = stateData.state.GetUnit(selfIndex);
                        // unitsIndexByType holds the start index of each type's block, and the
                        // next type's entry ends it (exclusive). This loop therefore visits only
                        // the contiguous block of creeps.
                        int i32_unitsIndexByTypeStart = stateData.world.unitsIndexByType[(int)UnitType.Creep];
                        int i32_unitsIndexByTypeEnd = stateData.world.unitsIndexByType[(int)(UnitType.Creep + 1)];
                        for (int i32_unitIdx = i32_unitsIndexByTypeStart; i32_unitIdx < i32_unitsIndexByTypeEnd; ++i32_unitIdx)
                        {
                            var worldUnit = stateData.world.GetUnit(i32_unitIdx);
                            // Allied creeps are skipped, and so are dead ones below, so only
                            // living enemy creeps are classified.
                            if (worldUnit.IsInTeam(self))
                                continue;
                            var unitState = stateData.state.GetUnit(i32_unitIdx);
                            if (!unitState.IsAlive())
                                continue;
                            // The squared distance is compared with squared radii, which avoids a
                            // square root. Each radius adds the creep's size. Example: nearRange
                            // 12, attackRange 10, size 1 give thresholds 169 and 121. A creep at
                            // distance 12 has a squared distance of 144, so it becomes a near unit
                            // rather than a possible target.
                            float range = (unitState.Position - selfState.Position).Magnitude2();
                            float realRange = nearRange + worldUnit.states.size;
                            realRange *= realRange;
                            if (range <= realRange)
                            {
                                float possibleRange = attackRange + worldUnit.states.size;
                                possibleRange *= possibleRange;
                                // Within attack reach the creep is a possible target. Otherwise it
                                // is only near, which matches the visible-range band described
                                // above.
                                if (range <= possibleRange)
                                {
                                    possibleTargets.Add(worldUnit.id);
                                    // A membership check against the previous set flags creeps
                                    // newly entering a category. Contains is a linear scan of the
                                    // cache list.
                                    if (!possibleTargetsCache.Contains(worldUnit.id))
                                    {
                                        noticed = true;
                                    }
                                }
                                else
                                {
                                    nearUnits.Add(worldUnit.id);
                                    if (!nearUnitsCache.Contains(worldUnit.id))
                                    {
                                        noticed = true;
                                    }
                                }
                            }
                        }
                        // The per-id checks only detect additions. A count difference catches
                        // creeps that left a set; for example, a previous set of 3 and a current
                        // set of 2 sets noticed.
                        if (nearUnits.Count != nearUnitsCache.Count || possibleTargets.Count != possibleTargetsCache.Count)
                        {
                            noticed = true;
                        }
                        if (noticed)
                        {
                            // Сценарий одного тика
                            // 1. Вызов ProcessStep 
                            // 2. Формирование и заливка команд 
                            // 3. Проигрывание на сервере
                            // 4. Применение к merge   
                            //___________________________________________________________
                            // Так как у нас ProcessStep не вызывается на каждый тик (пауза в 250мс или 7 тиков),
                            // то к нашему ProcessStep на Trusted могут быть применены уже до 7 тиков.
                            // Нужно, чтобы наша команды была вызвана до с параметрами на уровень более
                            // старший тика, на котором был вызван ProcessStep.
                            // UpdateAggroData должна быть заполнена перед соответствующим тиком:
                            //  - source: ProcessStep
                            //  - target: trusted.Tick(server.TickStart.AddTicks(-7))
                            Swap(ref nearUnits, ref nearUnitsCache);
                            // After both swaps, the caches hold the sets computed in this step and
                            // become the baseline for the next comparison. The working lists get
                            // the old contents, which the next step clears.
                            Swap(ref possibleTargets, ref possibleTargetsCache);
                            // The push carries the tick start, attack range, both cached sets and
                            // the current target id for the controlled unit.
                            commandSet.Push(new ServerSideCommands.UpdateAggroData(mControlledUnit.Id, world.TickStart, attackRange, nearUnitsCache, possibleTargetsCache, mCurTargetId));
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Only the message is logged here, while the base step logs the full
                        // exception. Either way, the step ends without rethrowing.
                        global::Log.e(e.Message);
                    }
                }

                /// <summary>
                /// Resets the target id and the working lists when the unit dies. The base strategy
                /// tree is left as it is.
                /// </summary>
                public override void OnDie()
                {
                    mCurTargetId = ID<IEntity>.Invalid;
                    nearUnits.Clear();
                    possibleTargets.Clear();
                }

                /// <summary>
                /// Exchanges the two references. It is used to switch lists without copying their
                /// elements.
                /// </summary>
                private static void Swap<T>(ref T first, ref T second)
                {
                    T temp = first;
                    first = second;
                    second = temp;
                }
            }
            
            protected partial class StrategyTemplateBot : StrategyBaseBot
            {
                /// <summary>
                /// Turns each ability trigger in the template into an event strategy and adds it to
                /// one of three lists: the general strategy, the peace strategy or the attack
                /// strategy. applyedTriggers removes duplicates, so only the first trigger per
                /// summoner ability name, or per active slot, is used.
                /// </summary>
                private static void AddTriggers(AiTemplateDescData template, StrategyBase strategy, StrategyBase peaceStrategy, StrategyAttackUnit attackStrategy,
                    IUnit mControlledUnit, HashSet<string> applyedTriggers)
                {
                    foreach (var triggerData in template.abilityTriggers)
                    {
                        var slotId = triggerData.slotId;

                        IAbilitySlotInfo slotInfo;
                        // Summoner-power triggers use slotId -1 and slot 0 of the SummonersPower
                        // set. They apply only when the trigger's abilityName equals the ability
                        // in that slot. Duplicates are keyed by that name.
                        if (triggerData.slotType == AiTriggerAbilityData.SlotType.SummonersPower)
                        {
                            slotId = -1;
                            slotInfo = mControlledUnit.AbilitySet.GetSlotInfo(AbilitySlotType.SummonersPower, 0);
                            var name = StaticDataFactory.Instance.GetAbilityName(slotInfo.AbilityId);
                            if (!triggerData.abilityName.Equals(name))
                                continue;

                            //  проверим что триггер на такую способность уже добавлен в стратегию
                            if (applyedTriggers.Contains(name))
                                continue;
                            applyedTriggers.Add(name);
                        }
                        else
                        {
                            // Active triggers are keyed by slot, for example slot 2 gives
                            // "activeSlotAbility_2". A later trigger for the same slot is skipped
                            // even if its settings differ. The key is recorded before checking
                            // that the slot exists.
                            var triggerKey = "activeSlotAbility_" + slotId;
                            //  проверим что триггер на такой слот уже добавлен в стратегию
                            if (applyedTriggers.Contains(triggerKey))
                                continue;
                            applyedTriggers.Add(triggerKey);

                            slotInfo = mControlledUnit.AbilitySet.GetSlotInfo(AbilitySlotType.Active, slotId);
                        }

                        // Slots with no info or no target selector produce no strategy.
                        if (slotInfo == null || slotInfo.TargetSelector == null)
                            continue;

                        // The range comes from the trigger's maxRange unless maxRangeFromAbility
                        // is set, in which case it is the slot's attack range.
                        var maxRange = triggerData.maxRange;
                        if (triggerData.maxRangeFromAbility)
                            maxRange = slotInfo.TargetSelector.GeomData.AttackRange;

                        if (triggerData.targetType == AiTriggerAbilityData.TargetType.Self)
                        {
                            // Self-cast trigger: gated by an HP percentage predicate, with no
                            // distance predicate.
                            var abtilitStrategy = new StrategyAbilityToSelf(slotId);
                            abtilitStrategy.predicateHp = new PredicateUnitHp(triggerData.minHpPercent, triggerData.maxHpPercent);
                            abtilitStrategy.SetOffsetTime(triggerData.offsetTime);
                            abtilitStrategy.SetExtraCooldown(triggerData.extraCooldown);
                            // Peace triggers go to peaceStrategy. Fight triggers go to
                            // attackStrategy, and only when it exists. Any other fight type goes
                            // to the general strategy.
                            if (triggerData.fightType == AiTriggerAbilityData.FightType.Peace)
                                peaceStrategy.eventStrategies.Add(abtilitStrategy);
                            else if (triggerData.fightType == AiTriggerAbilityData.FightType.Fight)
                            {
                                if (attackStrategy != null)
                                    attackStrategy.eventStrategies.Add(abtilitStrategy);
                            }
                            else
                                strategy.eventStrategies.Add(abtilitStrategy);
                        }
                        else if (triggerData.targetType == AiTriggerAbilityData.TargetType.Any)
                        {
                            // Area trigger: HP and distance predicates plus a required
                            // targetsCount, then the same peace/fight/general routing as the self
                            // trigger.
                            var abtilitStrategy = new StrategyAbilityTargetsInRange(slotId);
                            abtilitStrategy.predicateHp = new PredicateUnitHp(triggerData.minHpPercent, triggerData.maxHpPercent);
                            abtilitStrategy.predicateDist = new PredicateUnitDistance(triggerData.minRange, maxRange);
                            abtilitStrategy.targetsCount = triggerData.targetsCount;
                            abtilitStrategy.SetOffsetTime(triggerData.offsetTime);
                            abtilitStrategy.SetExtraCooldown(triggerData.extraCooldown);
                            if (triggerData.fightType == AiTriggerAbilityData.FightType.Peace)
                                peaceStrategy.eventStrategies.Add(abtilitStrategy);
                            else if (triggerData.fightType == AiTriggerAbilityData.FightType.Fight)
                            {
                                if (attackStrategy != null)
                                    attackStrategy.eventStrategies.Add(abtilitStrategy);
                            }
                            else
                                strategy.eventStrategies.Add(abtilitStrategy);
                        }
                        else if (attackStrategy != null && triggerData.targetType == AiTriggerAbilityData.TargetType.CurrentTarget)
                        {
                            // Shares attackStrategy.data, so the cast aims at whatever the attack
                            // strategy is currently targeting. It is always added to the attack
                            // strategy, and only built when one exists.
                            var abilityStrategy = new StrategyAbilityToTarget(slotId, attackStrategy.data);
                            abilityStrategy.predicateHp = new PredicateUnitHp(triggerData.minHpPercent, triggerData.maxHpPercent);
                            abilityStrategy.predicateDist = new PredicateUnitDistance(triggerData.minRange, maxRange);
                            abilityStrategy.SetOffsetTime(triggerData.offsetTime);
                            abilityStrategy.SetExtraCooldown(triggerData.extraCooldown);
                            attackStrategy.eventStrategies.Add(abilityStrategy);
                        }
                    }
                }

                /// <summary>
                /// A move strategy whose destination starts at the unit's current position. The
                /// data object is handed back through out so the caller can change the destination
                /// later.
                /// </summary>
                private StrategyMoveTo BuildMoveToStrategy(int selfIndex, StateWorld state, out StrategyMoveTo.DataSource data)
                {
                    data = new StrategyMoveTo.DataSource();
                    data.Destination = state.GetUnit(selfIndex).Position;
                    var strategy = new StrategyMoveTo(data, aiResources.aiStrategyContext);
                    strategy.SetRecalcPathDelayMs(recalcPathDelayMs);

                    return strategy;
                }

                /// <summary>
                /// Builds a waypoint follower that starts from the waypoint nearest the unit. For
                /// example, with 4 waypoints and the nearest at index 2, the order becomes w2, w3,
                /// w0, w1.
                /// </summary>
                private StrategyMoveByWayPoints BuildWpStrategy(Unit self, StateUnit selfState, out StrategyMoveTo.DataSource wpData)
                {
                    wpData = new StrategyMoveTo.DataSource();
                    var waypoints = self.GetWayPoints();
                    // A null or empty waypoint list skips the search and is passed on unchanged.
                    if (waypoints != null && waypoints.Length > 0)
                    {
                        int closestWpIndex = 0;
                        float minDist = float.MaxValue;
                        for (int i = 0; i < waypoints.Length; ++i)
                        {
                            // Squared distances are compared. Because the comparison is strict, a
                            // tie keeps the earlier waypoint.
                            float dist = (waypoints[i] - selfState.Position).Magnitude2();
                            if (dist < minDist)
                            {
                                minDist = dist;
                                closestWpIndex = i;
                            }
                        }
                        // When index 0 is already nearest, no rotation is needed.
                        if (closestWpIndex > 0)
                        {
                            // The rotated order is built in a new array rather than written into
                            // the array that GetWayPoints returned.
                            Vector2D[] sortedWps = new Vector2D[waypoints.Length];
                            Array.Copy(waypoints, closestWpIndex, sortedWps, 0, waypoints.Length - closestWpIndex);
                            Array.Copy(waypoints, 0, sortedWps, waypoints.Length - closestWpIndex, closestWpIndex);
                            waypoints = sortedWps;
                        }
                    }

                    var strategy = new StrategyMoveByWayPoints(wpData, aiResources.aiStrategyContext);
                    // Start index 0 is now the nearest waypoint. Looping follows the template.
                    strategy.SetWayPoints(waypoints, template.loopedWp, 0);
                    strategy.SetRecalcPathDelayMs(recalcPathDelayMs);
                    return strategy;
                }

                /// <summary>
                /// Checks that the template's attack slot is one of the unit's Active slots and has
                /// target geometry, throwing if not. It then configures the nested attack strategy
                /// and the agro parameters from the template.
                /// </summary>
                private void FillAgroStrategy(StrategyAgro strategy, IUnit mControlledUnit)
                {
                    var attackSlotIds = mControlledUnit.AbilitySet.GetSlotTypeIds(AbilitySlotType.Active);
                    var attackSlotsCount = attackSlotIds.Length;
                    bool rightSlotFound = false;
                    for (int i = 0; i < attackSlotsCount; ++i)
                    {
                        if (attackSlotIds[i] == template.atttackSlotId)
                        {
                            rightSlotFound = true;
                            break;
                        }
                    }
                    // The exception message includes the requested slot id and the number of
                    // active slots, for example "Wrong attack slot id: 3, active slots: 2".
                    if (rightSlotFound == false)
                        throw new Exception("Wrong attack slot id: " + template.atttackSlotId + ", active slots: " + attackSlotsCount);

                    var attackSlotInfo = mControlledUnit.AbilitySet.GetSlotInfo(AbilitySlotType.Active, template.atttackSlotId);
                    if (attackSlotInfo.TargetSelector == null || attackSlotInfo.TargetSelector.GeomData == null)
                        throw new Exception("Wrong unit for template: no TargetSelector or TargetSelector.GeomData");
                    var attackRange = attackSlotInfo.TargetSelector.GeomData.AttackRange;

                    strategy.attackUnitStrategy.SetRecalcPathDelayMs(recalcPathDelayMs);
                    strategy.attackUnitStrategy.SetAttackSlotId(template.atttackSlotId);
                    // Unlike the creep bot, which uses half, the follow range here equals the full
                    // attack range.
                    strategy.attackUnitStrategy.SetFolowRange(attackRange);
                    strategy.attackUnitStrategy.AttackRange = attackRange;

                    strategy.SetAgroRange(template.agroRange);
                    strategy.SetAgroRangeBase(template.agroRangeBase);
                    strategy.SetMoveRange(template.moveRange);
                    strategy.SetAgroTime(template.agroTime);
                    strategy.SetAgroDpsDelay(template.agroDpsDelay);
                    strategy.SetReceiveSOSRange(template.receiveSOSRange);
                    // Target selection delay is fixed at 250, matching the constants in the creep
                    // and tower bots.
                    strategy.SetSelectTargetDelayTime(250);

                    // Target priorities are copied only when the template enables them. Otherwise
                    // the agro strategy keeps its existing values.
                    if (template.useTargetPriorities)
                    {
                        strategy.curTargetPriority = template.targetPriorities.curTargetPriority;
                        strategy.selfAgroPriority = template.targetPriorities.selfAgroPriority;
                        strategy.baseAgroPriority = template.targetPriorities.baseAgroPriority;
                        strategy.selfSosPriority = template.targetPriorities.selfSosPriority;
                        strategy.aliesSosPriority = template.targetPriorities.aliesSosPriority;
                        strategy.aliesSosHpLevel = template.targetPriorities.aliesSosHpLevel;
                        strategy.patronSosPriority = template.targetPriorities.patronSosPriority;
                        strategy.patronSosHpLevel = template.targetPriorities.patronSosHpLevel;
                        strategy.minAgroLevel = template.targetPriorities.minAgroLevel;
                        strategy.minAgroLevelFight = template.targetPriorities.minAgroLevelFight;
                    }
                }
            }
        
            /// <summary>
            /// Common lifecycle for every bot. OnNewTick builds the strategy tree once, then remaps
            /// indices on later ticks. ProcessStep ticks the tree into a one-command queue and
            /// turns that command into a network command.
            /// </summary>
            protected abstract class StrategyBaseBot : Common.IStrategy
            {
                /// <summary>
                /// Инкапсуляция противоречий старого Ai-интерфейса.
                /// Все команды трусту в трусте идут через эту коллекцию!! ...а ты думал?
                /// </summary>
                protected class SingleCommandQueue : Common.Ai.CommandQueue
                {
                    public SingleCommandQueue() : base(1)
                    {
                    }

                    /// <summary>
                    /// Pushes at most one command per call, in priority order: move first, then
                    /// active ability, then summoner power. Only element 0 of each queued array is
                    /// read.
                    /// </summary>
                    public void Execute(Common.IWorld world, Common.ICommandSet commandSet,
                      IUnit mControlledUnit, AiStateData stateData)
                    {
                        if (mCommandsCount > 0)
                        {
                            // The move's duration in milliseconds becomes a time span beginning at
                            // the current tick start.
                            TimeSpan timeSpan = new TimeSpan(world.TickStart,
                              DeltaTime.FromMiliseconds(moveCommands[0].GetDuration()));
                            Common.Ai.Vector2D delta = moveCommands[0].delta;
                            commandSet.Push(new Common.UntrustedSideCommands.MoveTo(mControlledUnit.Id,
                              timeSpan, new Vector(delta.x, delta.y)));
                        }
                        else if (aCommandsCount > 0)
                        {
                            // The queued slot index selects the Active slot. The slot's AbilityId
                            // is sent with the cast.
                            int slotIndex = abilityCommands[0].slotIndex;
                            IAbilitySlotInfo slotInfo = mControlledUnit.AbilitySet.GetSlotInfo(
                              AbilitySlotType.Active, slotIndex);
                            UniversalTarget target = BuildTarget(
                              abilityCommands[0].target, slotInfo, stateData.world, mControlledUnit);
                            commandSet.Push(new Common.UntrustedSideCommands.TryCastAbility(mControlledUnit.Id,
                              world.TickStart, AbilitySlotType.Active, slotIndex, target, slotInfo.AbilityId));
                        }
                        else if (spCommandsCount > 0)
                        {
                            // Summoner power always uses slot 0 of that slot type.
                            IAbilitySlotInfo slotInfo = mControlledUnit.AbilitySet.GetSlotInfo(
                              AbilitySlotType.SummonersPower, 0);
                            UniversalTarget target = BuildTarget(
                              summonersPowerCommands[0].target, slotInfo, stateData.world, mControlledUnit);
                            commandSet.Push(new Common.UntrustedSideCommands.TryCastAbility(mControlledUnit.Id,
                              world.TickStart, AbilitySlotType.SummonersPower, 0, target, slotInfo.AbilityId));
                        }
                    }

                    /// <summary>
                    /// Converts the target point to an offset from the controlled unit's live
                    /// position. The target index becomes an entity id, or Invalid when negative.
                    /// The slot's area-of-effect type then decides between an entity, a direction,
                    /// a direction with offset, or a position.
                    /// </summary>
                    private UniversalTarget BuildTarget(AbilityTarget abilityTarget, IAbilitySlotInfo slotInfo,
                      World world, IUnit mControlledUnit)
                    {
                        Vector localPosition = new Vector(abilityTarget.targetPoint.x, abilityTarget.targetPoint.y) -
                          mControlledUnit.Position;
                        ID<IEntity> startEntity = ID<IEntity>.Invalid;
                        if (abilityTarget.targetIndex >= 0)
                            startEntity = world.GetUnit(abilityTarget.targetIndex).id;
                        ITargetSelectorData targetSelector = slotInfo.TargetSelector;
                        AreaOfEffectType areaOfEffectType = targetSelector.GeomData.AreaOfEffectType;
                        switch (areaOfEffectType)
                        {
                          case AreaOfEffectType.SingleTarget:
                            // May return an Invalid entity when the command carried no target
                            // index.
                            return UniversalTarget.CreateEntity(startEntity);
                          case AreaOfEffectType.Direction:
                            return CreateEntityDirection(mControlledUnit.Id, localPosition);
                          case AreaOfEffectType.DirectionAOE:
                            return CreateEntityDirection(mControlledUnit.Id, localPosition);
                          case AreaOfEffectType.DirectionAOEDynamicOffset:
                            return CreateEntityDirectionOffset(mControlledUnit.Id, localPosition);
                          case AreaOfEffectType.CircleSectorAOE:
                            return CreateEntityDirection(mControlledUnit.Id, localPosition);
                          case AreaOfEffectType.CircleSectorAOEDynamicOffset:
                            return CreateEntityDirectionOffset(mControlledUnit.Id, localPosition);
                          case AreaOfEffectType.CircleAOE:
                            // Adding the offset back gives the original target point as an
                            // absolute position.
                            return UniversalTarget.CreatePosition(mControlledUnit.Position + localPosition);
                          case AreaOfEffectType.WallAOE:
                            return CreateEntityDirectionOffset(mControlledUnit.Id, localPosition);
                        }

                        // Area types not listed in the switch use the entity when an index is
                        // present, and the position otherwise.
                        if (abilityTarget.targetIndex >= 0)
                            return UniversalTarget.CreateEntity(startEntity);
                        return UniversalTarget.CreatePosition(mControlledUnit.Position + localPosition);
                      }

                    public UniversalTarget CreateEntityDirection(
                      ID<IEntity> casterId, Vector localPosition)
                    {
                        // An offset shorter than about 0.0032 (squared length under 1e-5) is
                        // replaced with a tiny +x vector, so the direction is never zero.
                        if (localPosition.Magnitude2() < 1e-5f)
                        {
                            localPosition = new Vector(0.001f, 0);
                        }
                        return UniversalTarget.CreateEntityDirection(casterId, localPosition);
                    }

                    public UniversalTarget CreateEntityDirectionOffset(
                      ID<IEntity> casterId, Vector localPosition)
                    {
                        if (localPosition.Magnitude2() < 1e-5f)
                        {
                            localPosition = new Vector(0.001f, 0);
                        }
                        // The direction and the distance are passed separately. For example, an
                        // offset of (3, 4) becomes the direction (0.6, 0.8) with distance 5.
                        return UniversalTarget.CreateEntityDirectionOffset(
                          casterId, localPosition.Normalized(), localPosition.Magnitude());
                    }
                }

                /// <summary>
                /// Ручка доступа к данным ai, например мировых координат, индексов юнитов в мире...
                /// </summary>
                protected readonly Resources aiResources;

                /// <summary>
                /// The live unit, used for its id and ability slots. selfIndex is its position in
                /// the current AI world and is refreshed every tick.
                /// </summary>
                protected readonly IUnit selfUnit;
                protected int selfIndex;

                /// <summary>
                /// Cleared and refilled on each ProcessStep.
                /// </summary>
                private readonly SingleCommandQueue cmdQueue = new SingleCommandQueue();

                /// <summary>
                /// Null until the first OnNewTick. That call fixes which tree the unit keeps from
                /// then on.
                /// </summary>
                private IEngineStrategy strategy;
                /// <summary>
                /// The world from the previous tick. Together with lastTime it lets the actualizer
                /// map old indices into the new world.
                /// </summary>
                private Common.Ai.World wolrdOld;
                private int lastTime; // time of world input data actualization

                protected abstract IEngineStrategy BuildStrategy(Ai.World world, Ai.StateWorld state, GameConstants gConstants);

                public StrategyBaseBot(Resources aiResources, BattleTopology.PlayerRole owner, IUnitImpl unitImpl) : base(owner)
                {
                    this.aiResources = aiResources;
                    this.selfUnit = unitImpl;
                }

                /// <summary>
                /// Debug drawing: the nav mesh, the unit as a filled green circle of radius 1 with
                /// a small outline, and every living creep. Creeps are green for allies and red for
                /// enemies, drawn at their size and visibility radius and labelled with their id.
                /// </summary>
                private void Vizualize(Ai.World world, Ai.StateWorld stateWorld, int selfIndex)
                {
                    var vizualizer = Ai.GetVizualizer();
                    vizualizer.Reset();
                    var drawer = vizualizer.GetSceneDrawer();

                    drawer.ClearScene();
                    var self = world.GetUnit(selfIndex);
                    drawer.DrawNavMesh(0, self.map, true);
                    var selfState = stateWorld.GetUnit(selfIndex);
                    drawer.DrawCircle(0, selfState.Position, 1.0f, VisualizerDrawer.Color.Green, true);
                    drawer.DrawCircle(0, selfState.Position, 0.02f, VisualizerDrawer.Color.Green, false);

                    for (int i = 0; i < world.GetUnitsCount(); ++i)
                    {
                        var worldUnit = world.GetUnit(i);
                        var unitState = stateWorld.GetUnit(i);
                        if (!unitState.IsAlive())
                            continue;
                        if (worldUnit.unitType == UnitType.Creep)
                        {
                            drawer.DrawCircle(0, unitState.Position, worldUnit.states.size,
                              worldUnit.IsInTeam(self) ? VisualizerDrawer.Color.Green : VisualizerDrawer.Color.Red, false);
                            drawer.DrawCircle(0, unitState.Position, worldUnit.states.visibilityRadius,
                              worldUnit.IsInTeam(self) ? VisualizerDrawer.Color.Green : VisualizerDrawer.Color.Red, true);
                            drawer.DrawText(0, unitState.Position, worldUnit.id.ToString(), -1.0f, VisualizerDrawer.Color.Black);
                        }
                    }
                    vizualizer.Redraw();
                }

                /// <summary>
                /// On the first call, looks up this unit's index by id, builds the strategy and
                /// assigns it to the AI world unit. On later calls, it remaps selfIndex and the
                /// strategy's own indices from the previous world to the current one. The
                /// strategy's OnNewTick then runs with the fresh index.
                /// </summary>
                public override void OnNewTick(IWorld world)
                {
                    AiStateData stateData = aiResources.GetData();
                    if (strategy == null)
                    {
                        selfIndex = stateData.world.GetUnitIndexById(selfUnit.Id);
                        Ai.Unit self = stateData.world.GetUnit(selfIndex);
                        strategy = BuildStrategy(stateData.world, stateData.state, aiResources.gConstants);
                        self.strategy = strategy;
                    }
                    else
                    {
                        var actualizer = aiResources.GetActualizer(lastTime, wolrdOld, stateData.world);
                        selfIndex = actualizer.ActualizeIndex(selfIndex);
                        strategy.Actualize(actualizer);
                    }
                    // Stored after actualizing, so the next tick maps from this world and time.
                    wolrdOld = stateData.world;
                    lastTime = stateData.state.time;

                    strategy.OnNewTick(selfIndex, stateData.world, stateData.state);
                }

                public override void ProcessStep(Common.IWorld world, Common.ICommandSet commandSet)
                {
                    try
                    {
                        AiStateData stateData = aiResources.GetData();
                        cmdQueue.Clear();
                        // The tick span length in milliseconds is passed as the step duration.
                        // Commands gathered in the queue are then pushed by Execute.
                        strategy.Tick(cmdQueue, selfIndex, stateData.world, stateData.state, world.TickSpan.Length.MilliSeconds);
                        cmdQueue.Execute(world, commandSet, selfUnit, stateData);
                    }
                    catch (System.Exception exc)
                    {
                        // Any exception is logged with its full text and not rethrown.
                        global::Log.e(exc.ToString());
                    }
                }
            }

            //  данные состояния одного расчетного тика ИИ
            protected class AiStateData
            {
                /// <summary>
                /// World, state and idMap for one calculation tick. The same instance is read by
                /// OnNewTick, ProcessStep and the tower's aggro tracking.
                /// </summary>
                public readonly Ai.World world;
                public readonly Ai.StateWorld state;
                public readonly Dictionary<ID<IEntity>, int> idMap;

                public AiStateData(Ai.World world, Ai.StateWorld state, Dictionary<ID<IEntity>, int> idMap)
                {
                    this.world = world;
                    this.state = state;
                    this.idMap = idMap;
                }
            }

            protected partial class WorldStateBuilder
            {
                /// <summary>
                /// For example, 250 ms multiplied by this scale gives 0.25 s.
                /// </summary>
                private const float timeScale = 0.001f; // поскольку bm и ai работают с разными еденицами измерения - мс и с, получим разные скорости и углы, нужен  scale

                private readonly Ai.Team[] teams;
                private readonly List<UnitInfo>[] unitsInfosList;
                private readonly Resources aiResources;
                private readonly MissionConstants missionConstants;
                private readonly ServerOnlyData serverOnlyData;
                private readonly bool isSharedTransport;
                private AiStateData stateData;

                private int[] indexesMap;

                private int lastTime; // время последнего обсчета
            }
        }
    }
}
