/*
 * Grows and scores a tree of predicted futures for one AI hero in battle. Each ScenarioTreeNode
 * holds the world state reached by ticking the hero's own StrategyScenario together with emulated
 * towers, teammates and enemy heroes from its parent's state until that scenario stops; nodes form
 * first-child/next-sibling lists. A node's estimation is its change in CalcStateEstimation plus
 * its best child's obsolescence-weighted estimation, scaled by its time discount. BuildRoot
 * creates the tree under a virtual parent, each Grow call resumes from lastNode and spends the
 * timeLeft budget on re-emulating obsolete nodes and adding children or sprouts, and
 * ResetToBestBrunch must run before Grow when the root moves.
 */
using System;

namespace Shared.Battle {public abstract partial class Common {protected partial class Ai {protected partial class ScenarioTreeManager {

/// <summary>
/// Builds a virtual node above the root holding the manager's current tower, teammate and enemy
/// strategies, because EmulateNode always takes these from node.parent. Its stateEstimation of the
/// starting state is the baseline the root's estimationDelta is measured against; its own
/// estimation is 0 and its factors are 1, so it adds no discount.
/// </summary>
public ScenarioTreeNode BuildParent(StateWorld state, StrategyScenario sefStrategy)
{
    var parent = new ScenarioTreeNode();

    parent.towerStrategy1 = new StrategyTowerEmulator(strategyTower1);
    parent.towerStrategy2 = new StrategyTowerEmulator(strategyTower2);
    parent.teammateStrategy1 = strategyTeammate1 == null ? null : new StrategyScenario(strategyTeammate1);
    parent.teammateStrategy2 = strategyTeammate2 == null ? null : new StrategyScenario(strategyTeammate2);
    parent.teammatePlan1 = planTeammate1;
    parent.teammatePlan2 = planTeammate2;
    parent.heroStrategy1 = new StrategyHeroEmulator(strategyEnemy1);
    parent.heroStrategy2 = new StrategyHeroEmulator(strategyEnemy2);
    parent.heroStrategy3 = new StrategyHeroEmulator(strategyEnemy3);
            
    parent.state = poolManager.Copy(state);
    parent.selfStrategy = sefStrategy;
    parent.stateEstimation = CalcStateEstimation(sefStrategy.selfIndex, world, state);
    parent.estimationDelta = 0;
    parent.estimation = parent.estimationDelta;
    parent.timeReduction = 1;
    parent.downSplitSuppression = 1;
    parent.obsoleteReduction = 1;
    parent.growRule = new GrowRule(sefStrategy.selfIndex, world, state, sefStrategy);
    // UpdateRule reads selfStrategy and state, so it must follow their assignment.
    parent.UpdateRule(world, true);
    return parent;
}

/// <summary>
/// The root is the first node grown from growRule under a fresh virtual parent; null when that
/// emulation fails. Marking it splitted with both suppressions at 1 keeps GetSproutPriority from
/// damping its sprouts.
/// </summary>
public ScenarioTreeNode BuildRoot(StateWorld state, StrategyScenario selfStrategy, GrowRule growRule)
{
    var parent = BuildParent(state, selfStrategy);

    var node = BuildNode(parent, growRule, true);
    if (node == null)
        return null;

    node.splitted = true;
    node.downSplitSuppression = 1;
    node.upSplitSuppression = 1;
                        
    return node;
}

// Уменьшаем, чтобы был соблюден порядок сброса!!! (до grow)
public void ResetToBestBrunch(ScenarioTreeNode bestBranch)
{
    // localTimeReduction starts each cycle from treeTimeReduction, so dividing it by KGrow and the
    // branch's grow reduction lets Grow descend further before the discount reaches 1.
    treeTimeReduction /= KGrow * bestBranch.GetGrowTimeReduction();
            
    // Cleared values make the next Grow start a fresh cycle at the root, timed from the root's
    // state time.
    lastNode = null;
    cycleStartTime = -1;
}

/// <summary>
/// localTimeReduction tracks the discount of the current position: it is divided by a node's
/// GetGrowTimeReduction when moving down, multiplied back when moving up, and a branch stops
/// deepening once it reaches 1. Example with exponent about 0.668: from 0.5, three nodes each with
/// timeReduction 0.65 (grow factor 0.75) give 0.667, 0.889, then 1.185, which stops growth.
/// timeLeft drops by the state time each built or re-emulated node covers.
/// </summary>
public void Grow(ScenarioTreeNode root, ref int timeLeft)
{
    //***Part1    - выбираем узел для роста - набираем путь от предыдущего узла до корня, и выбиаем ближайший узел с необработанным ребром
    ScenarioTreeNode resultNode = null; 
    float localTimeReduction = treeTimeReduction;
    //      ** Если необходимо, то начинаем новый цикл от корня
    if (lastNode == null || lastNode == root)
    {
        if (cycleStartTime < 0)
            cycleStartTime = root.state.time;

        int dTime = root.state.time - cycleStartTime;
        // tmpK is 0.3 to the power of elapsed thousands of time units, e.g. 1 for dTime 0, about
        // 0.548 for 500, 0.09 for 2000; a cycle that returns to the root while tmpK still exceeds
        // treeTimeReduction scales it by KGrow.
        float tmpK = (float)Math.Pow(0.3, 0.001*dTime); // после первого цикла попробуем такую величину
        if (tmpK > treeTimeReduction)
            treeTimeReduction *= KGrow;
        localTimeReduction = treeTimeReduction;

        // Starting at the root makes Part 3 skip the sibling search and descend straight from it.
        lastNode = root;
        resultNode = root;
        cycleStartTime = root.state.time;
    }
    //      ** В противном случае идем к корню через родителей
    else
    {
        // path holds nodes from lastNode up to, but excluding, the root; popping from its end
        // visits them root-first, so each parent is re-emulated before its child.
        path.Clear();
        while (lastNode != root)
        {
            path.Add(lastNode);
            lastNode = lastNode.parent;
        }

        //***Part2    - Пересчет устаревших прогнозов
        // начинаем с корня, конец проверок этой части - условие path.Count == 0
        // в переменные записываем параметры оценки дерева для пересмотренных прогнозов
        while (path.Count > 0)
        {
            // ** перебираем по родителям
            lastNode = path.RemoveLast();
            // The last popped node is the previous lastNode; it is neither re-emulated nor
            // counted, and Part 3 searches its siblings next.
            if (path.Count == 0)
                break;
            // ** обрабатываем только устаревшие прогнозы
            if (lastNode.obsoleteReduction < 1) 
            {
                // Only nodes with obsoleteReduction below 1 are re-emulated, from the parent's
                // current state after actualizing the rule.
                StrategyScenario selfStrategy = lastNode.BuildStrategy(world);
                // ** стратегию не пересчитали - узнаем было или нет
                if (ActualizeNode(lastNode, selfStrategy, false) == StrategyResult.Fail) 
                {
                    // A failed node's phase is removed from the parent's rule and the node
                    // unlinked. If it was the first child, growth resumes from the parent's new
                    // first child, or returns when the parent is the root; otherwise lastNode
                    // becomes the preceding sibling, so Part 3 continues with the removed node's
                    // successor.
                    lastNode.parent.growRule.RemovePhaseUsed(lastNode.growRule);
                    lastNode.parent.UpdateRule(world, false); // даем удти назад, в случае, если этот бесполезный ход был последним
                    // удаляем ветку
                    if (lastNode.parent.child == lastNode)
                    {
                        lastNode.parent.child = lastNode.sibling;
                        resultNode = lastNode.parent;
                    }
                    else
                    {
                        ScenarioTreeNode prev = lastNode.parent.child;
                        while (prev.sibling != lastNode)
                            prev = prev.sibling;

                        prev.sibling = lastNode.sibling;
                        lastNode = prev;
                    }
                    break;
                }
                // ** учитываем время
                timeLeft -= (lastNode.state.time - lastNode.parent.state.time);
            }
            // ** учитываем коэфф редукции
            localTimeReduction /= lastNode.GetGrowTimeReduction();
        }

        // ** если нашли для роста, то фиксируем текущее расстояние от корня
        if (resultNode == root || lastNode == root) // попадание в условие lastNode == root будет только если все медленные сроутны кое-как перестроили
            return;
    }

    //***Part 3    // детский/взрослый/жирный рост
    //  ** Следующая фаза роста
    do
    {
        //  ** Поиск сиблингов с одинаковой на один уровень вниз
        while (resultNode == null)
        {
            // The next sibling of lastNode becomes the node to grow, re-emulated first if
            // obsolete; a sibling that fails is unlinked and the loop tests the new next sibling.
            while (lastNode.sibling != null)
            {
                //  ** Пересчет сиблинга если необходимо
                if (lastNode.sibling.obsoleteReduction < 1)
                {
                    StrategyScenario selfStrategy = lastNode.sibling.BuildStrategy(world);
                    if (ActualizeNode(lastNode.sibling, selfStrategy, false) == StrategyResult.Fail)
                    {
                        lastNode.parent.growRule.RemovePhaseUsed(lastNode.sibling.growRule);
                        lastNode.parent.UpdateRule(world, false); // даем удти назад, в случае, если этот бесполезный ход был последним
                        // удаляем сиблинга
                        lastNode.sibling = lastNode.sibling.sibling;
                        continue;
                    }
                    // учитываем время  - без него циклится
                    timeLeft -= (lastNode.state.time - lastNode.parent.state.time);                            
                }

                resultNode = lastNode.sibling;
                // ** учитываем снижение от расщепления на ветве над сиблингом
                if (resultNode.splitted == false) 
                    resultNode.downSplitSuppression = resultNode.parent.downSplitSuppression * resultNode.GetSplitTimeReduction();
                // ** учитываем коэфф редукции
                localTimeReduction /= resultNode.GetGrowTimeReduction();
                break;
            }
            //  ** Отводок                            
            // если не нашли сиблинга, то проверяем текущего родителя на предмет необходимости добавить отводок
            // победа отводка над детским ростом не гарантирована - даем родителю шанс вырастить
            if (resultNode == null) 
            {
                // With no sibling left, the parent sprouts one only while its sprout priority
                // exceeds localTimeReduction, so the closer the discount is to 1, the higher the
                // priority must be.
                ScenarioTreeNode newSibling = BuildSproute(lastNode.parent, localTimeReduction);
                // отводок построился
                if (newSibling != null)
                {
                    // если сроут первый, то должен быть сплит
                    if (lastNode.parent.splitted == false)
                    {
                        // The first sprout makes the parent a split node with suppressions at 1,
                        // and UpdatedParent recomputes the suppression down lastNode's unsplit
                        // first-child chain from it.
                        lastNode.parent.splitted = true;
                        lastNode.parent.downSplitSuppression = 1.0f;
                        lastNode.parent.upSplitSuppression = 1.0f;
                        lastNode.UpdatedParent();
                    }
                    // lastNode.sibling is null here, so the sprout goes at the end of the child
                    // list.
                    lastNode.sibling = newSibling;
                    resultNode = newSibling;
                    // ** учитываем коэфф редукции
                    localTimeReduction /= resultNode.GetGrowTimeReduction();                                
                    // ** учитываем время  - без него циклится
                    timeLeft -= (resultNode.state.time - resultNode.parent.state.time);
                }
            }
            //  ** Вверх по лестнице
            if (resultNode == null)
            {
                // Climbing recomputes the parent from its children; multiplying by the parent's
                // own factor sets localTimeReduction to the grandparent's level, where the next
                // sibling search starts. Reaching the root ends the call, so the root never gets
                // siblings.
                lastNode = lastNode.parent;
                // обновляем estimation, если опускаемся на два уровня, так как обзор только
                // снизу вверх все гарантирует
                lastNode.UpdatedChild(); 
                // идем вверх, только если не дошли до корня
                if (lastNode == root)
                    return;
                // ** учитываем коэфф редукции
                localTimeReduction *= lastNode.GetGrowTimeReduction();
            }
        }

        //  ** Продолжаем расти вниз
        while (resultNode.child != null)
        {
            //  ** Пересчет ребенка если необходимо
            if (resultNode.child.obsoleteReduction < 1)
            {
                // The descent follows first children, re-emulating obsolete ones and unlinking any
                // that fail before updating the rule.
                StrategyScenario selfStrategy = resultNode.child.BuildStrategy(world);
                if (ActualizeNode(resultNode.child, selfStrategy, false) == StrategyResult.Fail) 
                {
                    resultNode.growRule.RemovePhaseUsed(resultNode.child.growRule);
                    // удаляем ребенка
                    resultNode.child = resultNode.child.sibling;
                    resultNode.UpdateRule(world, false); // даем удти назад, в случае, если этот бесполезный ход был последним
                    continue;
                }
                // учитываем время 
                timeLeft -= (resultNode.state.time - resultNode.parent.state.time);   
            }
            // ** Расширяем вниз
            if (resultNode.child.splitted == false)
                resultNode.child.downSplitSuppression =  resultNode.downSplitSuppression * resultNode.child.GetSplitTimeReduction();

            resultNode = resultNode.child;
            // ** учитываем коэфф редукции
            localTimeReduction /= resultNode.GetGrowTimeReduction();
        }

        //  ** Продолжаю с того, что есть на этом уровне.
        int loopControlVar = 0;
        // Extends the reached childless node: stop at the depth limit, else append a child from
        // the continue rule, else a first sprout; more than 100 steps throws.
        while (true)
        {
            loopControlVar++;

            if (loopControlVar > 100)
                throw new Exception("AI Tree grow: Possible endless loop!");

            // upSplitSuppression 1 on an unsplit node makes GetSproutPriority return priority × (1
            // − 1) = 0, so the node stays a leaf that is not sprouted from until updated.
            if (localTimeReduction >= 1)
            {
                resultNode.upSplitSuppression = 1;
                resultNode.sproutPriority = 0;
                resultNode.splitted = false;
                break;
            }

            if (resultNode.growRule.IsContinueRule())
            {
                // The descent above stops only at a childless node, so setting child here drops no
                // branch.
                ScenarioTreeNode newSibling = BuildNode(resultNode, resultNode.growRule.BuildContinueRule(), false);
                if (newSibling != null)
                {
                    newSibling.downSplitSuppression = resultNode.downSplitSuppression * newSibling.GetSplitTimeReduction();
                    resultNode.child = newSibling;
                    resultNode = newSibling;
                    // ** учитываем коэфф редукции
                    localTimeReduction /= resultNode.GetGrowTimeReduction();
                    // ** учитываем время 
                    timeLeft -= (resultNode.state.time - resultNode.parent.state.time);   
                    continue;
                }
            }

            // Split with suppressions at 1, the node's priority is undamped, and threshold 0 lets
            // BuildSproute accept any positive priority.
            resultNode.splitted = true; // если даже страт взял паузу, то пробуем новый сроут - он может быть первый
            resultNode.upSplitSuppression = 1;
            resultNode.downSplitSuppression = 1;

            ScenarioTreeNode sibling = BuildSproute(resultNode, 0);
            if (sibling != null)
            {
                resultNode.child = sibling;
                resultNode = sibling;
                // ** учитываем коэфф редукции
                localTimeReduction /= resultNode.GetGrowTimeReduction();
                // ** учитываем время 
                timeLeft -= (resultNode.state.time - resultNode.parent.state.time);                                               
            }
            else
            {
                // When the rule reports no next option, upSplitSuppression and sproutPriority are
                // zeroed before giving up on this node.
                if (!resultNode.growRule.IsNext()) // если это первый раз, то возвращаем потомка - если второй то это не первый
                {
                    resultNode.upSplitSuppression = 0;
                    resultNode.sproutPriority = 0;
                }
                break;
            }
        }
                        
        // The next pass searches siblings of the node where growth stopped; multiplying removes
        // its own factor, returning localTimeReduction to its parent's level.
        lastNode = resultNode;
        // если остановились в корне, то заход на круг делать смысла нет
        if (lastNode == root)
            return; 
        // ** учитываем коэфф редукции
        localTimeReduction *= lastNode.GetGrowTimeReduction();

        resultNode = null;
    } while (timeLeft > 0);

    //***Part4    // обновляем вверх для того, что наросли
    resultNode = lastNode;
    // Every ancestor of lastNode, the root included, is refreshed bottom-up so each sees its
    // children's latest estimations.
    while (resultNode != root)
    {
        resultNode = resultNode.parent;
        resultNode.UpdatedChild();
    }
}

//***Part3.1
private ScenarioTreeNode BuildSproute(ScenarioTreeNode node, float priority)
{
    // Tries the rule's next options while node's sprout priority exceeds priority; a candidate
    // that fails emulation has its phase removed. The loop ends only when a candidate is built or
    // the priority no longer exceeds the threshold. The result points to node as parent but is not
    // in its child list; the caller links it.
    while (node.GetSproutPriority() > priority)
    {
        GrowRule growRule = node.growRule.BuildNextRule();
        if (growRule != null)
        {
            ScenarioTreeNode siblingCandidate = BuildNode(node, growRule, false);
            if (siblingCandidate != null)
            {
                siblingCandidate.downSplitSuppression = node.downSplitSuppression * siblingCandidate.GetSplitTimeReduction();
                return siblingCandidate;
            }
            // фаза провалилась
            node.growRule.RemovePhaseUsed(growRule); 
        }
    }
    return null;
}

//***Part 5
//***Part 3.2
// попадание сюда закончается одним из двух вариантов - newNode != null, или rule.IsNext() == false
private ScenarioTreeNode BuildNode(ScenarioTreeNode parent, GrowRule growRule, bool isRoot)
{
    // Emulates a new node from parent's state with the strategy growRule builds for the parent's
    // hero, without adding it to the child list. Null on Fail; otherwise it has no children, so
    // its estimation is its own delta times its time discount, and obsoleteReduction starts at 1.
    ScenarioTreeNode newNode = new ScenarioTreeNode();
    newNode.parent = parent;
    newNode.growRule = growRule;

    StrategyScenario selfStrategy = growRule.BuildStrategy(parent.selfStrategy.selfIndex, parent.state);
    StrategyResult res = EmulateNode(newNode, selfStrategy, isRoot);
    if (res == StrategyResult.Fail)
        return null;

    newNode.estimation = newNode.estimationDelta * newNode.timeReduction;
    newNode.obsoleteReduction = 1;

    return newNode;
}

/// <summary>
/// Re-emulates an existing node in place. Children inherit its old obsolescence (0.7 on the node
/// and 0.7 on a child leaves the child at 0.49), the node resets to 1, and its estimation is
/// rebuilt from its delta and best child. Returns Run when rebuilt, Fail on failure, and Success
/// early with nothing else updated when no state time passed; Grow only compares against Fail.
/// </summary>
public StrategyResult ActualizeNode(ScenarioTreeNode node, StrategyScenario selfStrategy, bool isRoot)
{
    // *** fail stategy
    StrategyResult res = EmulateNode(node, selfStrategy, isRoot);
    if (res == StrategyResult.Fail)
        return StrategyResult.Fail;

    // что-то ребенкам оставить не получилось
    if (node.state.time == node.parent.state.time)
        return StrategyResult.Success;
                
    // *** split suppression
    if (node.splitted == false)
        node.downSplitSuppression = node.parent.downSplitSuppression * node.GetSplitTimeReduction();

    // *** obsolete reduction
    for (ScenarioTreeNode child = node.child; child!= null; child = child.sibling)
        child.obsoleteReduction *= node.obsoleteReduction;
    node.obsoleteReduction = 1;

    // *** update estimation
    node.estimation = node.estimationDelta; 
    if (node.child != null)
    {
        ScenarioTreeNode bestBranch = node.GetBestBranch();
        node.estimation += bestBranch.estimation * bestBranch.obsoleteReduction;
        node.sproutPriority = node.GetSproutPriority();                
        node.child.UpdatedParent();
    }
    node.estimation *= node.timeReduction;

    return StrategyResult.Run;
}

/// <summary>
/// Runs a node's scenario from poolManager.Copy of the parent's state and new instances of the
/// parent's secondary strategies, so ticking them leaves the parent's for its other children. Each
/// step ticks the hero's strategy, towers, teammates, enemies, then the engine, and multiplies
/// timeReduction by timeK, giving timeK to the n after n steps. On the first non-Run result
/// everything is stored in the node and scored; the others are not ticked on that final step.
/// </summary>
private StrategyResult EmulateNode(ScenarioTreeNode node, StrategyScenario selfStrategy, bool isRoot)
{
    float timeReduction = 1;
    // *** actualize state
    StateWorld state = poolManager.Copy(node.parent.state);
    // *** actualize secondary strategies
    // !!!возможно очень большие траты, но вроде бы это потребуется для адекватной оценки хода парента
    StrategyTowerEmulator towerStrategy1 = CopyStrategyTower(node.parent.towerStrategy1);
    StrategyTowerEmulator towerStrategy2 = CopyStrategyTower(node.parent.towerStrategy2);
    StrategyScenario teammateStrategy1 = node.parent.teammateStrategy1 == null ? null : new StrategyScenario(node.parent.teammateStrategy1);
    StrategyScenario teammateStrategy2 = node.parent.teammateStrategy2 == null ? null : new StrategyScenario(node.parent.teammateStrategy2);
    StrategyHeroEmulator heroStrategy1 = CopyStrategyEnemy(node.parent.heroStrategy1);
    StrategyHeroEmulator heroStrategy2 = CopyStrategyEnemy(node.parent.heroStrategy2);
    StrategyHeroEmulator heroStrategy3 = CopyStrategyEnemy(node.parent.heroStrategy3);
    ScenarioTreeNode teammatePlan1 = node.parent.teammatePlan1;
    ScenarioTreeNode teammatePlan2 = node.parent.teammatePlan2;
    // *** emulate step by step
    engine.cmdQueue.Clear();
    while (true)
    {                
        StrategyResult res = selfStrategy.Tick(engine.cmdQueue, world, state, dt);
        if (res != StrategyResult.Run) // и success и fail
        {
            node.state = state;
            node.timeReduction = timeReduction;
            node.selfStrategy = selfStrategy;
            node.towerStrategy1 = towerStrategy1;
            node.towerStrategy2 = towerStrategy2;
            node.teammateStrategy1 = teammateStrategy1;
            node.teammateStrategy2 = teammateStrategy2;
            node.teammatePlan1 = teammatePlan1;
            node.teammatePlan2 = teammatePlan2;
            node.heroStrategy1 = heroStrategy1;
            node.heroStrategy2 = heroStrategy2;
            node.heroStrategy3 = heroStrategy3;
            node.stateEstimation = CalcStateEstimation(selfStrategy.selfIndex, world,state);
            // Phases from NovaFour on get 3 added to the state score, which raises estimationDelta
            // too.
            if (node.growRule.GetPhase() >= GrowRule.Phase.NovaFour)
                node.stateEstimation += 3;
            node.estimationDelta = node.stateEstimation - node.parent.stateEstimation;
            node.UpdateRule(world, isRoot);
            return res;
        }

        // *** strategy estimation
        if (towerStrategy1 != null)
            towerStrategy1.Tick(engine.cmdQueue, world, state, dt);
        if (towerStrategy2 != null)
            towerStrategy2.Tick(engine.cmdQueue, world, state, dt);
        if (teammateStrategy1 != null) 
        {
            // A failing teammate strategy is dropped; a succeeding one moves its plan to the
            // plan's best branch and builds the next strategy there for the current emulated
            // state, or drops the teammate when no branch remains. Plans are shared node
            // references.
            StrategyResult tStrategy1Result = teammateStrategy1.Tick(engine.cmdQueue, world, state, dt);
            if (tStrategy1Result == StrategyResult.Fail) 
                teammateStrategy1 = null;
            else if (tStrategy1Result == StrategyResult.Success) 
            {
                teammatePlan1 = teammatePlan1.GetBestBranch();
                teammateStrategy1 = teammatePlan1 == null ? null : teammatePlan1.growRule.BuildStrategy(teammateStrategy1.selfIndex, state);
            }
        }
        if (teammateStrategy2 != null)
        {
            StrategyResult tStrategy2Result = teammateStrategy2.Tick(engine.cmdQueue, world, state, dt);
            if (tStrategy2Result == StrategyResult.Fail) 
                teammateStrategy2 = null;
            else if (tStrategy2Result == StrategyResult.Success) 
            {
                teammatePlan2 = teammatePlan2.GetBestBranch();
                teammateStrategy2 = teammatePlan2 == null ? null : teammatePlan2.growRule.BuildStrategy(teammateStrategy2.selfIndex, state);
            }
        }
        if (heroStrategy1 != null) heroStrategy1.Tick(engine.cmdQueue, world, state, dt);
        if (heroStrategy2 != null) heroStrategy2.Tick(engine.cmdQueue, world, state, dt);
        if (heroStrategy3 != null) heroStrategy3.Tick(engine.cmdQueue, world, state, dt);

        // *** tick world
        engine.Tick(state);

        // *** time reduction
        timeReduction *= timeK;
    }
}


/// <summary>
/// Scores a state for selfIndex's team over living units from index Hero up to Neutral: square root
/// of health fraction times 100, raised by up to 1% per active slot 1 to 3 ready within 3000, plus
/// LifeCost; allies add, others subtract. Example: 25% health gives 50, a slot ready now adds 0.5
/// to 50.5, one 1500 away adds 50.5 × 1500 / 300000 ≈ 0.25; bonuses compound on the running value.
/// </summary>
public static float CalcStateEstimation(int selfIndex, World world, StateWorld state)
{
    float estimation = 0;
    Unit self = world.GetUnit(selfIndex);
    int indexMin = world.unitsIndexByType[(int)UnitType.Hero];
    int indexMax = world.unitsIndexByType[(int)UnitType.Neutral];
    for (int i = indexMin; i < indexMax; i++) 
    {
        StateUnit u = state.GetUnit(i);
        if (!u.IsAlive())
            continue;

        Unit unit = world.GetUnit(i);

        // base health point
        float baseValue = (float)Math.Sqrt(u.Helth*1.0f/unit.states.maxHealth);
        baseValue *= 100;
            
        // need for abilities
        for (int slotId = 1; slotId <= 3; slotId++) 
        {
            AbilitySlot slot = unit.GetActiveSlot(slotId);
            int dReadiness = Math.Max(0,u.GetSlotState(slot, state.time).readiness - state.time);
            if (dReadiness < 3000)
                baseValue += baseValue*(3000-dReadiness)/(300*1000); // если до досупности способности меньше 3 секунд, то увеличиваем
        }
            
        // load of live
        baseValue += LifeCost;
                                        
        if (unit.IsInTeam(self))
            estimation += baseValue;
        else
            estimation -= baseValue;
    }
    return estimation;
}


//***Part5.-1
private StrategyTowerEmulator CopyStrategyTower(StrategyTowerEmulator tStrategy)
{
    // An absent emulator stays absent; otherwise a new instance is built from it.
    if (tStrategy == null)
        return null;
    return new StrategyTowerEmulator(tStrategy);
}
private StrategyHeroEmulator CopyStrategyEnemy(StrategyHeroEmulator eStrategy)
{
    if (eStrategy == null)
        return null;
    return new StrategyHeroEmulator(eStrategy);
}
}

//***Part5.-2a
#region heroStrategyEmulator
protected class StrategyHeroEmulator
{
    /// <summary>
    /// Drives an enemy hero in prediction by simple rules. TargetSelectDelay is how long a target
    /// is kept, RunExtrapolationTime how long after moveStartTime the hero keeps going along
    /// direction; MaxDist2 and Dist2Threshold are squared distances of 7 and 3 units.
    /// </summary>
    const int TargetSelectDelay = 1500;
    const int RunExtrapolationTime = 300;
    const float MaxDist2 = 49;
    const float Dist2Threshold = 9;

