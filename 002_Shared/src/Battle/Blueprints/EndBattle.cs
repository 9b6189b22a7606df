using Shared.Battle.LogicMessages;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// The scenario ended the battle; the view stops taking input. No data.
    /// </summary>
    public sealed class EndBattle : BlueprintMessage
    {
        public static EndBattle Construct()
        {
            return Pool.ObjectPool<EndBattle>.Allocate();
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            return true;
        }
    }
}
