using Shared.Battle.LogicMessages;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// A tower of the team is under attack; the minimap pings it.
    /// </summary>
    public sealed class TowerPing : BlueprintMessage
    {
        private ID<IEntity> mTarget;

        public static TowerPing Construct(ID<IEntity> target)
        {
            TowerPing msg = Pool.ObjectPool<TowerPing>.Allocate();
            msg.mTarget = target;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mTarget);
            return true;
        }

        public ID<IEntity> Target { get { return mTarget; } }
    }
}