    public StrategyHeroEmulatorContext context;
    public int selfIndex;
    public int targetIndex;
    public int lastTargetSelectTime;
    public int moveStartTime;
    public Vector2D direction;

    public StrategyHeroEmulator(StrategyHeroEmulatorContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// Fill copies all six fields, so copies share the context object.
    /// </summary>
    public StrategyHeroEmulator(StrategyHeroEmulator strategy)
    {
        Fill(strategy);
    }
                
    public void Fill(StrategyHeroEmulator strategy)
    {
        context = strategy.context;
        selfIndex = strategy.selfIndex;
        targetIndex = strategy.targetIndex;
        lastTargetSelectTime = strategy.lastTargetSelectTime;
        moveStartTime = strategy.moveStartTime;
        direction = strategy.direction;
    }

    #region isInFear
    bool isInFear(Unit self, StateUnit selfState, World world, StateWorld state)
    {
        // Counts living heroes within 6 units (squared 36), self not excluded, by team; fear when
        // health is at most 30% or enemies outnumber allies by two or more, e.g. 1 ally and 3
        // enemies (3 > 2).
        int allyCount=0;
        int enemyCount=0;

        int indexMin = world.unitsIndexByType[(int)UnitType.Hero];
        int indexMax = world.unitsIndexByType[(int)UnitType.Neutral];
        for (int i = indexMin; i < indexMax; i++) 
        {
            StateUnit u = state.GetUnit(i);
            if (!u.IsAlive())
                continue;

            float dst2 = (u.Position - selfState.Position).Magnitude2();            
            if (dst2 > 6*6)
                continue;

            Unit unit = world.GetUnit(i);

            if (unit.IsInTeam(self))
                allyCount++;
            else
                enemyCount++;
        }

        float health = selfState.Helth*1.0f/self.states.maxHealth;
        return (health <= 0.3f || enemyCount > allyCount + 1);
    }
    #endregion
                
    //target selection
    int SelectTarget(Unit self, StateUnit selfState, World world, StateWorld state)
    {
        // cell contens enemy in range
        int targetIndex = -1; 
        // Among valid enemies within MaxDist2, priority is maxHealth / (health + 100) over squared
        // distance floored at 9, so all targets closer than 3 count as at 3. Example: maxHealth
        // 1000, health 100 at distance 2 gives 1000/200/9 ≈ 0.56; full health there gives ≈ 0.10.
        // Returns −1 when nothing qualifies.
        float maxPriority = 0;

        int indexMin = world.unitsIndexByType[(int)UnitType.Hero];
        int indexMax = world.unitsIndexByType[(int)UnitType.Neutral];
        for (int i = indexMin; i < indexMax; i++) 
        {
            Unit unit = world.GetUnit(i);
            if (unit.IsInTeam(self))
                continue;

            StateUnit u = state.GetUnit(i);
            if (!u.IsValidTargetFor(self.team.id))
                continue;

            float dst2 = (u.Position - selfState.Position).Magnitude2();            
            if (dst2 > MaxDist2) // перебор
                continue;
                                                                                    
            float dst2Adpt = Math.Max(dst2, Dist2Threshold); // расстояния от 0 до поточности одинаково
            float tgtHealth = unit.states.maxHealth * 1.0f / (u.Helth + 100);

            float priority = tgtHealth / dst2Adpt;                            
            
            if (priority > maxPriority)
            {
                maxPriority = priority;
                targetIndex = i;                
            }
        }        
        return targetIndex;
    }

    //tick
    public void Tick(CommandQueue commandQueue, World world, StateWorld state, int dt)
    {
        // Busy or dead heroes do nothing; a recent run continues if the step stays on the map;
        // fear moves toward the team base; otherwise the target is refreshed every
        // TargetSelectDelay or when invalid. Slots are tried from 3 down to 0, casting the first
        // in range (ability range plus target size) and ready; slot 0 out of range moves toward
        // the target.
        StateUnit self = state.GetUnit(selfIndex);
            
        // busy check
        if (self.BusyToTime > state.time)
            return;

        if (!self.IsAlive())
            return;
                
        Unit selfUnit = world.GetUnit(selfIndex);

        // run extrpolation
        if (moveStartTime + RunExtrapolationTime > state.time && direction.Magnitude2() > 0.01)
        {
            Vector2D move = (direction * self.Speed * dt);
            if (selfUnit.map.NodeForPoint(self.Position + move) != null) 
            {
                commandQueue.PushCommandMove(selfIndex, move, dt);
                return;
            }
        }
            
        // fear check
        if (isInFear(selfUnit, self, world, state)) 
        {
            Vector2D newDirection = (context.GetBasePosition(selfUnit) - self.Position).Normalize();
            Vector2D move = (newDirection * self.Speed * dt);
            if (selfUnit.map.NodeForPoint(self.Position + move) != null) 
                commandQueue.PushCommandMove(selfIndex, move, dt);
            return;
        }
                            
        // select target, if necessary
        if (targetIndex < 0 || lastTargetSelectTime + TargetSelectDelay <= state.time)
        {
            targetIndex = SelectTarget(selfUnit, self, world, state);
            lastTargetSelectTime = state.time;
        }

        if (targetIndex < 0)
            return;

        Unit target = world.GetUnit(targetIndex);
        StateUnit t = state.GetUnit(targetIndex);

        // if target invalid again select
        if (!t.IsValidTargetFor(selfUnit.team.id)) 
        {
            targetIndex = SelectTarget(selfUnit, self, world, state);
            lastTargetSelectTime = state.time;
            if (targetIndex < 0)
                return;
            target = world.GetUnit(targetIndex);
            t = state.GetUnit(targetIndex);
        }

        // rebuid strategy
        for (int slotId = 3; slotId >= 0; slotId--) 
        {
            int skillSynonim = self.GetSlotSynonim(slotId, state.time);
            AbilitySlot slot = selfUnit.GetActiveSlot(skillSynonim);
            StateSlot slt = self.GetSlotState(slot, state.time);
            IAbilityDescription stage = slot.GetAbilityDescription(slt.stage);
            //self range
            float range = stage.GetRange() + target.states.size;                    
            Vector2D deltaPosition = t.Position - self.Position;            
            // can we cast
            if (deltaPosition.Magnitude2() < range*range) 
            {
                if (state.time >= slt.readiness) 
                {
                    commandQueue.PushCommandAbility(selfIndex, skillSynonim, new AbilityTarget(targetIndex, t.Position));
                    return;
                }
            }
            // move to target
            else if (slotId == 0) 
            {
                Vector2D move = deltaPosition.Normalize() * (self.Speed*dt);
                // can we move
                if (selfUnit.map.NodeForPoint(self.Position + move) != null) 
                    commandQueue.PushCommandMove(selfIndex, move, dt);
            }
        }
    }
}
#endregion

//***Part5.-2b
#region aiStratagyContext 
// частный случай контекста, ограниченный случаем прогноза
protected class StrategyHeroEmulatorContext
{
    /// <summary>
    /// Indexed by unit.team.index; the array reference is kept as given.
    /// </summary>
    private readonly Vector2D[] teamBasePositions;

