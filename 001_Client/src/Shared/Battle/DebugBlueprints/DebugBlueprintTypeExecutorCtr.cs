/*
 * Declares the executor that applies one debug blueprint to a blueprint viewer, and the
 * constructor type that builds such an executor from a debug data handler.
 */
namespace Shared.Battle.DebugBlueprints
{
    public abstract class AbstractDebugBlueprintTypeExecutor
    {
        public abstract void Execute(Client.Visual.IBlueprintViewer viewer);
    }

    public abstract class DebugBlueprintTypeExecutorCtr
    {
        public abstract AbstractDebugBlueprintTypeExecutor Construct(IDebugDataHandler bluePrint);
    }
}
