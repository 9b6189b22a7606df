/*
 * Executor for the UnitSpawned debug blueprint type. Its constructor ignores the blueprint and
 * Execute makes no viewer calls. The nested Constructor returns an instance only when the
 * handler's Type is UnitSpawned, and it logs an error and returns null otherwise.
 */
using Shared.Battle.DebugBlueprints;
using Client.Visual;
using System;

namespace Visual.DebugBlueprintTypeExecutor
{
    public class UnitSpawned : AbstractDebugBlueprintTypeExecutor
    {
        public static DebugBlueprintType Type { get { return DebugBlueprintType.UnitSpawned; } }

        /// <summary>
        /// The blueprint argument is not stored.
        /// </summary>
        public UnitSpawned(UnitSpawnedDebugBlueprint bluePrint)
        {
        }

        public override void Execute(IBlueprintViewer viewer)
        {
        }

        public class Constructor : DebugBlueprintTypeExecutorCtr
        {
            public override AbstractDebugBlueprintTypeExecutor Construct(IDebugDataHandler bluePrint)
            {
                if (bluePrint.Type == UnitSpawned.Type)
                {
                    // The instance is created even if the as cast gives null, because the
                    // constructor does not read its argument.
                    return new UnitSpawned(bluePrint as UnitSpawnedDebugBlueprint);
                }
                else
                {
                    Log.e("Unknown DebugBlueprintType {0}", bluePrint.Type);
                }

                // Callers get null for any handler whose Type is not UnitSpawned.
                return null;
            }
        }
    }
}