    public StrategyHeroEmulatorContext(Vector2D[] teamBasePositions)
    {
        this.teamBasePositions = teamBasePositions;
    }

    public Vector2D GetBasePosition(Unit unit)
    {
        return teamBasePositions[unit.team.index];
    }
}
#endregion 

//***Part5.-2c
#region TacticalFightPrediction
protected partial class StrategyTacticalFightPrediction
{
    private const int RegenSlotId = 4; // слот реги в юнитах

    private readonly AiStrategyContext aiStrategyContext;
    private readonly ScenarioTreeManager scenarioTreeManager;

    private StrategyScenario planStrategy;
    private ScenarioTreeNode root;
    private int lastActualizeTime;
    private int lastBrunchTime;
}
#endregion

//***Part5.-2d
#region scenarioEmulator
protected class StrategyScenario 
{
    /// <summary>
    /// slotId ≥ 0 means cast that slot on targetIndex before timeTill, a negative slotId means move
    /// along direction until timeTill, and int.MinValue marks an issued cast; the default
    /// constructor leaves a move-only scenario with no hero or target.
    /// </summary>
    public int selfIndex;
    public int targetIndex;
    public int slotId;
    public int timeTill;
    public Vector2D direction;
        
    public StrategyScenario()
    {
        slotId = -1;
        selfIndex = -1;
        targetIndex = -1;
    }

