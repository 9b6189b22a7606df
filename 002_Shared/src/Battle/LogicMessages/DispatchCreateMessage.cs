/*
 * Describes the creation of a dispatched entity. On top of the id and creation time handled by
 * EntityCreateMessage, it carries an effect resource id and two UniversalTarget endpoints.
 * Construct sets every field on a pooled instance. Serialize adds the base fields first, then the
 * effect id, then From and To through UniversalTarget.Serialize.
 */
using DBG;
using static Shared.Battle.Common;

namespace Shared.Battle.LogicMessages
{
    public class DispatchCreateMessage : EntityCreateMessage, IDispatchDataProviderStatic
    {
        private ResourceID mEffectId;

        private UniversalTarget mFrom;
        private UniversalTarget mTo;

        public DispatchCreateMessage() {}

        public static DispatchCreateMessage Construct(ID<IEntity> id, Time creationTime, 
            ResourceID effectId, UniversalTarget from, UniversalTarget to)
        {
            DispatchCreateMessage msg = Pool.ObjectPool<DispatchCreateMessage>.Allocate();
            msg.mId = id;
            msg.mCreateionTime = creationTime;
            msg.mEffectId = effectId;
            msg.mFrom = from;
            msg.mTo = to;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            base.Serialize(saver);
            saver.Add(ref mEffectId);
            mFrom.Serialize(saver);
            mTo.Serialize(saver);
            return true;
        }

        public ResourceID EffectId
        {
            get { return mEffectId; }
        }

        /// <summary>
        /// Returns a copy of the struct, so a Position call on it caches the unit position only in
        /// that copy.
        /// </summary>
        public UniversalTarget From
        {
            get { return mFrom; }
        }

        public UniversalTarget To
        {
            get { return mTo; }
        }
    }
}
