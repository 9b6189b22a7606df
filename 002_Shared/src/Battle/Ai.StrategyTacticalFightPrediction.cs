/*
 * Keeps a scenario tree for one unit's tactical fight plan and turns that plan into commands.
 * PrepareAndCalcEstimation re-initializes the tree manager and rechecks the current root against
 * the new state. It steps down to the best branch until the check succeeds, rebuilds the tree if
 * it fails, grows it under a budget, stores the root and plan in aiStrategyContext under the
 * unit's id, and returns the root's estimation. Tick acts on that plan, so it does nothing until a
 * root exists. OnNewTick expires the stored plan, and later the tree itself, when
 * PrepareAndCalcEstimation has not run for a while.
 */
using System;

namespace Shared.Battle
{
  public abstract partial class Common
  {
    protected partial class Ai
    {
      protected partial class StrategyTacticalFightPrediction
      {
        public StrategyTacticalFightPrediction(AiStrategyContext aiStrategyContext)
        {
          this.aiStrategyContext = aiStrategyContext;
          // The tree manager is created once and reused by every later call;
          // PrepareAndCalcEstimation re-initializes it with the current world each time.
          scenarioTreeManager = new ScenarioTreeManager();
        }

        /// <summary>
        /// Passes the actualizer to the current plan; does nothing before the first
        /// PrepareAndCalcEstimation or after OnNewTick has dropped the plan.
        /// </summary>
        public void Actualize(Actualizer actualizer)
        {
          if (planStrategy != null)
          {
            planStrategy.Actualize(actualizer);
          }
        }

        /// <summary>
        /// Draws the debug view: a "Nav" batch that shows the nav mesh when selected, a timeline
        /// with the root at its right end and the best node placed by elapsed time, and then the
        /// scenario tree.
        /// </summary>
        private void Visualize(int selfIndex, World world, StateWorld state)
        {
          Unit self = world.GetUnit(selfIndex);
          VisualizerClient visualizer = GetVizualizer();
          visualizer.Connect();
          // Returning before Reset leaves the last drawn frame on screen while paused.
          if (visualizer.IsPaused()) return;
          visualizer.Reset();

          int batchId = 0;
          VisualizerDrawer drawerForText = visualizer.GetDrawer(1);
          visualizer.BatchStart(batchId++);
          drawerForText.DrawRect(1, new Vector2D(12, 32), new Vector2D(46, 16), VisualizerDrawer.Color.BlueLight, false);
          drawerForText.DrawText(1, new Vector2D(15, 45), "Nav", -1f, VisualizerDrawer.Color.Black);
          visualizer.BatchNotSelected();
          drawerForText.DrawRect(0, new Vector2D(10, 30), new Vector2D(50, 20), VisualizerDrawer.Color.Gray, false);
          visualizer.BatchSelected();
          drawerForText.DrawRect(0, new Vector2D(10, 30), new Vector2D(50, 20), VisualizerDrawer.Color.Purple, false);
          visualizer.BatchBodyStart();
          visualizer.GetSceneDrawer().DrawNavMesh(0, self.map, true);
          visualizer.BatchEnd();

          float nodesWidth = 250f;
          // Share of the span from the last branch switch to the root's time that has already
          // passed, scaled to 250. Example: lastBrunchTime 1000, state.time 1500, root.state.time
          // 3000 gives 500 * 250 / 2000 = 62.5.
          float bestNodeWidth = (state.time - lastBrunchTime) * nodesWidth / (root.state.time - lastBrunchTime);
          float leftOfsset = 140;
          drawerForText.DrawLine(0, new Vector2D(leftOfsset, 15), new Vector2D(leftOfsset + nodesWidth, 15), VisualizerDrawer.Color.Black);
          visualizer.BatchStart(batchId++);
          drawerForText.DrawCircle(1, new Vector2D(leftOfsset - 5, 15), 8, VisualizerDrawer.Color.GreenLight, false);
          drawerForText.DrawCircle(0, new Vector2D(leftOfsset - 5, 15), 10, VisualizerDrawer.Color.Gray, false);
          visualizer.BatchEnd();

          VisualizationHelper.DrawNodePointer(ref batchId, scenarioTreeManager.GetWorld(), root, new Vector2D(leftOfsset + nodesWidth + 5f, 15), visualizer, drawerForText, VisualizerDrawer.Color.BlueLight, 10f);
          ScenarioTreeNode possibleBestNode = scenarioTreeManager.BuildParent(state, new StrategyScenario(planStrategy));
          VisualizationHelper.DrawNodePointer(ref batchId, world, possibleBestNode, new Vector2D(leftOfsset + bestNodeWidth, 15), visualizer, drawerForText, VisualizerDrawer.Color.Gray, 10f);
          VisualizationHelper.DrawNodePointer(ref batchId, scenarioTreeManager.GetWorld(), root.parent, new Vector2D(0, 0), visualizer, visualizer.GetSceneDrawer(), VisualizerDrawer.Color.Gray, 0.8f);
          VisualizationHelper.VisualizeScenarioNode(root, ref batchId, scenarioTreeManager.GetWorld(), new Vector2D(0, 0), 0f, 3.1415927f, visualizer, 0.8f, 10f, true, false, 1f);

          visualizer.Redraw();
        }