    public StrategyScenario(StrategyScenario strategy)
    {
        selfIndex = strategy.selfIndex;
        targetIndex = strategy.targetIndex;
        slotId = strategy.slotId;
        timeTill = strategy.timeTill;
        direction = strategy.direction;
    }

    public void Actualize(Actualizer actualizer)
    {
        selfIndex = actualizer.ActualizeIndex(selfIndex);
        targetIndex = actualizer.ActualizeIndex(targetIndex);
    }

    /// <summary>
    /// Fail when the hero is dead, timeTill passes before the cast, the target is invalid, the slot
    /// cannot be ready by timeTill, the target is out of reach in time, or a move leaves the map;
    /// Run while busy or progressing; Success on the first non-busy tick after the cast, or when a
    /// move scenario reaches timeTill.
    /// </summary>
    public StrategyResult Tick(CommandQueue commandQueue, World world, StateWorld state, int dt)
    {
        StateUnit self = state.GetUnit(selfIndex);

        if (!self.IsAlive())
            return StrategyResult.Fail;

        if (self.BusyToTime > state.time)
            return StrategyResult.Run;

        if (slotId == int.MinValue)
            return StrategyResult.Success;

        // targetActive
        Unit unit = world.GetUnit(selfIndex);
        if (slotId >= 0) 
        {
            if (state.time >= timeTill || targetIndex < 0)
                return StrategyResult.Fail;

            Unit targetUnit = world.GetUnit(targetIndex);
            StateUnit target = state.GetUnit(targetIndex);

            if (!target.IsValidTargetFor(unit.team.id))
                return StrategyResult.Fail;

            int skillSynonim = self.GetSlotSynonim(slotId, state.time);
            AbilitySlot slot = unit.GetActiveSlot(skillSynonim);
            StateSlot slt = self.GetSlotState(slot, state.time);
            IAbilityDescription stage = slot.GetAbilityDescription(slt.stage);
            if (slt.readiness > timeTill)
                return StrategyResult.Fail;

            if (stage.GetAbilityType() == AbilityType.ToSelf)                        
            {
                if (state.time >= slt.readiness)
                {
                    // A self-cast ability is cast on the hero itself, whatever the target index.
                    commandQueue.PushCommandAbility(selfIndex, skillSynonim, new AbilityTarget(selfIndex, self.Position));
                    slotId = int.MinValue;
                }
                return StrategyResult.Run;
            }

            // strategy slot range
            float range = stage.GetRange() + targetUnit.states.size;
            // rangeLeft adds the distance coverable before timeTill: range 2, 500 time units left
            // and speed 0.004 give 4, so a target 5 away (C = 25 > 16) fails at once.
            float rangeLeft = range + (timeTill - state.time) * self.Speed;
            float C = (target.Position - self.Position).Magnitude2();
            if (C > rangeLeft*rangeLeft)
                return StrategyResult.Fail;
                        
            // test - cast if time right
            float range4Cast = range*range;
            if (C <= range4Cast)
            {
                if (state.time >= slt.readiness) 
                {
                    commandQueue.PushCommandAbility(selfIndex, skillSynonim, new AbilityTarget(targetIndex, target.Position));
                    slotId = int.MinValue;
                    return StrategyResult.Run;
                }

                // In range but not ready, the hero holds if within max(0.8 × range + target size,
                // sizes + 0.1): range 5 and sizes 0.5 give max(4.5, 1.1) = 4.5, so between 4.5 and
                // 5.5 it keeps closing in.
                float coeffDistOp = 0.8f;
                // test - do not crush into target while waiting
                float range4AllyTarget = coeffDistOp*stage.GetRange() + targetUnit.states.size;
                float C1 = unit.states.size + targetUnit.states.size + 0.1f;
                C1 = Math.Max(C1, range4AllyTarget);
                C1 *= C1;
                if (C <= C1)
                    return StrategyResult.Run;
            }

            // need to move closer if ready
            direction = (target.Position - self.Position).Normalize();
        }
        else if (state.time >= timeTill)
            return StrategyResult.Success;

        // move
        if (direction.Magnitude2() > 0.01 ) 
        {
            Vector2D move = direction * (self.Speed*dt);
            if (unit.map.NodeForPoint(self.Position + move) == null)
                return StrategyResult.Fail;

            commandQueue.PushCommandMove(selfIndex, move, dt); // dt = tactical tick time
        } 
        return StrategyResult.Run;
    }
}
#endregion 

//***Part5.-3
protected class ScenarioTreeNode 
{
    // обе константы держим здесь, чтобы обе были определены в рантайме
    #region Estimation
    public const double EstimationTimeReduction = 0.65;
    public const double EstimationObsoleteReduction = 0.7; 
    #endregion

