namespace Shared.Battle.DebugBlueprints
{
    /// <summary>
    /// The largest short and long outgoing and incoming damage per second of a hero. Writing it
    /// marks the hero's counter as sent.
    /// </summary>
    public class HeroDPSDebugBlueprint : IDebugDataHandler
    {
        private ID<IEntity> mHeroId;
        private float mMaxShortOutgoingDps;
        private float mMaxLongOutgoingDps;
        private float mMaxShortIncomingDps;
        private float mMaxLongIncomingDps;
        private Trusted.HeroDps mSource;

        public HeroDPSDebugBlueprint(ID<IEntity> heroId, Trusted.HeroDps dps)
        {
            mHeroId = heroId;
            mMaxShortOutgoingDps = dps.MaxShortOutgoingDps;
            mMaxLongOutgoingDps = dps.MaxLongOutgoingDps;
            mMaxShortIncomingDps = dps.MaxShortIncomingDps;
            mMaxLongIncomingDps = dps.MaxLongIncomingDps;
            mSource = dps;
        }

        public HeroDPSDebugBlueprint(BinarySerializer.IBinarySerializer saver)
        {
            ((BinarySerializer.IDataStruct)this).Serialize(saver);
        }

        bool BinarySerializer.IDataStruct.Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mHeroId);
            saver.Add(ref mMaxShortOutgoingDps);
            saver.Add(ref mMaxLongOutgoingDps);
            saver.Add(ref mMaxShortIncomingDps);
            saver.Add(ref mMaxLongIncomingDps);
            if (mSource != null && !saver.isReader())
                mSource.AfterSerialize();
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
            public override IDebugDataHandler Construct(BinarySerializer.IBinarySerializer saver)
            {
                return new HeroDPSDebugBlueprint(saver);
            }
        }
    }
}
