/*
 * Base for messages that create an entity, adding a creation time to the id of EntityIdMessage.
 * Serialize writes the id first through the base class, then the time, and subclasses append their
 * fields after that.
 */
namespace Shared.Battle.LogicMessages
{
    public abstract class EntityCreateMessage : EntityIdMessage
    {
        protected Time mCreateionTime;

        protected EntityCreateMessage() {}
        protected EntityCreateMessage(ID<IEntity> id, Time creationTime) : base(id)
        {
            mCreateionTime = creationTime;
        }

        public Time CreationTime
        {
            get { return mCreateionTime; }
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            base.Serialize(saver);

            saver.Add(ref mCreateionTime);

            return true;
        }
    }
}