    #region Grow
    /// <summary>
    /// A node whose timeReduction equals EstimationTimeReduction gets exactly GrowTimeReduction
    /// from GetGrowTimeReduction and SplitTimeReduction from GetSplitTimeReduction; the obsolete
    /// pair relates the same way.
    /// </summary>
    public const double GrowTimeReduction = 0.75;
    public const double GrowObsoleteReduction = 0.3;
    #endregion

    private const double SplitTimeReduction = 0.2;

    public ScenarioTreeNode parent;
    public ScenarioTreeNode sibling;
    public ScenarioTreeNode child;
    public StateWorld state;
    public StrategyScenario selfStrategy;
    public StrategyTowerEmulator towerStrategy1;
    public StrategyTowerEmulator towerStrategy2;
    public ScenarioTreeNode teammatePlan1;
    public ScenarioTreeNode teammatePlan2;
    public StrategyScenario teammateStrategy1;
    public StrategyScenario teammateStrategy2;
    public StrategyHeroEmulator heroStrategy1;
    public StrategyHeroEmulator heroStrategy2;
    public StrategyHeroEmulator heroStrategy3;
    public GrowRule growRule;
    public float stateEstimation;
    public float estimationDelta;
    public float estimation;
    public float timeReduction;
    /// <summary>
    /// Below 1 marks the node for re-emulation and scales its estimation when siblings are ranked.
    /// </summary>
    public float obsoleteReduction;
    public bool splitted;
    public float sproutPriority;
    public float upSplitSuppression;
    public float downSplitSuppression;
    
