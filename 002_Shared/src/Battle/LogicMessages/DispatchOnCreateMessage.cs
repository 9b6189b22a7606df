/*
 * A pooled message whose only payload is an entity id, written and read by
 * EntityIdMessage.Serialize.
 */
namespace Shared.Battle.LogicMessages
{
    public sealed class DispatchOnCreateMessage : EntityIdMessage
    {
        public DispatchOnCreateMessage() {}

        public static DispatchOnCreateMessage Construct(ID<IEntity> id)
        {
            DispatchOnCreateMessage msg = Pool.ObjectPool<DispatchOnCreateMessage>.Allocate();
            msg.mId = id;
            return msg;
        }
    }
}
