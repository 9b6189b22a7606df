/*
 * Base for logic messages about one entity. The parameterless constructor starts the id at
 * ID<IEntity>.Invalid, and Serialize handles only that id, which subclasses call first.
 */
namespace Shared.Battle.LogicMessages
{
    public abstract class EntityIdMessage : LogicMessage
    {
        protected ID<IEntity> mId;

        protected EntityIdMessage()
        {
            mId = ID<IEntity>.Invalid;
        }

        protected EntityIdMessage(ID<IEntity> id)
        {
            mId = id;
        }

        public ID<IEntity> Id
        {
            get { return mId; }
        }
        
        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mId);
            return true;
        }
    }
}