    #region splitTimeReduction helpers
    /// <summary>
    /// Exponents are about 0.668 (ln 0.75 / ln 0.65), 3.376 (ln 0.3 / ln 0.7) and 3.736 (ln 0.2 /
    /// ln 0.65); timeReduction 0.4225, two steps of 0.65, maps to grow 0.5625 and split 0.04.
    /// </summary>
    private static readonly double GrowTimeReductionK = Math.Log(GrowTimeReduction, EstimationTimeReduction);
    private static readonly double GrowObsoleteReductionK = Math.Log(GrowObsoleteReduction, EstimationObsoleteReduction);
    private static readonly double SplitTimeReductionK = Math.Log(SplitTimeReduction, EstimationTimeReduction);
    #endregion

    public float GetGrowObsoleteReduction()
    {
        return (float)Math.Pow(obsoleteReduction, GrowObsoleteReductionK);
    }

    public float GetGrowTimeReduction()
    {
        return (float)Math.Pow(timeReduction, GrowTimeReductionK);
    }

    public float GetSplitTimeReduction()
    {
        return (float)Math.Pow(timeReduction, SplitTimeReductionK);
    }

    /// <summary>
    /// The rule is actualized against the parent's current state before building a strategy for the
    /// parent's hero.
    /// </summary>
    public StrategyScenario BuildStrategy(World world)
    {        
        growRule.Actualize(parent.selfStrategy.selfIndex, world, parent.state);
        StrategyScenario selfStrategy = growRule.BuildStrategy(parent.selfStrategy.selfIndex, parent.state);
        return selfStrategy;
    }

