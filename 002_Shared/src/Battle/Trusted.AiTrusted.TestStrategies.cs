/*
 * Drives one hero's battle AI. On each tick it picks a phase (Fight, Shelter, Healing or
 * ForesterFight) from team state and numeric fear estimates, then gives control to one
 * sub-strategy: lane movement, tactical fight, forester or move-to. Tick first calls
 * UpdateActualPhase, which posts exactly one phase through AddPhase, and then acts on lastPhase.
 * OnNewTick elects the team's forester through the shared pvpContext by a fixed hero-description
 * priority. Fear values and the timers nextRecalcFearTime and nextForesterCheck persist between
 * ticks, so estimates are refreshed only periodically. TestStrategySmart follows the same flow but
 * lets Healing and Shelter take effect only when a death-distance estimate from
 * StrategyTacticalFightSmart is small enough.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        protected partial class AiTrusted : Common.Ai
        {
            protected partial class TestStrategy : IEngineStrategy
            {
                /// <summary>
                /// Builds four sub-strategies. The three movers each get their own
                /// StrategyMoveTo.DataSource, so each keeps its own destination, and each gets a
                /// path-recalculation delay of 1000. The priority table built at the end feeds the
                /// forester election in OnNewTick.
                /// </summary>
                public TestStrategy(int selfIndex, World world, StateWorld state, GameConstants gameConstants, AiStrategyContext aiStrategyContext, AiConfiguration config)
                {
                    this.config = config;
                    this.aiStrategyContext = aiStrategyContext;
                    StrategyMoveTo.DataSource moveByPvpLineDataSource = new StrategyMoveTo.DataSource();
                    moveByPvpLine = new StrategyMoveByPvpLine(selfIndex, world, state, moveByPvpLineDataSource, aiStrategyContext);
                    moveByPvpLine.SetRecalcPathDelayMs(1000);
                    tacticalFight = new StrategyTacticalFight(aiStrategyContext, config);
                    StrategyMoveTo.DataSource foresterDataSource = new StrategyMoveTo.DataSource();
                    foresterStrategy = new StrategyForester(selfIndex, world, state, foresterDataSource, aiStrategyContext, config);
                    foresterStrategy.SetRecalcPathDelayMs(1000);
                    StrategyMoveTo.DataSource dataSource = new StrategyMoveTo.DataSource();
                    moveStrategy = new StrategyMoveTo(dataSource, aiStrategyContext);
                    moveStrategy.SetRecalcPathDelayMs(1000);
                    // Within this class, poolManager is used only by GetInPointFear, which takes a
                    // copy from it and clears it on every call.
                    poolManager = new PoolManager(2);

                    // A higher value wins the forester role: Demolisher (5) outranks Tinker (4),
                    // and so on down to Ursa (0).
                    foresterPriorities = new Dictionary<UnitDesc, int>();
                    foresterPriorities.Add(UnitDesc.Ursa, 0);
                    foresterPriorities.Add(UnitDesc.Witch, 1);
                    foresterPriorities.Add(UnitDesc.Priest, 2);
                    foresterPriorities.Add(UnitDesc.Rogue, 3);
                    foresterPriorities.Add(UnitDesc.Tinker, 4);
                    foresterPriorities.Add(UnitDesc.Demolisher, 5);
                }

                /// <summary>
                /// Forwards the actualizer to all four sub-strategies created in the constructor.
                /// </summary>
                public virtual void Actualize(Actualizer actualizer)
                {
                    moveByPvpLine.Actualize(actualizer);
                    tacticalFight.Actualize(actualizer);
                    foresterStrategy.Actualize(actualizer);
                    moveStrategy.Actualize(actualizer);
                }

                /// <summary>
                /// Elects the forester through the team-wide pvpContext. If no forester is set
                /// (index below 0), this hero claims the role. Otherwise it takes over only with a
                /// strictly higher priority. Example: a Tinker (4) replaces a Priest (2), while a
                /// second Priest leaves the current one in place.
                /// </summary>
                public virtual void OnNewTick(int selfIndex, World world, StateWorld state)
                {
                    tacticalFight.OnNewTick(selfIndex, world, state);
                    Unit self = world.GetUnit(selfIndex);
                    int foresterIndex = foresterStrategy.aiStrategyContext.pvpContext.GetForesteIndex(self.team);
                    if (foresterIndex >= 0)
                    {
                        int currentPriority, foresterPriority;
                        // A description missing from the table leaves the out value at 0, so an
                        // unlisted hero ranks the same as Ursa.
                        foresterPriorities.TryGetValue(self.description, out currentPriority);

                        Unit forester = world.GetUnit(foresterIndex);
                        foresterPriorities.TryGetValue(forester.description, out foresterPriority);

                        if (currentPriority > foresterPriority)
                        {
                            foresterStrategy.aiStrategyContext.pvpContext.SetForester(selfIndex, self.team);
                        }
                    }
                    else
                    {
                        foresterStrategy.aiStrategyContext.pvpContext.SetForester(selfIndex, self.team);
                    }
                }

                /// <summary>
                /// Holds phases that become current only at their timeFrom. Tick drains the due
                /// entries right after UpdateActualPhase, so a due queued phase overrides one set
                /// directly on that tick.
                /// </summary>
                private readonly Queue<StrategyTask> taskQueue = new Queue<StrategyTask>(50);

                /// <summary>
                /// Applies a phase after config.StrategyTaskDelay. With a delay of 0 or less, it
                /// becomes lastPhase at once; otherwise it is queued for time plus the delay.
                /// Example: at time 1000 with a delay of 300, the phase is queued with timeFrom
                /// 1300, and Tick adopts it on the first call at or after 1300. Every call with a
                /// positive delay adds one entry, so the queue replays the decisions in order.
                /// </summary>
                private void AddPhase(Unit self, StrategyPhase phase, StateWorld state, World world)
                {
                    int time = state.time + config.StrategyTaskDelay;
                    if (time <= state.time)
                    {
                        lastPhase = phase;
                    }
                    else
                    {
                        taskQueue.Enqueue(new StrategyTask(phase, time));
                    }
                }

                /// <summary>
                /// Returns the result of whichever sub-strategy acts this tick. The order matters:
                /// UpdateActualPhase posts a phase, then due queued phases are drained, and only
                /// then is lastPhase acted on.
                /// </summary>
                public bool Tick(CommandQueue commandQueue, int selfIndex, World world, StateWorld state, int dt)
                {
                    Unit self = world.GetUnit(selfIndex);
                    StateUnit selfState = state.GetUnit(selfIndex);

                    bool isNeedForester;
                    // The phase decision reads the latched needForester field. The fresh
                    // isNeedForester result reaches that field only further down in this method,
                    // at most once per SwitchForesterDelay.
                    UpdateActualPhase(selfIndex, world, state, out isNeedForester);

                    // Each due task overwrites lastPhase, so the last one dequeued wins. The loop
                    // stops at the first entry whose timeFrom is still ahead.
                    while (taskQueue.Count > 0 && taskQueue.Peek().timeFrom <= state.time)
                    {
                        lastPhase = taskQueue.Dequeue().phase;
                    }

                    if (lastPhase == StrategyPhase.ForesterFight)
                    {
                        if (lastPhase == StrategyPhase.Healing)
                        {
                            moveByPvpLine.SetTarget(StrategyMoveByPvpLine.Target.Healing);
                            return moveByPvpLine.Tick(commandQueue, selfIndex, world, state, dt);
                        }

                        // The forester's current destination decides whether the Roshan rules
                        // below apply; null means there is no destination.
                        Spawner spawner = foresterStrategy.GetDestinationSpawner(world);

                        if (spawner != null && spawner.IsRoshanSpawner())
                        {
                            // The mask combines the Damage and Survival bits, so a glyph of either
                            // type qualifies.
                            int glyphIndex = GetNearestGlyph(selfState.Position, world, state, (short)(GlyphType.Damage | GlyphType.Survival));
                            if (glyphIndex >= 0)
                            {
                                // A Damage or Survival glyph is taken on the way to the Roshan
                                // spawner only if it is nearer than twice the distance to that
                                // spawner.
                                float roshanRange = 2 * (selfState.Position - spawner.position).Magnitude2();
                                Glyph glyph = world.glyphs[glyphIndex];
                                float currentRange = (selfState.Position - glyph.position).Magnitude2();
                                if (currentRange < roshanRange)
                                {
                                    moveStrategy.data.Destination = glyph.position;
                                    return moveStrategy.Tick(commandQueue, selfIndex, world, state, dt);
                                }
                            }
                        }

                        // The tactical fight still runs when there is no target (index below 0).
                        // It is skipped only when the target comes from a Roshan spawner while the
                        // forester is not heading to one, so a Roshan creep is engaged only while
                        // Roshan is the destination.
                        if (tacticalFight.targetIndex < 0
                            || world.GetUnit(tacticalFight.targetIndex).spawner == null
                            || !world.GetUnit(tacticalFight.targetIndex).spawner.IsRoshanSpawner()
                            || (spawner != null && spawner.IsRoshanSpawner()))
                        {
                            if (tacticalFight.Tick(commandQueue, selfIndex, world, state, dt))
                            {
                                return true;
                            }
                        }

                        // Copies the fresh forester need into the latched field at most once per
                        // SwitchForesterDelay, and only when no tactical action returned earlier.
                        // Between refreshes, UpdateActualPhase keeps seeing the old value.
                        if (state.time >= nextForesterCheck)
                        {
                            nextForesterCheck = state.time + SwitchForesterDelay;
                            needForester = isNeedForester;
                        }

                        // Any glyph whose Magnitude2 distance is under 16 is picked up before
                        // following the forester's own route.
                        int glyphIndex5 = GetNearestGlyph(selfState.Position, world, state, (short)GlyphType.Any);
                        if (glyphIndex5 >= 0)
                        {
                            Glyph glyph = world.glyphs[glyphIndex5];
                            float glyphRange = (selfState.Position - glyph.position).Magnitude2();
                            if (glyphRange < 16)
                            {
                                moveStrategy.data.Destination = glyph.position;
                                return moveStrategy.Tick(commandQueue, selfIndex, world, state, dt);
                            }
                        }

                        // Falls back to the forester's own movement when no glyph or fight took
                        // this tick.
                        return foresterStrategy.Tick(commandQueue, selfIndex, world, state, dt);
                    }

                    // Healing and Shelter both use the lane mover with different targets. Fight
                    // falls through to the tactical fight and then to the lane forefront.
                    if (lastPhase == StrategyPhase.Healing)
                    {
                        moveByPvpLine.SetTarget(StrategyMoveByPvpLine.Target.Healing);
                        return moveByPvpLine.Tick(commandQueue, selfIndex, world, state, dt);
                    }

                    if (lastPhase == StrategyPhase.Shelter)
                    {
                        moveByPvpLine.SetTarget(StrategyMoveByPvpLine.Target.Shelter);
                        return moveByPvpLine.Tick(commandQueue, selfIndex, world, state, dt);
                    }

                    // True means the tactical fight issued this tick's action; otherwise the hero
                    // moves toward the forefront.
                    if (tacticalFight.Tick(commandQueue, selfIndex, world, state, dt))
                    {
                        return true;
                    }
                    if (state.time >= nextForesterCheck)
                    {
                        nextForesterCheck = state.time + SwitchForesterDelay;
                        needForester = isNeedForester;
                    }

                    moveByPvpLine.SetTarget(StrategyMoveByPvpLine.Target.Forefront);
                    return moveByPvpLine.Tick(commandQueue, selfIndex, world, state, dt);
                }

                /// <summary>
                /// Decides this tick's phase and reports through isNeedForester whether the team
                /// wants a forester. A first loop over the heroes gathers team counts, enemy
                /// progress and enemy lane sightings. Then either the forester branch or the lane
                /// branch runs, and every path ends in exactly one AddPhase call.
                /// </summary>
                private void UpdateActualPhase(int selfIndex, World world, StateWorld state, out bool isNeedForester)
                {
                    Unit self = world.GetUnit(selfIndex);
                    StateUnit selfState = state.GetUnit(selfIndex);

                    StrategyMoveByPvpLine.LaneMoveController laneMoveController = moveByPvpLine.GetCurLaneController();
                    int alliesMaxHealthSum = 0;
                    int alliesCurHealthSum = 0;
                    int enemiesMaxHealthSum = 0;

                    int enemiesRecentlyOnLane = 0;

                    int enemyMaxProgress = 0;

                    // Heroes are taken as the index range from unitsIndexByType[Hero] up to, but
                    // not including, unitsIndexByType[Hero + 1].
                    int minHero = world.unitsIndexByType[(int)UnitType.Hero];
                    int maxHero = world.unitsIndexByType[(int)UnitType.Hero + 1];
                    for (int heroIndex = minHero; heroIndex < maxHero; ++heroIndex)
                    {
                        Unit hero = world.GetUnit(heroIndex);
                        if (hero.IsInTeam(self.team))
                        {
                            // Both sums add 1 per hero: the first for every ally, the second for
                            // every ally that is not controlled. Equal sums therefore mean no
                            // allied hero is controlled.
                            alliesMaxHealthSum += 1;
                            if (!hero.IsControlled())
                            {
                                alliesCurHealthSum += 1;
                            }
                        }
                        else
                        {
                            enemiesMaxHealthSum += 1;

                            int stateTeamProgress = state.GetStateTeam(hero.team.index).progress;
                            if (stateTeamProgress > enemyMaxProgress)
                                enemyMaxProgress = stateTeamProgress;

                            // pvpContext keeps, per enemy hero, the last time it was seen on this
                            // lane. The time is refreshed here when the hero is alive, visible to
                            // this team, and LanePosition reports a position under 100.
                            int timeOnLane = foresterStrategy.aiStrategyContext.pvpContext.GetHeroOnLaneTime(hero);

                            if (timeOnLane < state.time)
                            {
                                StateUnit heroState = state.GetUnit(heroIndex);
                                if (heroState.IsAlive() && heroState.IsVisible(self.team.id))
                                {
                                    float pos;
                                    laneMoveController.LanePosition(heroState.Position, out pos);
                                    if (pos < 100)
                                    {
                                        timeOnLane = state.time;
                                        foresterStrategy.aiStrategyContext.pvpContext.SetHeroOnLane(hero, timeOnLane);
                                    }
                                }
                            }

                            // An enemy counts as on the lane while its last sighting is within
                            // EnemyLaneAbsenceDelay. Example with a delay of 30000: seen at 10000
                            // and now 35000 gives 25000, so it still counts.
                            if (state.time - timeOnLane < EnemyLaneAbsenceDelay)
                            {
                                ++enemiesRecentlyOnLane;
                            }
                        }
                    }

                    // A forester is wanted if some enemy hero has not been on the lane recently,
                    // or if any enemy team has more progress than this one. Example: three enemies
                    // with only two recently on the lane gives true.
                    isNeedForester = enemiesMaxHealthSum > enemiesRecentlyOnLane
                                     || enemyMaxProgress > state.GetStateTeam(self.team.index).progress;

                    int foresterIndex = foresterStrategy.aiStrategyContext.pvpContext.GetForesteIndex(self.team);

                    // Forester branch. This hero must be the elected forester, no allied hero may
                    // be controlled, the latched needForester must be set, and the team must have
                    // more than two living towers.
                    if (foresterIndex == selfIndex 
                        && alliesMaxHealthSum == alliesCurHealthSum 
                        && needForester
                        && GetSelfTowersCount(self.team, world, state) > 2)
                    {
                        // foresterFear has hysteresis. It is cleared only above
                        // FearForesterHpThreshold, and while it is set the hero heals even with
                        // health above RunToHealForesterHpThreshold.
                        if (selfState.Helth > config.FearForesterHpThreshold * self.states.maxHealth)
                        {
                            foresterFear = false;
                        }

                        if (selfState.Helth < config.RunToHealForesterHpThreshold * self.states.maxHealth || foresterFear)
                        {
                            foresterStrategy.DropDestination();
                            AddPhase(self, StrategyPhase.Healing, state, world);
                            return;
                        }

                        // Self and the target are rated with the same
                        // StrategyForester.GetHeroPower call, so the comparison below is like for
                        // like.
                        float heroPower = StrategyForester.GetHeroPower(self, selfState, state, 0);

                        tacticalFight.UpdateTarget(selfIndex, world, state);
                        if (tacticalFight.targetIndex >= 0)
                        {
                            Unit target = world.GetUnit(tacticalFight.targetIndex);
                            StateUnit targetState = state.GetUnit(tacticalFight.targetIndex);
                            if (target.unitType == UnitType.Hero && selfState.Helth < config.FearForesterHpThreshold * self.states.maxHealth)
                            {
                                float targetPeer = StrategyForester.GetHeroPower(target, targetState, state, 0);
                                // Retreats when hurt and the hero target is stronger by more than
                                // 0.2. Example: own power 0.6 and target 0.85 gives 0.85 > 0.8, so
                                // the hero goes to heal and sets foresterFear.
                                if (targetPeer > heroPower + 0.2)
                                {
                                    foresterFear = true;
                                    AddPhase(self, StrategyPhase.Healing, state, world);
                                    return;
                                }
                            }
                        }

                        // Forest fear is recomputed at most once per RecalcFearDelay and reused in
                        // between. The nextRecalcFearTime timer is shared with the lane branch
                        // below.
                        if (state.time >= nextRecalcFearTime)
                        {
                            nextRecalcFearTime = state.time + RecalcFearDelay;
                            actualFear = GetForestFear(selfIndex, world, state);
                        }

                        // Example: with power 0.5, a forest fear of 1.2 exceeds 1.0. If health is
                        // also under the fear threshold, the hero heals and sets foresterFear.
                        if (actualFear > heroPower * 2
                            && selfState.Helth < config.FearForesterHpThreshold * self.states.maxHealth)
                        {
                            foresterFear = true;
                            AddPhase(self, StrategyPhase.Healing, state, world);
                            return;
                        }

                        AddPhase(self, StrategyPhase.ForesterFight, state, world);
                        return;
                    }

                    // Lane branch: low health sends the hero to heal before any fear is weighed.
                    if (selfState.Helth < config.RunToHealHpThreshold * self.states.maxHealth)
                    {
                        AddPhase(self, StrategyPhase.Healing, state, world);
                        return;
                    }
                    
                    Vector2D shelter = laneMoveController.GetShelterPosition(selfIndex, world, state);
                    
                    // Refreshes three fears: at the current position, at the forefront and at the
                    // shelter. GetInPointFear evaluates the same measure as GetFear with self
                    // placed at the given point.
                    if (state.time >= nextRecalcFearTime)
                    {
                        nextRecalcFearTime = state.time + RecalcFearDelay;

                        actualFear = GetFear(self, world, state);
                        
                        Vector2D forefront = laneMoveController.GetForefrontPosition(selfIndex, self, world, state);
                        forefrontFear = GetInPointFear(forefront, selfIndex, world, state);
                        shelterFear = GetInPointFear(shelter, selfIndex, world, state);
                    }

                    // A slot scale of 1 gives cooldowns full weight. The actual power is the HP
                    // fraction times the slot factor times the progress factor, while heroPowerMax
                    // is the progress factor alone, so their ratio reflects only HP and cooldowns.
                    float heroPowerActual = GetHeroPower(1, self, selfState, state, world);
                    float heroPowerMax = GetHeroPowerMax(self, state, world);

                    // rand takes 0, 1 or 2 from the unit index. Each step raises the margin below
                    // by 0.0015.
                    int rand = selfIndex % 3;
                    // Shelter is considered only when being there lowers fear by more than 0.05 ×
                    // (0.95 + 0.03·rand + 0.5·power). Example: rand 1 and power 0.8 give 0.05 ×
                    // 1.38 = 0.069, so shelterFear must be more than 0.069 below actualFear.
                    if (shelterFear < actualFear - 0.05 * (0.95f + rand * 0.03 + 0.5f * heroPowerActual))
                    {
                        // Even then, only a Demolisher or a hero below 95% of its maximum power
                        // takes shelter; any other hero fights.
                        if (self.description == UnitDesc.Demolisher || heroPowerActual < heroPowerMax * 0.95f)
                        {
                            AddPhase(self, StrategyPhase.Shelter, state, world);
                            return;
                        }
                    }

                    AddPhase(self, StrategyPhase.Fight, state, world);
                }

                /// <summary>
                /// Returns the index of the nearest glyph whose type shares a bit with glyphMask
                /// and which state.IsGlyph reports, or -1 if none does. Distances are compared by
                /// Magnitude2 with strict less-than, so the lower index wins a tie.
                /// </summary>
                private int GetNearestGlyph(Vector2D selfPosition, World world, StateWorld state, short glyphMask)
                {
                    int nearestIndex = -1;
                    float nearestDist = float.MaxValue;
                    for (int j = 0; j < world.glyphs.Length; j++)
                    {
                        Glyph glyph = world.glyphs[j];
                        if ((((short)glyph.type) & glyphMask) == 0)
                            continue;
                        if (!state.IsGlyph(j))
                            continue;

                        float dist = (selfPosition - glyph.position).Magnitude2();
                        if (dist < nearestDist)
                        {
                            nearestIndex = j;
                            nearestDist = dist;
                        }
                    }

                    return nearestIndex;
                }

                /// <summary>
                /// Counts the given team's living towers in the tower index range. The forester
                /// branch requires more than two.
                /// </summary>
                private int GetSelfTowersCount(Team team, World world, StateWorld state)
                {
                    int count = 0;
                    int minTower = world.unitsIndexByType[(int)UnitType.Tower];
                    int maxTower = world.unitsIndexByType[(int)UnitType.Tower+1];
                    for (int towerIndex = minTower; towerIndex < maxTower; towerIndex++)
                    {
                        Unit tower = world.GetUnit(towerIndex);
                        StateUnit towerState = state.GetUnit(towerIndex);
                        if (tower.IsInTeam(team) && towerState.IsAlive())
                            count++;
                    }

                    return count;
                }

                /// <summary>
                /// Sums the threat to a forester. Each alive, visible creep that has a spawner, is
                /// driven by a StrategySingle and targets self adds its HP fraction, doubled for a
                /// Roshan spawner and scaled by 0.2 otherwise. Each alive, visible enemy hero adds
                /// its StrategyForester power. Example: a Roshan creep at half HP adds 1.0, and two
                /// full-HP forest creeps add 0.4 together.
                /// </summary>
                private float GetForestFear(int selfIndex, World world, StateWorld state)
                {
                    Unit self = world.GetUnit(selfIndex);
                    StateUnit selfState = state.GetUnit(selfIndex);

                    float fear = 0;

                    int minCreep = world.unitsIndexByType[(int)UnitType.Creep];
                    int maxCreep = world.unitsIndexByType[(int)UnitType.Creep+1];
                    for (int creepIndex = minCreep; creepIndex < maxCreep; creepIndex++)
                    {
                        Unit creep = world.GetUnit(creepIndex);
                        StateUnit creepState = state.GetUnit(creepIndex);
                        if (!creepState.IsAlive() || !creepState.IsVisible(self.team.id))
                            continue;

                        if (creep.spawner == null)
                            continue;

                        StrategySingle strategySingle = creep.strategy as StrategySingle;
                        if (strategySingle == null)
                            continue;

                        if (strategySingle.primaryStrategy.attackUnitStrategy.data.TargetIndex != selfIndex)
                            continue;

                        float power = 1f * creepState.Helth / creep.states.maxHealth;
                        power *= creep.spawner.IsRoshanSpawner() ? 2 : 0.2f;
                        
                        fear += power;
                    }

                    int minHero = world.unitsIndexByType[(int)UnitType.Hero];
                    int maxHero = world.unitsIndexByType[(int)UnitType.Hero+1];
                    for (int heroIndex = minHero; heroIndex < maxHero; heroIndex++)
                    {
                        Unit hero = world.GetUnit(heroIndex);
                        StateUnit heroState = state.GetUnit(heroIndex);
                        if (!heroState.IsAlive() || !heroState.IsVisible(self.team.id) || hero.IsInTeam(self))
                            continue;

                        float heroPower = StrategyForester.GetHeroPower(hero, heroState, state, 0);
                        fear += heroPower;
                    }

                    return fear;
                }

                /// <summary>
                /// Moves self's position on the state returned by poolManager.Copy rather than on
                /// the state passed in, and clears the pool before returning.
                /// </summary>
                private float GetInPointFear(Vector2D point, int selfIndex, World world, StateWorld state)
                {
                    state = poolManager.Copy(state);
                    Unit self = world.GetUnit(selfIndex);
                    StateUnit selfState = state.GetUnit(selfIndex);
                    selfState.Position = point;
                    float shelterFear = GetFear(self, world, state);
                    poolManager.Clear();
                    return shelterFear;
                }

                /// <summary>
                /// Measures team-relative danger. For each alive, visible hero1, it sums the power
                /// of alive, visible units around it, split into hero1's side and the other side. A
                /// sigmoid of their ratio gives hero1's danger, which counts positive for self's
                /// teammates and negative for enemies. A higher total means self's side is more at
                /// risk.
                /// </summary>
                public float GetFear(Unit self, World world, StateWorld state)
                {
                    float enemyPower = config.GetEnemySlotPower();
                    float playerWeight = config.PlayerFearWeight;
                    float fear = 0;

                    int minHero = world.unitsIndexByType[(int)UnitType.Hero];
                    int maxHero = world.unitsIndexByType[(int)UnitType.Hero + 1];
                    for (int heroIndex1 = minHero; heroIndex1 < maxHero; heroIndex1++)
                    {
                        Unit hero1 = world.GetUnit(heroIndex1);
                        StateUnit hero1State = state.GetUnit(heroIndex1);
                        if (!hero1State.IsAlive() || !hero1State.IsVisible(self.team.id))
                            continue;

                        float hero1enemySum = 0;
                        float hero1allySum = 0;
                        // This inner loop runs over every index below maxHero, not just the hero
                        // range, so tower and creep units in that range are seen; creeps are
                        // skipped.
                        for (int heroIndex2 = 0; heroIndex2 < maxHero; heroIndex2++)
                        {
                            Unit hero2 = world.GetUnit(heroIndex2);
                            StateUnit hero2State = state.GetUnit(heroIndex2);
                            if (!hero2State.IsAlive() || !hero2State.IsVisible(self.team.id))
                                continue;

                            float hero2power = 0;

                            // A tower's weight of 0.5 falls off with the fourth power of
                            // Magnitude2. At 10 the factor is 1e6/(1e6+1e4) ≈ 0.99; at 40 it is
                            // 1e6/(1e6+2.56e6) ≈ 0.28.
                            if (hero2.unitType == UnitType.Tower)
                            {
                                hero2power = 0.5f;
                                float curDist = (hero2State.Position - hero1State.Position).Magnitude2();
                                curDist *= curDist;
                                curDist *= curDist;
                                hero2power *= 1000 * 1000 / (1000 * 1000 + curDist);
                            }
                            else if (hero2.unitType == UnitType.Creep)
                            {
                                continue;
                            }
                            else if (hero2.unitType == UnitType.Hero) //heroes
                            {
                                // Self's teammates use slot scale 1 and everyone else uses
                                // config.GetEnemySlotPower(). The falloff is 50000/(50000 + d²):
                                // at a Magnitude2 of 100 it is 50000/60000 ≈ 0.83.
                                hero2power = GetHeroPower(hero2.IsInTeam(self) ? 1 : enemyPower, hero2, hero2State, state, world);
                                float curDist = (hero2State.Position - hero1State.Position).Magnitude2();
                                hero2power *= 50000f / (50000f + curDist * curDist);
                            }

                            if(hero2.IsInTeam(hero1))
                                hero1allySum += hero2power;
                            else
                            {
                                hero1enemySum += hero2power;
                            }

                        }

                        // Danger is counted only when the enemy sum exceeds 0.01. Equal sums give
                        // 0.5. Allies 2 and enemies 1 give 3 × (2 − 0.5) = 4.5 and exp ≈ 90, so
                        // about 0.011. Allies 0 make the ratio term negative infinity, exp gives
                        // 0, and the danger is 1.
                        if (hero1enemySum > 0.01)
                        {
                            double hero1fear = 1 / (1 + System.Math.Exp(3*(hero1allySum/hero1enemySum - hero1enemySum/hero1allySum)));
                            if (hero1.IsInTeam(self))
                            {
                                // A teammate's danger is scaled by TeammateFearWeight, and for a
                                // controlled teammate also by PlayerFearWeight. Enemy danger is
                                // subtracted, so an endangered enemy lowers the total.
                                hero1fear *= config.TeammateFearWeight;
                                if (hero1.IsControlled())
                                    hero1fear *= playerWeight;
                            }
                            else
                                hero1fear *= -1;

                            fear += (float)hero1fear;
                        }
                    }

                    return fear;
                }

                /// <summary>
                /// Returns the progress factor 1 + 0.01 × ProgressPowerWeight × team progress; a
                /// weight of 10 and progress 5 give 1.5. This equals GetHeroPower with scale 1 at
                /// full HP with every slot ready.
                /// </summary>
                private float GetHeroPowerMax(Unit hero, StateWorld state, World world)
                {
                    float heroProgressPower = 1 + 0.01f * config.ProgressPowerWeight * state.GetStateTeam(hero.team.index).progress;
                    return heroProgressPower;
                }

                /// <summary>
                /// Each active slot with remaining cooldown t = readiness − time, floored at 0,
                /// contributes 100/(100 + t³): a ready slot gives 1, t = 5 gives about 0.44, and t
                /// = 10 about 0.09. The average is blended as (1 − 0.7s) + 0.7s × average, so s = 1
                /// spans 0.3 to 1 and s = 0 ignores cooldowns.
                /// </summary>
                private float GetHeroPower(float slotsPowerScale, Unit hero, StateUnit heroState, StateWorld state, World world)
                {
                    float heroHpPower = 1f * heroState.Helth / hero.states.maxHealth;

                    float heroSlotsPower = 0;
                    for (int activeSlotIndex = 0; activeSlotIndex < hero.GetActiveSlotsCount(); activeSlotIndex++)
                    {
                        int decreasedReadyTime = heroState.GetSlotState(hero.GetActiveSlot(activeSlotIndex), state.time).readiness - state.time;
                        if (decreasedReadyTime < 0)
                            decreasedReadyTime = 0;
                        heroSlotsPower += 100f / (100f + (float)decreasedReadyTime * decreasedReadyTime * decreasedReadyTime);
                    }
                    heroSlotsPower = (1 - 0.7f * slotsPowerScale) + 0.7f * slotsPowerScale * heroSlotsPower / hero.GetActiveSlotsCount();

                    float heroProgressPower = GetHeroPowerMax(hero, state, world);
                    float heroPower = heroHpPower * heroSlotsPower * heroProgressPower;
                    return heroPower;
                }

                /// <summary>
                /// Phases Tick can act on through lastPhase; Shelter, the first value, is the
                /// default of an unset field.
                /// </summary>
                private enum StrategyPhase
                {
                    Shelter,
                    Healing,
                    Fight,
                    ForesterFight,
                }

                /// <summary>
                /// A phase scheduled to become current once state.time reaches timeFrom.
                /// </summary>
                private struct StrategyTask
                {
                    public readonly StrategyPhase phase;
                    public readonly int timeFrom;

                    public StrategyTask(StrategyPhase phase, int timeFrom)
                    {
                        this.phase = phase;
                        this.timeFrom = timeFrom;
                    }
                }
            }

            protected partial class TestStrategySmart : IEngineStrategy
            {
                private const float MaxSafeRange2 = 25;
                /// <summary>
                /// Constants in state.time units: fear is recomputed every 250, an enemy counts as
                /// on the lane for 30000 after its last sighting, and the latched forester need is
                /// refreshed at most every 15000.
                /// </summary>
                private const int RecalcFearDelay = 250;
                private const int EnemyLaneAbsenceDelay = 30000;
                private const int SwitchForesterDelay = 15000;
                private readonly AiConfiguration config;
                private readonly AiStrategyContext aiStrategyContext;
                private readonly StrategyForester foresterStrategy;
                private readonly StrategyMoveByPvpLine moveByPvpLine;
                private readonly StrategyTacticalFightSmart tacticalFight;
                private readonly StrategyMoveTo moveStrategy;
                private readonly Dictionary<UnitDesc, int> foresterPriorities;
                /// <summary>
                /// Persists across ticks to carry the forester-branch hysteresis between health
                /// thresholds.
                /// </summary>
                private bool foresterFear;
                private readonly PoolManager poolManager;

                /// <summary>
                /// Same wiring as TestStrategy, but with StrategyTacticalFightSmart, whose estimate
                /// Tick uses to gate retreats.
                /// </summary>
                public TestStrategySmart(int selfIndex, World world, StateWorld state, GameConstants gameConstants, AiStrategyContext aiStrategyContext, AiConfiguration config)
                {
                    this.config = config;
                    this.aiStrategyContext = aiStrategyContext;
                    StrategyMoveTo.DataSource moveByPvpLineDataSource = new StrategyMoveTo.DataSource();
                    moveByPvpLine = new StrategyMoveByPvpLine(selfIndex, world, state, moveByPvpLineDataSource, aiStrategyContext);
                    moveByPvpLine.SetRecalcPathDelayMs(1000);
                    tacticalFight = new StrategyTacticalFightSmart(aiStrategyContext, config);
                    StrategyMoveTo.DataSource foresterDataSource = new StrategyMoveTo.DataSource();
                    foresterStrategy = new StrategyForester(selfIndex, world, state, foresterDataSource, aiStrategyContext, config);
                    foresterStrategy.SetRecalcPathDelayMs(1000);
                    StrategyMoveTo.DataSource dataSource = new StrategyMoveTo.DataSource();
                    moveStrategy = new StrategyMoveTo(dataSource, aiStrategyContext);
                    moveStrategy.SetRecalcPathDelayMs(1000);
                    poolManager = new PoolManager(2);

                    foresterPriorities = new Dictionary<UnitDesc, int>();
                    foresterPriorities.Add(UnitDesc.Ursa, 0);
                    foresterPriorities.Add(UnitDesc.Witch, 1);
                    foresterPriorities.Add(UnitDesc.Priest, 2);
                    foresterPriorities.Add(UnitDesc.Rogue, 3);
                    foresterPriorities.Add(UnitDesc.Tinker, 4);
                    foresterPriorities.Add(UnitDesc.Demolisher, 5);
                }

                public virtual void Actualize(Actualizer actualizer)
                {
                    moveByPvpLine.Actualize(actualizer);
                    tacticalFight.Actualize(actualizer);
                    foresterStrategy.Actualize(actualizer);
                    moveStrategy.Actualize(actualizer);
                }

                /// <summary>
                /// Forester election identical to TestStrategy: claim the role when none is set, or
                /// take it over with a strictly higher description priority.
                /// </summary>
                public virtual void OnNewTick(int selfIndex, World world, StateWorld state)
                {
                    tacticalFight.OnNewTick(selfIndex, world, state);
                    Unit self = world.GetUnit(selfIndex);
                    int foresterIndex = foresterStrategy.aiStrategyContext.pvpContext.GetForesteIndex(self.team);
                    if (foresterIndex >= 0)
                    {
                        int currentPriority, foresterPriority;
                        foresterPriorities.TryGetValue(self.description, out currentPriority);

                        Unit forester = world.GetUnit(foresterIndex);
                        foresterPriorities.TryGetValue(forester.description, out foresterPriority);

                        if (currentPriority > foresterPriority)
                        {
                            foresterStrategy.aiStrategyContext.pvpContext.SetForester(selfIndex, self.team);
                        }
                    }
                    else
                    {
                        foresterStrategy.aiStrategyContext.pvpContext.SetForester(selfIndex, self.team);
                    }
                }

                /// <summary>
                /// Cached fear estimates, refreshed only when state.time reaches
                /// nextRecalcFearTime.
                /// </summary>
                private int nextRecalcFearTime;
                private float actualFear;
                private float forefrontFear;
                private float shelterFear;

                /// <summary>
                /// needForester is the latched value the phase decision reads; nextForesterCheck is
                /// the earliest time it may be refreshed.
                /// </summary>
                private int nextForesterCheck;
                private bool needForester;

                private readonly Queue<StrategyTask> taskQueue = new Queue<StrategyTask>(50);
                /// <summary>
                /// Starts as Shelter, the enum's zero value, until the first phase is set.
                /// </summary>
                private StrategyPhase lastPhase;

                private void AddPhase(Unit self, StrategyPhase phase, StateWorld state, World world)
                {
                    int time = state.time;
                    if (time <= state.time)
                    {
                        lastPhase = phase;
                    }
                    else
                    {
                        taskQueue.Enqueue(new StrategyTask(phase, time));
                    }
                }

                /// <summary>
                /// Returns false without issuing commands when the hero is dead; otherwise it
                /// follows TestStrategy.Tick with death-distance gates on retreats.
                /// </summary>
                public bool Tick(CommandQueue commandQueue, int selfIndex, World world, StateWorld state, int dt)
                {
                    Unit self = world.GetUnit(selfIndex);
                    StateUnit selfState = state.GetUnit(selfIndex);

                    if (!selfState.IsAlive())
                        return false;

                    // This local shadows the needForester field; the this.needForester assignments
                    // below copy it into the field.
                    bool needForester;
                    UpdateActualPhase(selfIndex, world, state, out needForester);

                    while (taskQueue.Count > 0 && taskQueue.Peek().timeFrom <= state.time)
                    {
                        lastPhase = taskQueue.Dequeue().phase;
                    }

                    // Computed before any branch so its result can gate Healing and Shelter below;
                    // the forester phase does not read it.
                    float distanceToDeath = tacticalFight.PrepareAndCalcEstimation(selfIndex, world, state, dt);

                    if (lastPhase == StrategyPhase.ForesterFight)
                    {
                        if (lastPhase == StrategyPhase.Healing)
                        {
                            moveByPvpLine.SetTarget(StrategyMoveByPvpLine.Target.Healing);
                            return moveByPvpLine.Tick(commandQueue, selfIndex, world, state, dt);
                        }

                        Spawner spawner = foresterStrategy.GetDestinationSpawner(world);

                        if (spawner != null && spawner.IsRoshanSpawner())
                        {
                            int glyphIndex = GetNearestGlyph(selfState.Position, world, state, (short)(GlyphType.Damage | GlyphType.Survival));
                            if (glyphIndex >= 0)
                            {
                                float roshanRange = 2 * (selfState.Position - spawner.position).Magnitude2();
                                Glyph glyph = world.glyphs[glyphIndex];
                                float currentRange = (selfState.Position - glyph.position).Magnitude2();
                                if (currentRange < roshanRange)
                                {
                                    moveStrategy.data.Destination = glyph.position;
                                    return moveStrategy.Tick(commandQueue, selfIndex, world, state, dt);
                                }
                            }
                        }

                        if (tacticalFight.targetIndex < 0
                            || world.GetUnit(tacticalFight.targetIndex).spawner == null
                            || !world.GetUnit(tacticalFight.targetIndex).spawner.IsRoshanSpawner()
                            || (spawner != null && spawner.IsRoshanSpawner()))
                        {
                            if (tacticalFight.Tick(commandQueue, selfIndex, world, state, dt))
                            {
                                return true;
                            }
                        }

                        if (state.time >= nextForesterCheck)
                        {
                            nextForesterCheck = state.time + SwitchForesterDelay;
                            this.needForester = needForester;
                        }

                        int glyphIndex5 = GetNearestGlyph(selfState.Position, world, state, (short)GlyphType.Any);
                        if (glyphIndex5 >= 0)
                        {
                            Glyph glyph = world.glyphs[glyphIndex5];
                            float glyphRange = (selfState.Position - glyph.position).Magnitude2();
                            if (glyphRange < 16)
                            {
                                moveStrategy.data.Destination = glyph.position;
                                return moveStrategy.Tick(commandQueue, selfIndex, world, state, dt);
                            }
                        }

                        return foresterStrategy.Tick(commandQueue, selfIndex, world, state, dt);
                    }

                    // Healing is followed only when distanceToDeath is at most 48, and Shelter
                    // only at most 28. With a larger estimate, the hero falls through to the
                    // tactical fight and the forefront.
                    if (lastPhase == StrategyPhase.Healing && distanceToDeath <= 48)
                    {
                        moveByPvpLine.SetTarget(StrategyMoveByPvpLine.Target.Healing);
                        return moveByPvpLine.Tick(commandQueue, selfIndex, world, state, dt);
                    }

                    if (lastPhase == StrategyPhase.Shelter && distanceToDeath <= 28)
                    {
                        moveByPvpLine.SetTarget(StrategyMoveByPvpLine.Target.Shelter);
                        return moveByPvpLine.Tick(commandQueue, selfIndex, world, state, dt);
                    }

                    if (tacticalFight.Tick(commandQueue, selfIndex, world, state, dt))
                    {
                        return true;
                    }
                    if (state.time >= nextForesterCheck)
                    {
                        nextForesterCheck = state.time + SwitchForesterDelay;
                        this.needForester = needForester;
                    }

                    // Falls back to advancing on the lane forefront when the tactical fight took
                    // no action.
                    moveByPvpLine.SetTarget(StrategyMoveByPvpLine.Target.Forefront);
                    return moveByPvpLine.Tick(commandQueue, selfIndex, world, state, dt);
                }
            }
        }
    }
}
