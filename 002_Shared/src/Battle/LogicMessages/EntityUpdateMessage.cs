using DBG;

namespace Shared.Battle.LogicMessages
{
    public sealed class EntityUpdateMessage : EntityIdMessage
    {
        /// <summary>
        /// VoidData means it was built without a payload argument, SkippedData means the payload
        /// was passed as null, and FullData means payload bytes are present. ItemChanged is
        /// VoidData: only a shared transport sends it, with the changes already in the shared
        /// components, so the receiver applies them at once.
        /// </summary>
        public enum UpdateMode : int { VoidData, SkippedData, FullData, ItemChanged = VoidData }

        private byte mChunkLength;
        private byte[] mRawData;
        private UpdateMode mMode;

        public EntityUpdateMessage()
        {
            mMode = UpdateMode.VoidData;
        }

        public static EntityUpdateMessage Construct(ID<IEntity> id, DeltaTime chunkLength)
        {
            EntityUpdateMessage msg = Pool.ObjectPool<EntityUpdateMessage>.Allocate();
            msg.mId = id;
            // Stored as one byte of milliseconds, so only 0–255 ms fit.
            msg.mChunkLength = (byte)chunkLength.MilliSeconds;
            msg.mRawData = null;
            msg.mMode = UpdateMode.VoidData;
            return msg;
        }

        public static EntityUpdateMessage Construct(ID<IEntity> id, DeltaTime chunkLength, byte[] data)
        {
            EntityUpdateMessage msg = Pool.ObjectPool<EntityUpdateMessage>.Allocate();
            msg.mId = id;
            msg.mChunkLength = (byte)chunkLength.MilliSeconds;
            msg.mRawData = data;
            msg.mMode = data != null ? UpdateMode.FullData : UpdateMode.SkippedData;
            return msg;
        }

        public DeltaTime ChunkLength
        {
            get { return DeltaTime.FromMiliseconds(mChunkLength); }
        }

        public byte[] RawData
        {
            get { return mRawData; }
        }

        public UpdateMode Mode
        {
            get { return mMode; }
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            base.Serialize(saver);

            saver.Add(ref mChunkLength);
            saver.Add(ref mRawData);

            // Mode is not on the wire. A reader rebuilds it from whether the payload arrived, so a
            // read message is never VoidData.
            if(saver.isReader())
            {
                mMode = mRawData != null ? UpdateMode.FullData : UpdateMode.SkippedData;
            }
            else
            {
                // A message from the payload-less Construct must not be written.
                Diagnostics.Assert(mMode != UpdateMode.VoidData);
            }

            return true;
        }

        protected override void Collect()
        {
            // Drops the payload so a pooled message does not keep the previous buffer alive.
            mRawData = null;
            base.Collect();
        }
    }
}
