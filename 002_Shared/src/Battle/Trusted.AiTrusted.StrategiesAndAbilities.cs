/*
 * Chooses the behaviour phase of an AI hero and models abilities for AI lookahead.
 * UpdateActualPhase reads lane positions, when enemies were last seen near the lane, health
 * thresholds and fear scores, then passes one phase to AddPhase. The fear scores come from
 * GetFear, GetForestFear and GetHeroPower and are recalculated at most once per RecalcFearDelay
 * through shared fields. StrategyAttackByHumanInput tries self casts, then targeted casts, then a
 * basic attack, and shares its target data with StrategyCastToTarget. HeroPredictionAnalizer
 * updates per-hero statistics each tick, and the ability classes push dispatches into a simulated
 * state (Apply) or rebuild them from abilities already in progress (BuildDispatches).
 */
using System;
using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        protected partial class AiTrusted : Common.Ai
        {
            protected partial class TestStrategySmart : Common.Ai.IEngineStrategy
            {
                /// <summary>
                /// The four results UpdateActualPhase can choose: pull back to the lane's shelter
                /// point, go heal, fight on the lane, or fight as the team's forester.
                /// </summary>
                private enum StrategyPhase
                {
                    Shelter,
                    Healing,
                    Fight,
                    ForesterFight,
                };

                /// <summary>
                /// Pairs a phase with a timeFrom value. Both fields are readonly, so a task cannot
                /// change once it is constructed.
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

                /// <summary>
                /// Every path ends in exactly one AddPhase call, and isNeedForester is assigned
                /// before the first return. Side effects: it refreshes enemy hero-on-lane times in
                /// the shared pvpContext, and it updates foresterFear, nextRecalcFearTime,
                /// actualFear, forefrontFear and shelterFear, which later calls read.
                /// </summary>
                private void UpdateActualPhase(
                    int selfIndex,
                    Common.Ai.World world,
                    Common.Ai.StateWorld state,
                    out bool isNeedForester)
                {
                    var self = world.GetUnit(selfIndex);
                    var selfState = state.GetUnit(selfIndex);

                    // laneMax/laneSecond hold the two largest lane positions among living allied
                    // heroes, with the heroes that hold them. They start at Single.MinValue so the
                    // first real position always replaces them, and -1 means no hero.
                    var curLaneController = moveByPvpLine.GetCurLaneController();
                    float laneMax = Single.MinValue;
                    int curHeroOnLane = -1;
                    float laneSecond = Single.MinValue;
                    int secondHeroOnLane = -1;

                    int selfTeamUnitsCount = 0;
                    int selfTeamHeroesAlive = 0;
                    int enemiesCount = 0;
                    int enemiesNearLaneCount = 0;
                    int maxEnemyProgress = 0;

                    // Units of one type occupy a contiguous index block that runs from
                    // unitsIndexByType[type] up to, but not including, unitsIndexByType[type + 1].
                    // The tower and creep loops below walk their blocks the same way.
                    int index = world.unitsIndexByType[(int)UnitType.Hero];
                    int lastIndex = world.unitsIndexByType[(int)UnitType.Hero + 1];
                    for (; index < lastIndex; index += 1)
                    {
                        var curUnit = world.GetUnit(index);
                        var curUnitState = state.GetUnit(index);
                        // Self passes its own team check, so self is counted and ranked here too.
                        if (curUnit.IsInTeam(self.team))
                        {
                            selfTeamUnitsCount += 1;
                            if (curUnitState.IsAlive())
                            {
                                float x;
                                // Only the returned lane position is used here. The out value is
                                // read further down as a distance from the lane.
                                float lanePosition = curLaneController.LanePosition(curUnitState.Position, out x);

                                // Keeps the top two positions in one pass. Example: positions 10,
                                // 20, 15 give max 10, then max 20 with second 10, then second 15.
                                // A leader is only demoted to second if one already exists.
                                if (lanePosition > laneMax)
                                {
                                    if (curHeroOnLane >= 0)
                                    {
                                        secondHeroOnLane = curHeroOnLane;
                                        laneSecond = laneMax;
                                    }
                                    laneMax = lanePosition;
                                    curHeroOnLane = index;
                                }
                                else if (lanePosition > laneSecond)
                                {
                                    secondHeroOnLane = index;
                                    laneSecond = lanePosition;
                                }

                            }

                            if (!curUnit.IsControlled())
                            {
                                selfTeamHeroesAlive += 1;
                            }
                        }
                        else
                        {
                            enemiesCount += 1;

                            int curEnemyProgress = state.GetStateTeam(curUnit.team.index).progress;
                            if (curEnemyProgress > maxEnemyProgress)
                                maxEnemyProgress = curEnemyProgress;

                            // The last time this enemy was seen near the lane. It is kept in
                            // pvpContext, so it outlives this call and is shared through the
                            // forester strategy's context.
                            int t = foresterStrategy.aiStrategyContext.pvpContext.GetHeroOnLaneTime(curUnit);
                            if (t < state.time)
                            {
                                // A living enemy that this team can see, within 100 of the lane,
                                // gets its stamp refreshed to now. Enemies that are hidden or dead
                                // keep their old stamp.
                                if (curUnitState.IsAlive() && curUnitState.IsVisible(self.team.id))
                                {
                                    float dist;
                                    curLaneController.LanePosition(curUnitState.Position, out dist);
                                    if (dist < 100)
                                    {
                                        t = state.time;
                                        foresterStrategy.aiStrategyContext.pvpContext.SetHeroOnLane(curUnit, t);
                                    }
                                }
                            }
                            // An enemy still counts as near the lane for EnemyLaneAbsenceDelay
                            // after its last stamp, so one that drops out of sight is not counted
                            // as absent straight away.
                            if (state.time - t < EnemyLaneAbsenceDelay)
                                enemiesNearLaneCount += 1;
                        }
                    }
                    // True when at least one enemy hero has been away from the lane long enough,
                    // or when an enemy team's progress is ahead. Example: three enemies, two near
                    // the lane, gives true.
                    isNeedForester = enemiesCount > enemiesNearLaneCount
                                     || maxEnemyProgress > state.GetStateTeam(self.team.index).progress;

                    int foresterIndex = foresterStrategy.aiStrategyContext.pvpContext.GetForesteIndex(self.team);
                    // The forester branch needs four things: self is the team's forester, no
                    // allied hero is controlled, the needForester field is set, and more than two
                    // own towers are alive. The isNeedForester value computed above only leaves
                    // through the out parameter and is not what is tested here.
                    if (foresterIndex == selfIndex && selfTeamUnitsCount == selfTeamHeroesAlive && needForester
                        && GetSelfTowersCount(self.team, world, state) > 2)
                    {

                        if (selfState.Helth > config.FearForesterHpThreshold*self.states.maxHealth)
                        {
                            foresterFear = false;
                        }
                        // The forester's destination is dropped before the switch to Healing,
                        // whether the cause is the fear flag or health under
                        // RunToHealForesterHpThreshold.
                        if (foresterFear || selfState.Helth < config.RunToHealForesterHpThreshold * self.states.maxHealth)
                        {
                            foresterStrategy.DropDestination();
                            AddPhase(self, StrategyPhase.Healing, state, world);
                            return;
                        }
                        else
                        {
                            var foresterPower = StrategyForester.GetHeroPower(self, selfState, state, 0);

                            // Refreshes tacticalFight.targetIndex. A negative index means there is
                            // no target and the hero comparison is skipped.
                            tacticalFight.UpdateTarget(selfIndex, world, state);
                            if (tacticalFight.targetIndex >= 0)
                            {
                                var enemy = world.GetUnit(tacticalFight.targetIndex);
                                var enemyState = state.GetUnit(tacticalFight.targetIndex);
                                if (enemy.unitType == UnitType.Hero)
                                {
                                    if (selfState.Helth < config.FearForesterHpThreshold*self.states.maxHealth)
                                    {

                                        var enemyPower = StrategyForester.GetHeroPower(enemy, enemyState, state, 0);
                                        // The enemy must exceed the forester's power by more than
                                        // 0.2. Example: forester 0.5, enemy hero 0.75 means flee;
                                        // an enemy at 0.65 does not.
                                        if (enemyPower > foresterPower + 0.2)
                                        {
                                            foresterFear = true;
                                            AddPhase(self, StrategyPhase.Healing, state, world);
                                            return;
                                        }
                                    }
                                }
                            }

                            if (state.time >= nextRecalcFearTime)
                            {
                                nextRecalcFearTime = state.time + RecalcFearDelay;
                                actualFear = GetForestFear(selfIndex, world, state);
                            }
                            // Flees when the summed forest threat is over twice its own power and
                            // health is below the fear threshold. Example: power 0.4 and fear 0.9
                            // leads to Healing if health is low.
                            if (actualFear > foresterPower * 2 && selfState.Helth < config.FearForesterHpThreshold * self.states.maxHealth)
                            {
                                foresterFear = true;
                                AddPhase(self, StrategyPhase.Healing, state, world);
                                return;
                            }

                            AddPhase(self, StrategyPhase.ForesterFight, state, world);
                            return;
                        }
                    }

                    // Lane branch: health below RunToHealHpThreshold always means Healing, before
                    // any fear is considered.
                    if (selfState.Helth < config.RunToHealHpThreshold * self.states.maxHealth)
                    {
                        AddPhase(self, StrategyPhase.Healing, state, world);
                        return;
                    }

                    var shelterPoint = curLaneController.GetShelterPosition(selfIndex, world, state);

                    // Three fear scores are refreshed together: at the current position, at the
                    // forefront point and at the shelter point. The last two evaluate GetFear on a
                    // copied state with self moved to that point.
                    if (state.time >= nextRecalcFearTime)
                    {
                        nextRecalcFearTime = state.time + RecalcFearDelay;
                        actualFear = GetFear(self, world, state);
                        var forefrontPosition = curLaneController.GetForefrontPosition(selfIndex, self, world, state);
                        forefrontFear = GetInPointFear(forefrontPosition, selfIndex, world, state);
                        shelterFear = GetInPointFear(shelterPoint, selfIndex, world, state);
                    }
                    // Shelter is chosen only when self is the furthest-forward living ally by more
                    // than 6 lane units and the shelter point lowers fear by more than 0.05. With
                    // one living ally, laneSecond stays at MinValue and the gap test always
                    // passes. Example: laneMax 30, laneSecond 22, actualFear 0.4, shelterFear 0.3
                    // gives Shelter.
                    if (curHeroOnLane == selfIndex
                        && laneMax > laneSecond + 6
                        && shelterFear < actualFear - 0.05)
                    {
                        AddPhase(self, StrategyPhase.Shelter, state, world);
                        return;
                    }
                    AddPhase(self, StrategyPhase.Fight, state, world);
                }


                /// <summary>
                /// Returns the index of the nearest glyph whose type shares a bit with glyphMask
                /// and that state.IsGlyph reports as present, or -1 if there is none. Magnitude2 is
                /// enough for ordering, and on a tie the earlier index wins.
                /// </summary>
                private int GetNearestGlyph(
                    Common.Ai.Vector2D selfPosition,
                    World world,
                    Common.Ai.StateWorld state,
                    short glyphMask)
                {
                    int glyphIndex = -1;
                    float minDist = Single.MaxValue;
                    for (int index = 0; index < world.glyphs.Length; index += 1)
                    {
                        var glyph = world.glyphs[index];
                        if (((short)glyph.type & glyphMask) == 0)
                            continue;

                        if (!state.IsGlyph(index))
                            continue;

                        var dist = (selfPosition - glyph.position).Magnitude2();
                        if (dist < minDist)
                        {
                            glyphIndex = index;
                            minDist = dist;
                        }
                    }
                    return glyphIndex;
                }


                /// <summary>
                /// Counts the living towers of the given team. UpdateActualPhase requires more than
                /// two before it lets the forester branch run.
                /// </summary>
                private int GetSelfTowersCount(
                    Team team,
                    World world,
                    Common.Ai.StateWorld state)
                {
                    int count = 0;
                    int index = world.unitsIndexByType[(int) UnitType.Tower];
                    int lastIndex = world.unitsIndexByType[(int) UnitType.Tower + 1];
                    for (; index < lastIndex; index += 1)
                    {
                        var unit = world.GetUnit(index);
                        var unitState = state.GetUnit(index);
                        if (unit.IsInTeam(team) && unitState.IsAlive())
                        {
                            count += 1;
                        }
                    }
                    return count;
                }

                /// <summary>
                /// Sums the threat to self from creeps attacking it and from visible enemy heroes.
                /// Each creep adds its health fraction, scaled by 2 for a Roshan spawner and by 0.2
                /// otherwise. Example: a full-health Roshan creep adds 2, and a half-health
                /// ordinary creep adds 0.1.
                /// </summary>
                private float GetForestFear(int selfIndex, World world, Common.Ai.StateWorld state)
                {
                    var self = world.GetUnit(selfIndex);
                    var selfState = state.GetUnit(selfIndex);

                    float fear = 0;

                    int index = world.unitsIndexByType[(int) UnitType.Creep];
                    int lastIndex = world.unitsIndexByType[(int) UnitType.Creep + 1];
                    for (; index < lastIndex; index += 1)
                    {
                        var unit = world.GetUnit(index);
                        var unitState = state.GetUnit(index);
                        if (!unitState.IsAlive() || !unitState.IsVisible(self.team.id))
                            continue;

                        // A creep counts only if it came from a spawner, runs a StrategySingle,
                        // and that strategy's attack target is self.
                        if (unit.spawner == null)
                            continue;

                        var single = unit.strategy as StrategySingle;
                        if (single == null)
                            continue;

                        if (single.primaryStrategy.attackUnitStrategy.data.TargetIndex != selfIndex)
                            continue;

                        float f = unitState.Helth*1f/unit.states.maxHealth;
                        f *= unit.spawner.IsRoshanSpawner() ? 2 : 0.2f;
                        fear += f;
                    }

                    // Enemy heroes add their StrategyForester.GetHeroPower value. Allies are
                    // skipped.
                    index = world.unitsIndexByType[(int) UnitType.Hero];
                    lastIndex = world.unitsIndexByType[(int) UnitType.Hero + 1];
                    for (; index < lastIndex; index += 1)
                    {
                        var unit = world.GetUnit(index);
                        var unitState = state.GetUnit(index);
                        if (!unitState.IsAlive() || !unitState.IsVisible(self.team.id))
                            continue;

                        if (unit.IsInTeam(self))
                            continue;

                        var f = StrategyForester.GetHeroPower(unit, unitState, state, 0);
                        fear += f;
                    }
                    return fear;
                }

                /// <summary>
                /// Evaluates GetFear as if self stood at point. It works on a pooled copy so the
                /// real state keeps its position. poolManager.Clear runs after GetFear, so the copy
                /// must not be used once this returns.
                /// </summary>
                private float GetInPointFear(Vector2D point, int selfIndex, World world, Common.Ai.StateWorld state)
                {
                    state = poolManager.Copy(state);
                    var self = world.GetUnit(selfIndex);
                    var selfState = state.GetUnit(selfIndex);
                    selfState.Position = point;
                    var fear = GetFear(self, world, state);
                    poolManager.Clear();
                    return fear;
                }

                /// <summary>
                /// For each visible living hero, weighs the power of its friends against its foes
                /// around it and turns that ratio into a score between 0 and 1 for being
                /// outnumbered. Allied heroes add their score (controlled ones scaled by
                /// PlayerFearWeight) and enemy heroes subtract theirs. The result is positive when
                /// this side is the one under pressure.
                /// </summary>
                public float GetFear(
                    Common.Ai.Unit self,
                    World world,
                    Common.Ai.StateWorld state)
                {
                    float playerMult = config.PlayerFearWeight;
                    float fear = 0;

                    int index = world.unitsIndexByType[(int)UnitType.Hero];
                    int lastIndex = world.unitsIndexByType[(int)UnitType.Hero + 1];
                    for (; index < lastIndex; index += 1)
                    {
                        var unit = world.GetUnit(index);
                        var unitState = state.GetUnit(index);
                        if (!unitState.IsAlive() || !unitState.IsVisible(self.team.id))
                            continue;

                        float power = 0;
                        float powerFriends = 0;
                        // index2 covers every unit whose index is below the end of the hero block,
                        // so any types stored before heroes are included too. Towers and heroes
                        // add power, creeps are skipped, and other types add 0.
                        for (int index2 = 0; index2 < lastIndex; index2 += 1)
                        {
                            var unit2 = world.GetUnit(index2);
                            var unitState2 = state.GetUnit(index2);
                            if (!unitState2.IsAlive() || !unitState2.IsVisible(self.team.id))
                                continue;

                            float power2 = 0;
                            // Magnitude2 is the squared length (StrategyCastToTarget compares it
                            // with gotoRange squared), so after two squarings dist is the length
                            // to the eighth power. Example: length 5 gives 0.5·1e6/(1e6+390625) ≈
                            // 0.36, while length 10 gives about 0.005, so tower weight falls off
                            // sharply.
                            if (unit2.unitType == UnitType.Tower)
                            {
                                power2 = 0.5f;
                                float dist = (unitState2.Position - unitState.Position).Magnitude2();
                                dist *= dist;
                                dist *= dist;
                                power2 *= 1000000f/(1000000f + dist);
                            }
                            else if (unit2.unitType == UnitType.Creep)
                            {
                                continue;
                            }
                            else if (unit2.unitType == UnitType.Hero)
                            {
                                // Hero power is damped by the squared length squared. Example: at
                                // length 10 the factor is 50000/60000 ≈ 0.83, and at length 15 it
                                // is about 0.50.
                                power2 = GetHeroPower(1f, unit2, unitState2, state);
                                float dist = (unitState2.Position - unitState.Position).Magnitude2();
                                power2 *= 50000f / (50000f + dist*dist);
                            }

                            // The unit itself is counted here at distance 0 as its own friend,
                            // which keeps powerFriends above zero for any living hero.
                            if (unit2.IsInTeam(unit))
                                powerFriends += power2;
                            else
                                power += power2;
                        }

                        // Heroes with no meaningful enemy power nearby add nothing.
                        if (power > 0.01)
                        {
                            // Logistic curve over r − 1/r, where r = powerFriends/power. r = 1
                            // gives 0.5, r = 2 gives about 0.011, and r = 0.5 gives about 0.989.
                            double fear1 = 1/(1 + Math.Exp(3*(powerFriends/power - power/powerFriends)));
                            if (unit.IsInTeam(self))
                            {
                                if (unit.IsControlled())
                                    fear1 *= playerMult;
                            }
                            else
                                fear1 *= -1;

                            fear += (float)fear1;
                        }
                    }
                    return fear;
                }

                /// <summary>
                /// Scales hero power with team progress. Example: progress 100 gives 1.7.
                /// </summary>
                private static float GetHeroPowerMax(
                    Common.Ai.Unit hero,
                    Common.Ai.StateWorld state)
                {
                    return 1 + 0.007f * state.GetStateTeam(hero.team.index).progress;
                }

                /// <summary>
                /// Power is health fraction × ability readiness × the GetHeroPowerMax scale. Each
                /// active slot adds 100/(100 + c³), where c is its remaining cooldown clamped at 0.
                /// Example: 50% health, four slots (two ready, two with c = 10), progress 100 gives
                /// 0.5 × (0.3 + 0.7 × 0.545) × 1.7 ≈ 0.58 when slotsPowerScale is 1.
                /// </summary>
                private static float GetHeroPower(
                    float slotsPowerScale,
                    Common.Ai.Unit hero,
                    Common.Ai.StateUnit heroState,
                    Common.Ai.StateWorld state)
                {
                    float health = heroState.Helth * 1f / hero.states.maxHealth;
                    float abilities = 0;
                    for (int age = 0, n = hero.GetActiveSlotsCount(); age < n; age += 1)
                    {
                        // Slots that are already ready have a negative remainder. Clamping to 0
                        // makes each of them contribute exactly 1.
                        var slotReadiness = heroState.GetSlotState(hero.GetActiveSlot(age), state.time).readiness - state.time;
                        if (slotReadiness < 0)
                            slotReadiness = 0;
                        abilities += 100f/(100f + slotReadiness*slotReadiness*slotReadiness);
                    }

                    // slotsPowerScale sets how much cooldowns matter. With scale 1, abilities
                    // ranges from 0.3 (all on long cooldown) to 1 (all ready). With scale 0 it is
                    // always 1.
                    abilities = 1.0f - 0.7f*slotsPowerScale + 0.7f*slotsPowerScale*abilities / hero.GetActiveSlotsCount();

                    var heroPowerMax = GetHeroPowerMax(hero, state);

                    return health*abilities*heroPowerMax;
                }
            }

            /// <summary>
            /// An attack strategy driven by a configured set of abilities. Each tick it syncs
            /// attack range to the current attack slot, picks a target, tries self casts, then
            /// targeted casts against heroes and neutrals, and finally the base unit attack.
            /// </summary>
            protected class StrategyAttackByHumanInput : Common.Ai.StrategyAttackUnit
            {
                private readonly List<StrategyCastToSelf> selfAbilities = new List<StrategyCastToSelf>();
                private readonly List<StrategyCastToTarget> attackAbilities = new List<StrategyCastToTarget>();

                public StrategyAttackByHumanInput(Common.Ai.StrategyMoveToUnit.DataSource data, Common.Ai.AiStrategyContext aiStrategyContext)
                    : base(data, aiStrategyContext)
                {
                }

                /// <summary>
                /// A slotId of -1 is read by StrategyCastToSelf as a Summoner's Power cast instead
                /// of a slot ability.
                /// </summary>
                public void AddSummonersPowerSelf()
                {
                    selfAbilities.Add(new StrategyCastToSelf(-1));
                }

                public void AddAbilitySelf(int slotId)
                {
                    selfAbilities.Add(new StrategyCastToSelf(slotId));
                }

                public void AddAbilityAttack(int slotId)
                {
                    // Passes this strategy's own data object, so a targeted cast always sees the
                    // target chosen in TickInner.
                    attackAbilities.Add(new StrategyCastToTarget(slotId, data));
                }

                protected override bool TickInner(
                    CommandQueue commandQueue,
                    int selfIndex,
                    World world,
                    Common.Ai.StateWorld state,
                    int dt)
                {
                    var selfState = state.GetUnit(selfIndex);
                    // While the unit is busy, the tick ends with true and nothing is queued.
                    if (selfState.BusyToTime > state.time)
                        return true;
                    var self = world.GetUnit(selfIndex);

                    // The attack slot is resolved to its current synonym first. Range, attack slot
                    // id and follow range then come from that slot's ability at its current stage,
                    // and follow range is half the attack range (range 6 gives 3).
                    int synSlotId = selfState.GetSlotSynonim(attackSlotId, state.time);
                    var slot = self.GetActiveSlot(synSlotId);
                    var slotState = selfState.GetSlotState(slot, state.time);
                    var ad = slot.GetAbilityDescription(slotState.stage);
                    SetAttackSlotId(synSlotId);
                    AttackRange = ad.GetRange();
                    SetFolowRange(ad.GetRange()*0.5f);

                    var ts = ad.GetTargetSelector();

                    // The target is kept while the selector still accepts it. Otherwise the
                    // selector's best target replaces it, which may be negative when none exists.
                    if (data.TargetIndex < 0 || !ts.IsTargetValid(data.TargetIndex, selfIndex, world, state))
                        data.TargetIndex = ts.GetBestTarget(selfIndex, world, state);

                    // Self casts run in the order they were added. The first that queues a command
                    // ends the tick, so earlier entries take priority.
                    for (int index = 0; index < selfAbilities.Count; index += 1)
                    {
                        var ability = selfAbilities[index];
                        if (ability.Tick(commandQueue, selfIndex, world, state, dt))
                            return true;
                    }

                    // With no target and no self cast fired, the strategy reports false and the
                    // base attack is not tried.
                    if (data.TargetIndex < 0)
                        return false;

                    var unit = world.GetUnit(data.TargetIndex);
                    // Targeted abilities are tried only against heroes and neutrals. Other targets
                    // go straight to the base attack.
                    if (unit.unitType == UnitType.Hero || unit.unitType == UnitType.Neutral)
                        for (int index = 0; index < attackAbilities.Count; index += 1)
                        {
                            var attackAbility = attackAbilities[index];
                            if (attackAbility.Tick(commandQueue, selfIndex, world, state, dt))
                                return true;
                        }

                    return base.TickInner(commandQueue, selfIndex, world, state, dt);
                }
            }

            /// <summary>
            /// Casts one ability at the caster's own position as soon as it is ready, or Summoner's
            /// Power when slotId is negative. Tick returns true only when a command was queued.
            /// </summary>
            protected class StrategyCastToSelf : Common.Ai.IEngineStrategy
            {
                protected readonly int slotId;

                public StrategyCastToSelf(int slotId)
                {
                    this.slotId = slotId;
                }

                /// <summary>
                /// This strategy keeps no per-tick state, so both hooks are empty.
                /// </summary>
                public void Actualize(Common.Ai.Actualizer actualizer)
                {
                }

                public void OnNewTick(int selfIndex, Common.Ai.World world, Common.Ai.StateWorld state)
                {
                }

                public bool Tick(Common.Ai.CommandQueue commandQueue, int selfIndex, World world, Common.Ai.StateWorld state, int dt)
                {
                    var self = world.GetUnit(selfIndex);
                    var selfState = state.GetUnit(selfIndex);

                    // Summoner's Power uses its own readiness time, not a slot's.
                    if (slotId < 0)
                    {
                        if (state.time < selfState.SummonersPowerReadiness)
                            return false;

                        commandQueue.PushCommandSummonersPower(selfIndex, new AbilityTarget(selfIndex, selfState.Position));
                        return true;
                    }

                    // The configured slot is mapped to its current synonym, and that id, not
                    // slotId, is what gets cast.
                    int synSlotId = selfState.GetSlotSynonim(slotId, state.time);
                    var slot = selfState.GetSlotState(self.GetActiveSlot(synSlotId), state.time);
                    if (state.time < slot.readiness)
                        return false;

                    var target = new AbilityTarget(selfIndex, selfState.Position);
                    commandQueue.PushCommandAbility(selfIndex, synSlotId, target);
                    return true;
                }
            }

            /// <summary>
            /// Casts one slot ability at the target stored in the shared data object when it is
            /// ready and in reach. It never moves toward the target and returns false instead.
            /// </summary>
            protected class StrategyCastToTarget : Common.Ai.IEngineStrategy
            {
                protected readonly int slotId;
                public Common.Ai.StrategyMoveToUnit.DataSource data;

                public StrategyCastToTarget(int slotId, Common.Ai.StrategyMoveToUnit.DataSource data)
                {
                    this.slotId = slotId;
                    this.data = data;
                }

                public void Actualize(Common.Ai.Actualizer actualizer)
                {
                }

                public void OnNewTick(int selfIndex, Common.Ai.World world, Common.Ai.StateWorld state)
                {
                }

                public bool Tick(Common.Ai.CommandQueue commandQueue, int selfIndex, World world, Common.Ai.StateWorld state, int dt)
                {
                    var targetIndex = data.TargetIndex;

                    if (targetIndex < 0)
                        return false;


                    var selfState = state.GetUnit(selfIndex);
                    var self = world.GetUnit(selfIndex);

                    int synSlotId = selfState.GetSlotSynonim(slotId, state.time);
                    var slot = self.GetActiveSlot(synSlotId);
                    var slotState = selfState.GetSlotState(slot, state.time);
                    if (state.time < slotState.readiness)
                        return false;

                    var ad = slot.GetAbilityDescription(slotState.stage);
                    var range = ad.GetRange();

                    var targetState = state.GetUnit(targetIndex);
                    var target = world.GetUnit(targetIndex);

                    // Reach is the ability range plus the target's size, compared squared.
                    // Example: range 5 and size 1 casts up to distance 6.
                    float gotoRange = range + target.states.size;
                    if ((targetState.Position - selfState.Position).Magnitude2() > gotoRange * gotoRange)
                        return false;
                    var abilityTarget = new AbilityTarget(targetIndex, targetState.Position);
                    commandQueue.PushCommandAbility(selfIndex, synSlotId, abilityTarget);
                    return true;
                }
            }

            /// <summary>
            /// Keeps per-hero prediction statistics up to date from the server world each tick: the
            /// last time a hero stood still, and the time it switched to its current ability
            /// target.
            /// </summary>
            protected class HeroPredictionAnalizer
            {
                private const int AveragingTime = 300;

                public readonly ServerOnlyData mServerData;
                public readonly Common.Ai.HeroesPredictionStatistics heroesStatistics;
                private readonly List<Ability> heroesAbilities = new List<Ability>();


                public HeroPredictionAnalizer(ServerOnlyData mServerData, Common.Ai.HeroesPredictionStatistics heroesStatistics)
                {
                    this.mServerData = mServerData;
                    this.heroesStatistics = heroesStatistics;
                }

                public void OnNewTick(
                    Trusted.IServerWorld iWorld,
                    Common.Ai.StateWorld state,
                    World world,
                    Dictionary<ID<IEntity>, int> idMap)
                {
                    // Tick length in milliseconds, used to scale the standing-still threshold.
                    int deltaTime = iWorld.TickSpan.Length.MilliSeconds;

                    int index = world.unitsIndexByType[(int) UnitType.Hero];
                    int lastIndex = world.unitsIndexByType[(int) UnitType.Hero + 1];
                    for (; index < lastIndex; index += 1)
                    {
                        var unit = world.GetUnit(index);
                        var unitState = state.GetUnit(index);

                        Common.Ai.HeroStatistics heroStatistics;
                        // Statistics entries are created on first sight, keyed by unit id, and
                        // persist in the shared heroesStatistics.
                        if (!heroesStatistics.statistics.TryGetValue(unit.id, out heroStatistics))
                        {
                            heroStatistics = new Common.Ai.HeroStatistics();
                            heroesStatistics.statistics[unit.id] = heroStatistics;
                        }

                        heroStatistics.prevPosition = heroStatistics.curPosition;
                        heroStatistics.curPosition = state.GetUnit(index).Position;

                        // A hero counts as standing when it moved less than 10% of speed × tick
                        // length this tick. Example: speed 0.01 and tick 100 give a threshold of
                        // 0.1. lastStandTime then holds the most recent tick at which that was
                        // true.
                        if (
                            (heroStatistics.curPosition - heroStatistics.prevPosition).Magnitude2() <
                            (0.1f*unitState.Speed*deltaTime)*(0.1f*unitState.Speed*deltaTime))
                        {
                            heroStatistics.lastStandTime = state.time;
                        }
                    }

                    // The list is cleared and refilled each tick, keeping only abilities whose
                    // caster's unit class matches Hero.
                    heroesAbilities.Clear();
                    for (int abilityId = 0; abilityId < mServerData.mAbilities.Count; abilityId += 1)
                    {
                        var ability = mServerData.mAbilities[abilityId];
                        if (!ability.Caster.Unit.ClassType.Matches(UnitClassType.Hero, false))
                            continue;

                        heroesAbilities.Add(ability);
                    }
                    // Sorting by start time means the first cast on a new target sets the switch
                    // time, not a later one.
                    heroesAbilities.Sort((ability1, ability2) => ability1.StartTime.MilliSeconds.CompareTo(ability2.StartTime.MilliSeconds));
                    for (int abilityId = 0; abilityId < heroesAbilities.Count; abilityId += 1)
                    {
                        var ability = heroesAbilities[abilityId];

                        Common.Ai.HeroStatistics heroStatistics;
                        if (!heroesStatistics.statistics.TryGetValue(ability.Caster.UnitId, out heroStatistics))
                        {
                            heroStatistics = new Common.Ai.HeroStatistics();
                            heroesStatistics.statistics[ability.Caster.UnitId] = heroStatistics;
                        }

                        if (!ability.PrimalTarget.Target.HasEntity)
                            continue;

                        var unitId = ability.PrimalTarget.Target.TargetAsEntity;
                        // firstTargetAttackTime moves only when a later cast hits a different
                        // target. Example: casts at 1000 on A, 1200 on A and 1500 on B leave 1500
                        // and B, and the 1200 cast is ignored.
                        if (ability.StartTime.MilliSeconds > heroStatistics.firstTargetAttackTime
                            && unitId != heroStatistics.lastTargetId)
                        {
                            heroStatistics.firstTargetAttackTime = ability.StartTime.MilliSeconds;
                            heroStatistics.lastTargetId = unitId;
                        }
                    }
                }
            }


            /// <summary>
            /// Scratch data about one live ability, passed to IAbilityBuilder.BuildDispatches.
            /// Clear resets it to the invalid id, -1 and empty lists so one instance can be reused.
            /// </summary>
            protected class AbilityBuildData
            {
                public ID<Algorithm> InstanceId = ID<Algorithm>.Invalid;
                public int abilityId = -1;
                public Ability ability;
                /// <summary>
                /// Both lists start with capacity 5 and are emptied, not reallocated, by Clear.
                /// </summary>
                public Common.Ai.ListGrowable<TDispatch> dispatches = new Common.Ai.ListGrowable<TDispatch>(5);
                public Common.Ai.ListGrowable<BaseStatus> statuses = new Common.Ai.ListGrowable<BaseStatus>(5);

                public void Clear()
                {
                    InstanceId = ID<Algorithm>.Invalid;
                    abilityId = -1;
                    ability = null;
                    dispatches.Clear();
                    statuses.Clear();
                }
            }

            /// <summary>
            /// An ability that only takes cast time. Apply changes nothing in the simulated state,
            /// and BuildDispatches rebuilds nothing from a live cast.
            /// </summary>
            protected class AbilityEmpty : Common.Ai.AbilityAbstract, Common.Ai.IAbility, IAbilityBuilder
            {
                public AbilityEmpty(int castTime)
                    : base(castTime)
                {
                }

                public bool Apply(int unitIndex, Common.Ai.AbilityTarget target, Common.Ai.StateWorld state, Common.Ai.World world)
                {
                    return true;
                }

                public void BuildDispatches(
                    IServerWorld iWorld,
                    List<Common.Ai.IDispatch> dispatches,
                    AbilityBuildData buildData,
                    Dictionary<ID<IEntity>, int> idMap,
                    World world,
                    Common.Ai.StateUnit[] unitsStates)
                {
                }

                /// <summary>
                /// The explicit IAbility implementation forwards to AbilityAbstract's GetCastTime,
                /// built from the constructor's castTime. The other ability classes repeat this.
                /// </summary>
                int Common.Ai.IAbility.GetCastTime()
                {
                    return GetCastTime();
                }
            }

            /// <summary>
            /// Damage that lands offsetTime after the cast. Apply simulates a fresh cast at age 0,
            /// and BuildDispatches resumes one that is already in progress.
            /// </summary>
            protected class AbilityDelayedDemage : Common.Ai.AbilityAbstract, Common.Ai.IAbility, IAbilityBuilder
            {
                private readonly int demage;
                private readonly int offsetTime;


                public AbilityDelayedDemage(int offsetTime, int demage, int castTime)
                    : base(castTime)
                {
                    this.offsetTime = offsetTime;
                    this.demage = demage;
                }

                public bool Apply(int unitIndex, Common.Ai.AbilityTarget target, Common.Ai.StateWorld state, Common.Ai.World world)
                {
                    var d = new Common.Ai.DispatchDelayedDemage(unitIndex, target.targetIndex, offsetTime, 0, demage);
                    state.dispatches.Push(d);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<Common.Ai.IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world, Common.Ai.StateUnit[] unitsStates)
                {
                    // A live ability is rebuilt only when both caster and target map to simulation
                    // indices through idMap. Otherwise nothing is added.
                    if (buildData.ability == null)
                        return;

                    int casterIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out casterIndex))
                        return;
                    int targetIndex;
                    if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out targetIndex))
                        return;

                    // Once its age reaches offsetTime the damage is treated as already due and is
                    // not rebuilt. Example: offset 400 with age 150 yields a dispatch carrying age
                    // 150.
                    int age = buildData.ability.Age.MilliSeconds;
                    if (age >= offsetTime)
                        return;

                    var d = new Common.Ai.DispatchDelayedDemage(casterIndex, targetIndex, offsetTime, age, demage);
                    dispatches.Add(d);
                }

                int Common.Ai.IAbility.GetCastTime()
                {
                    return GetCastTime();
                }
            }

            /// <summary>
            /// A projectile that is launched offsetTime after the cast and then travels at speed.
            /// The bool argument tells a dispatch started from the cast apart from one continuing a
            /// bullet already in flight.
            /// </summary>
            protected class AbilityDelayedBulletDemage : Common.Ai.AbilityAbstract, Common.Ai.IAbility, IAbilityBuilder
            {
                private readonly int demage;
                private readonly int offsetTime;
                private readonly float speed;


                public AbilityDelayedBulletDemage(int offsetTime, float speed, int demage, int castTime)
                    : base(castTime)
                {
                    this.offsetTime = offsetTime;
                    this.speed = speed;
                    this.demage = demage;
                }

                public bool Apply(int unitIndex, Common.Ai.AbilityTarget target, Common.Ai.StateWorld state, Common.Ai.World world)
                {
                    var d = new Common.Ai.DispatchDelayedBulletDemage(
                        unitIndex,
                        target.targetIndex,
                        speed,
                        offsetTime,
                        0,
                        false,
                        demage);
                    state.dispatches.Push(d);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<Common.Ai.IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world, Common.Ai.StateUnit[] unitsStates)
                {
                    if (buildData.ability == null)
                        return;

                    int casterIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out casterIndex))
                        return;
                    int targetIndex;
                    if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out targetIndex))
                        return;

                    int age = buildData.ability.Age.MilliSeconds;
                    // Before launch, timing comes from the cast's own age. After launch, it comes
                    // from the first live dispatch in buildData.
                    if (age < offsetTime)
                    {
                        var d = new Common.Ai.DispatchDelayedBulletDemage(casterIndex, targetIndex, speed, offsetTime, age, false, demage);
                        dispatches.Add(d);
                    }
                    else
                    {
                        // If there is no live bullet dispatch, or it has finished, nothing is
                        // rebuilt.
                        if (buildData.dispatches.Count == 0)
                            return;

                        var dispatch = buildData.dispatches[0];
                        if (dispatch.IsLifeComplete)
                            return;

                        var d = new Common.Ai.DispatchDelayedBulletDemage(
                            casterIndex,
                            targetIndex,
                            speed,
                            dispatch.LifeTime.MilliSeconds,
                            dispatch.Age.MilliSeconds,
                            true,
                            demage);
                        dispatches.Add(d);
                    }
                }

                int Common.Ai.IAbility.GetCastTime()
                {
                    return GetCastTime();
                }
            }

            /// <summary>
            /// A tower shot modelled as delayed damage whose delay grows with distance.
            /// </summary>
            protected class AbilityTowerAttack : Common.Ai.AbilityAbstract, Common.Ai.IAbility, IAbilityBuilder
            {
                private readonly int demage;

                public AbilityTowerAttack(int demage, int castTime)
                    : base(castTime)
                {
                    this.demage = demage;
                }

                public bool Apply(int unitIndex, Common.Ai.AbilityTarget target, Common.Ai.StateWorld state, Common.Ai.World world)
                {
                    var self = state.GetUnit(unitIndex);
                    var targetState = state.GetUnit(target.targetIndex);
                    var dist = (targetState.Position - self.Position).Magnitude();
                    // Delay is distance divided by a fixed bullet speed. Example: distance 6 gives
                    // a delay of 400.
                    const float bulletSpeed = 0.015f;
                    int timeOffset = (int) (dist/bulletSpeed);
                    var d = new Common.Ai.DispatchDelayedDemage(unitIndex, target.targetIndex, timeOffset, 0, demage);
                    state.dispatches.Push(d);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<Common.Ai.IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world, Common.Ai.StateUnit[] unitsStates)
                {
                    // Rebuilds from the live dispatch, not from buildData.ability. Caster and
                    // target are read from the dispatch's context, which requires it to implement
                    // IFatAlgorithmContextProvider.
                    if (buildData.dispatches.Count == 0)
                        return;
                    var dispatch = buildData.dispatches[0];

                    var dContext = ((IFatAlgorithmContextProvider) dispatch).DDataContext;

                    int casterIndex;
                    if (!idMap.TryGetValue(dContext.Caster.UnitId, out casterIndex))
                        return;
                    int targetIndex;
                    if (!idMap.TryGetValue(dContext.PrimalTarget.Target.TargetAsEntity, out targetIndex))
                        return;
                    if (dispatch.IsLifeComplete)
                        return;
                    // Carries the live dispatch's lifetime and age into the simulation.
                    var d = new Common.Ai.DispatchDelayedDemage(casterIndex, targetIndex, dispatch.LifeTimeProvider.LifeTime.MilliSeconds,
                        dispatch.Age.MilliSeconds, demage);
                    dispatches.Add(d);
                }

                int Common.Ai.IAbility.GetCastTime()
                {
                    return GetCastTime();
                }
            }

            /// <summary>
            /// Apply pushes a DispatchAvengerDefault1 at age 0. BuildDispatches resumes a live cast
            /// only while it is younger than 300.
            /// </summary>
            protected class AbilityAvengerDefault1 : Common.Ai.AbilityAbstract, Common.Ai.IAbility, IAbilityBuilder
            {
                public AbilityAvengerDefault1(int castTime)
                    : base(castTime)
                {
                }

                public bool Apply(int unitIndex, Common.Ai.AbilityTarget target, Common.Ai.StateWorld state, Common.Ai.World world)
                {
                    var d = new Common.Ai.DispatchAvengerDefault1(unitIndex, target.targetIndex, 0);
                    state.dispatches.Push(d);
                    return true;
                }

                public void BuildDispatches(IServerWorld iWorld, List<Common.Ai.IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world, Common.Ai.StateUnit[] unitsStates)
                {
                    if (buildData.ability == null)
                        return;

                    int casterIndex;
                    if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out casterIndex))
                        return;
                    int targetIndex;
                    if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out targetIndex))
                        return;

                    int age = buildData.ability.Age.MilliSeconds;
                    // Example: a cast aged 250 is rebuilt with age 250, and one aged 300 or more
                    // is skipped.
                    const int AgeLimit = 300;
                    if (age >= AgeLimit)
                        return;

                    var d = new Common.Ai.DispatchAvengerDefault1(casterIndex, targetIndex, age);
                    dispatches.Add(d);
                }

                int Common.Ai.IAbility.GetCastTime()
                {
                    return GetCastTime();
                }
            }

            protected partial class AbilityAvengerDefault2 : Common.Ai.AbilityAbstract, Common.Ai.IAbility, IAbilityBuilder
            {
                public AbilityAvengerDefault2(int castTime)
                    : base(castTime)
                {
                }

                /// <summary>
                /// Launches in the direction from the caster to the target point, normalised so
                /// only direction is passed, starting at age 0.
                /// </summary>
                public bool Apply(int unitIndex, Common.Ai.AbilityTarget target, Common.Ai.StateWorld state, Common.Ai.World world)
                {
                    var self = state.GetUnit(unitIndex);
                    var dir = (target.targetPoint - self.Position).Normalize();
                    var d = new Common.Ai.DispatchAvengerDefault2(unitIndex, dir, 0);
                    state.dispatches.Push(d);
                    return true;
                }
            }
        }
    }
}
