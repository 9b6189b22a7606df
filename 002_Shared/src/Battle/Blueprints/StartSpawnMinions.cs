using Shared.Battle.LogicMessages;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// The first wave of minions starts; the view announces it. No data.
    /// </summary>
    public sealed class StartSpawnMinions : BlueprintMessage
    {
        public static StartSpawnMinions Construct()
        {
            return Pool.ObjectPool<StartSpawnMinions>.Allocate();
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            return true;
        }
    }
}