        /// <summary>
        /// Two expiry stages measured from the last PrepareAndCalcEstimation. Example: with
        /// lastActualizeTime 2000, time 2200 only removes this unit's entries from the context, so
        /// other code stops using a stale plan; time 3100 also drops the tree and plan, so the next
        /// call rebuilds from scratch.
        /// </summary>
        public void OnNewTick(int selfIndex, World world, StateWorld state)
        {
          Unit self = world.GetUnit(selfIndex);
          if (state.time > lastActualizeTime + 150)
          {
            aiStrategyContext.plans[self.id] = null;
            aiStrategyContext.planStrategies[self.id] = null;
            if (state.time > lastActualizeTime + 1000)
            {
              root = null;
              planStrategy = null;
            }
          }
        }

        public float PrepareAndCalcEstimation(int selfIndex, World world, StateWorld state, int dt)
        {
          // Must run first: BuildParent, ActualizeNode and Grow below all work on the world and
          // state given here.
          scenarioTreeManager.Init(selfIndex, world, state, dt, aiStrategyContext);

          if (root != null)
          {
            DBG.Diagnostics.Assert(planStrategy.selfIndex == selfIndex, "StrategyTacticalFightPrediction : planStrategy : Wrong self index!!!");

            root.parent = scenarioTreeManager.BuildParent(state, planStrategy);
            // Older trees lose weight at a factor of 0.7 per 1000 time units since the last call.
            // Example: 500 elapsed gives 0.7^0.5 ≈ 0.837.
            root.obsoleteReduction *= (float)Math.Pow(0.7, 0.001 * (state.time - lastActualizeTime));
            root.growRule.Actualize(selfIndex, world, state);

            for (; ; )
            {
              // Each pass either stops on Fail or Success or descends one level, so the loop ends
              // once the tree runs out of branches.
              var result = scenarioTreeManager.ActualizeNode(root, new StrategyScenario(planStrategy), true);
              if (result == StrategyResult.Fail)
              {
                // A failed root is discarded; the root == null block below builds a new tree.
                root = null;
                break;
              }
              if (result == StrategyResult.Success)
              {
                break;
              }

              // Neither Fail nor Success: the best branch becomes the root. It takes over the old
              // root's parent, multiplies in its obsoleteReduction, resets both split suppressions
              // to 1 and rebuilds the plan from itself. lastBrunchTime marks the switch, and
              // Visualize uses it as the timeline's left end.
              var bestBranch = root.GetBestBranch();
              if (bestBranch == null)
              {
                root = null;
                break;
              }

              scenarioTreeManager.ResetToBestBrunch(bestBranch);
              bestBranch.parent = root.parent;
              bestBranch.obsoleteReduction *= root.obsoleteReduction;
              root = bestBranch;
              root.splitted = true;
              root.downSplitSuppression = 1f;
              root.upSplitSuppression = 1f;
              planStrategy = root.BuildStrategy(world);
              lastBrunchTime = state.time;
            }
          }

          // A new tree starts from the last plan if one survives, otherwise from an empty
          // StrategyScenario bound to this unit.
          if (root == null)
          {
            scenarioTreeManager.Clear();
            if (planStrategy == null)
            {
              planStrategy = new StrategyScenario();
              planStrategy.selfIndex = selfIndex;
            }

            GrowRule growRule = new GrowRule(selfIndex, world, state, planStrategy);
            root = scenarioTreeManager.BuildRoot(state, planStrategy, growRule);
            planStrategy = growRule.BuildStrategy(selfIndex, state);
            lastBrunchTime = state.time;
          }
          // Recorded on every call; OnNewTick's expiry and the decay above both measure from it.
          lastActualizeTime = state.time;

          // BuildRoot may still have produced no root, in which case there is nothing to grow or
          // store.
          if (root == null) return 0.0f;

          // At most 10 Grow calls, and fewer once Grow has used up the 15000 budget passed by
          // reference. Example: if each call spends 4000, the fourth call leaves the budget at or
          // below zero and the loop stops.
          int growCounter = 0;
          int maxGrowTickRest = 15000;
          while (maxGrowTickRest > 0 && growCounter < 10)
          {
            growCounter++;
            scenarioTreeManager.Grow(root, ref maxGrowTickRest);
          }

          Visualize(selfIndex, world, state);

          // Keyed by unit id, the same keys OnNewTick clears.
          aiStrategyContext.plans[world.GetUnit(selfIndex).id] = root;
          aiStrategyContext.planStrategies[world.GetUnit(selfIndex).id] = planStrategy;

          return root.estimation;
        }

        /// <summary>
        /// Returns false while there is no tree. A ready regen slot plus health below 70% takes
        /// priority over the plan. Otherwise the plan pushes its commands, and the return value
        /// reports whether the grow rule's phase is not None.
        /// </summary>
        public bool Tick(CommandQueue commandQueue, int selfIndex, World world, StateWorld state, int dt)
        {
          if (root == null) return false;

          Unit unit = world.GetUnit(selfIndex);
          StateUnit unitState = state.GetUnit(selfIndex);
          if (unitState.GetSlotState(unit.GetActiveSlot(RegenSlotId), state.time).readiness <= state.time)
          {
            // The 1.0f factor makes the division floating point. Example: 600 of 1000 health gives
            // 0.6, which triggers regen.
            float healthPercent = unitState.Helth * 1.0f / unit.states.maxHealth;
            if (healthPercent < 0.7)
            {
              var target = new AbilityTarget(selfIndex, unitState.Position);
              commandQueue.PushCommandAbility(selfIndex, RegenSlotId, target);
              return true;
            }
          }

          planStrategy.Tick(commandQueue, world, state, dt);
          return root.growRule.GetPhase() != GrowRule.Phase.None;
        }
      }
    }
  }
}
