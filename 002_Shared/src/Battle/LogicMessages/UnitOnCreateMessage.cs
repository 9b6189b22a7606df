/*
 * Pooled message that carries only an entity id, serialized by EntityIdMessage. Construct sets the
 * id on an instance from Pool.ObjectPool.
 */
namespace Shared.Battle.LogicMessages
{
    public sealed class UnitOnCreateMessage : EntityIdMessage
    {
        public UnitOnCreateMessage() {}

        public static UnitOnCreateMessage Construct(ID<IEntity> id)
        {
            UnitOnCreateMessage msg = Pool.ObjectPool<UnitOnCreateMessage>.Allocate();
            msg.mId = id;
            return msg;
        }
    }
}