    public void UpdateRule(World world, bool allowMove)
    {
        growRule.Update(selfStrategy.selfIndex, state, world, allowMove);
    }

    //***Part5.-2e
    public void UpdatedChild()
    {
        sproutPriority = 0;
        if (splitted) // срезаем расщепление, если мы обновляем ребенка
            upSplitSuppression = 1;

        estimation = estimationDelta;
        if (child != null)
        {
            if (splitted == false) 
                upSplitSuppression = child.upSplitSuppression * child.GetSplitTimeReduction();

            sproutPriority = GetSproutPriority();
            ScenarioTreeNode bestBranch = GetBestBranch();
            estimation += bestBranch.estimation * bestBranch.obsoleteReduction;            
        }
        estimation *= timeReduction;
    }

    /// <summary>
    /// Pushes downSplitSuppression down the first-child chain until a split node or a leaf;
    /// siblings along the chain are not updated.
    /// </summary>
    public void UpdatedParent()
    {
        if (splitted)
            return;

        downSplitSuppression = parent.downSplitSuppression * GetSplitTimeReduction();
        if (child == null)
            return;

        sproutPriority = GetSproutPriority();
        child.UpdatedParent();
    }

    /// <summary>
    /// An unsplit node multiplies growRule.GetNextPriority by one minus the larger suppression: 0.8
    /// with down 0.2 and up 0.5 gives 0.4. Split nodes are not damped.
    /// </summary>
    public float GetSproutPriority()
    {
        // ** считаем приоритет отводка
        float priority = growRule.GetNextPriority(); 
        if (priority > 0 && splitted == false)
        {
            float maxSplit = downSplitSuppression > upSplitSuppression ? downSplitSuppression : upSplitSuppression;
            priority *= (1- maxSplit); // если ветка расщеплялась, то подавляем строительство новых ветвей
        }
        return priority;
    }

    /// <summary>
    /// Highest obsoleteReduction × estimation wins, the first on ties; null when childless.
    /// </summary>
    public ScenarioTreeNode GetBestBranch()
    {
        float bestBranchPriority = float.MinValue;
        ScenarioTreeNode bestBranchCandidate = null;
        for (ScenarioTreeNode child = this.child; child != null; child = child.sibling)
        {
            float priority = child.obsoleteReduction * child.estimation;
            if (priority > bestBranchPriority) 
            {
                bestBranchPriority = priority;
                bestBranchCandidate = child;
            }
        }
        return bestBranchCandidate;
    }
}

}}}
