/*
 * Carries a hero's peak DPS figures as a debug record in either direction. One constructor
 * snapshots the four maxima from a Trusted.HeroDps cursor. The other passes a serializer to
 * Serialize, whose ref arguments fill the same fields back in, and Constructor.Construct uses that
 * second path. Only the snapshot side holds a cursor, so only it calls AfterSerialize.
 */
using System;

namespace Shared.Battle.DebugBlueprints
{
    /// <summary>
    /// The highest short and long DPS a hero dealt and took. Writing it marks the cursor it was
    /// built from as sent.
    /// </summary>
    public class HeroDPSDebugBlueprint : BinarySerializer.IDataStruct, IDebugDataHandler
    {
        private ID<IEntity> mHeroId;
        private float mMaxShortOutgoingDps;
        private float mMaxLongOutgoingDps;
        private float mMaxShortIncomingDps;
        private float mMaxLongIncomingDps;
        /// <summary>
        /// Null in copies read from a serializer; it is used only to call AfterSerialize once the
        /// values are written.
        /// </summary>
        private readonly Trusted.HeroDps mCursor;

        public HeroDPSDebugBlueprint(ID<IEntity> heroId, Trusted.HeroDps cursor)
        {
            mHeroId = heroId;
            mCursor = cursor;
            // The float values are copied here, so later changes to the cursor are not seen when
            // this record is written.
            mMaxShortOutgoingDps = cursor.MaxShortOutgoingDps;
            mMaxLongOutgoingDps = cursor.MaxLongOutgoingDps;
            mMaxShortIncomingDps = cursor.MaxShortIncomingDps;
            mMaxLongIncomingDps = cursor.MaxLongIncomingDps;
        }

        public HeroDPSDebugBlueprint(BinarySerializer.IBinarySerializer saver)
        {
            ((BinarySerializer.IDataStruct)this).Serialize(saver);
        }

        bool BinarySerializer.IDataStruct.Serialize(BinarySerializer.IBinarySerializer saver)
        {
            // Writing and reading share this sequence, so the five fields must stay in this order
            // for both ends to agree.
            saver.Add(ref mHeroId);
            saver.Add(ref mMaxShortOutgoingDps);
            saver.Add(ref mMaxLongOutgoingDps);
            saver.Add(ref mMaxShortIncomingDps);
            saver.Add(ref mMaxLongIncomingDps);

            // Skipped when this instance was read from a serializer rather than built from a
            // cursor.
            if (mCursor != null)
                mCursor.AfterSerialize();
            return true;
        }

        DebugBlueprintType IDebugDataHandler.Type
        {
            get { return DebugBlueprintType.HeroDps; }
        }

        public ID<IEntity> HeroId { get { return mHeroId; } }
        public float MaxShortOutgoingDps { get { return mMaxShortOutgoingDps; } }
        public float MaxLongOutgoingDps { get { return mMaxLongOutgoingDps; } }
        public float MaxShortIncomingDps { get { return mMaxShortIncomingDps; } }
        public float MaxLongIncomingDps { get { return mMaxLongIncomingDps; } }

        public class Constructor : AbstractDebugUniversalBlueprintConstructor
        {
            public Constructor()
            {
            }

            public override IDebugDataHandler Construct(BinarySerializer.IBinarySerializer saver)
            {
                return new HeroDPSDebugBlueprint(saver);
            }
        }
    }
}
