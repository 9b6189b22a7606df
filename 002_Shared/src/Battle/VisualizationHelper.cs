/*
 * Draws a debug view of one scenario-tree node: a marker circle at its position, a column of text
 * with the node's growth rule and estimation fields, and then the states of the three strategy
 * units it names. Everything is drawn inside one visualizer batch whose id comes from the shared
 * counter.
 */
using System;

namespace Shared.Battle
{

    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected static partial class VisualizationHelper
            {
                private const int SlotCount = 5;
                private static readonly VisualizerDrawer.Color[] slotColors = new[]
                {
                    new VisualizerDrawer.Color(0.4f, 0.0f, 0.0f, 1),
                    new VisualizerDrawer.Color(0.2f, 0.2f, 0.0f, 1),
                    new VisualizerDrawer.Color(0.0f, 0.4f, 0.0f, 1),
                    new VisualizerDrawer.Color(0.0f, 0.2f, 0.2f, 1),
                    new VisualizerDrawer.Color(0.0f, 0.0f, 0.4f, 1),
                };

                public static void DrawNodePointer(ref int id, World world, ScenarioTreeNode node, Vector2D position,
                    VisualizerClient vizualizer, VisualizerDrawer drawer,
                    VisualizerDrawer.Color color, float size)
                {
                    // The text goes through the drawer fetched for the top-screen plane, while the
                    // circles use the drawer passed in.
                    var visDrawer = vizualizer.GetDrawer(VisualizerClient.TopScreenPlane);
                    // The counter is passed by ref and advanced here, so the next batch started
                    // after this one takes the following number.
                    vizualizer.BatchStart(id++);
                    drawer.DrawCircle(VisualizerClient.TopScreenPlane, position, 0.8f*size, color);
                    // Two outlines of the same size follow, gray after BatchNotSelected and purple
                    // after BatchSelected; the marker above is 0.8 times that size.
                    vizualizer.BatchNotSelected();
                    drawer.DrawCircle(VisualizerClient.DefaultPlane, position, size, VisualizerDrawer.Color.Gray);
                    vizualizer.BatchSelected();
                    drawer.DrawCircle(VisualizerClient.DefaultPlane, position, size, VisualizerDrawer.Color.Purple);

                    const byte plane = VisualizerClient.DefaultPlane;
                    // Each label sits 20 units below the one before, starting at y 90: the first
                    // is at 90 and the fourteenth at 350.
                    int text = 0;
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "Phase = " + node.growRule.GetPhaseString(),
                        color: VisualizerDrawer.Color.Black);
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "Next = " + node.growRule.GetNextString(),
                        color: VisualizerDrawer.Color.Black);
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "Used = " + node.growRule.GetUsedSting(),
                        color: VisualizerDrawer.Color.Black);
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "Estimation = " + node.estimation,
                        color: VisualizerDrawer.Color.Black);
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "EstimationDelta = " + node.estimationDelta,
                        color: VisualizerDrawer.Color.Black);

                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "StateEstimation = " + node.stateEstimation,
                        color: VisualizerDrawer.Color.Black);
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "Reduction = " + node.timeReduction,
                        color: VisualizerDrawer.Color.Black);
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "Splitted = " + node.splitted,
                        color: VisualizerDrawer.Color.Black);
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "SproutPriority = " + node.sproutPriority,
                        color: VisualizerDrawer.Color.Black);
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "UpSplitSuppression = " + node.upSplitSuppression,
                        color: VisualizerDrawer.Color.Black);
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "DownSplitSuppression = " + node.downSplitSuppression,
                        color: VisualizerDrawer.Color.Black);
                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "Is continue = " + node.growRule.IsContinueRule(),
                        color: VisualizerDrawer.Color.Black);

                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++),
                        "ObsoleteResuction = " + node.obsoleteReduction,
                        color: VisualizerDrawer.Color.Black);

                    // Turns the reduction factor into a time as 1000 times its logarithm base
                    // 0.70: 0.7 gives 1000, 0.49 gives 2000 and 1 gives 0.
                    int obsoleteTime = (int) (1000*Math.Log(node.obsoleteReduction, 0.70));

                    visDrawer.DrawText(plane, new Vector2D(10, 90 + 20*text++), "Obsolete time = " + obsoleteTime,
                        color: VisualizerDrawer.Color.Black);

                    // The node's units are drawn in the batch body, after the header shapes and
                    // text, using the unit indexes of the self strategy and both tower strategies.
                    vizualizer.BatchBodyStart();
                    VisualizeState(ref id, node.selfStrategy.selfIndex, node.towerStrategy1.selfIndex, node.towerStrategy2.selfIndex, world, node, vizualizer);
                    vizualizer.BatchEnd();
                }
            }

        }
    }

}
