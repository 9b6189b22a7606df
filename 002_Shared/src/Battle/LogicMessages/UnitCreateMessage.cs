/*
 * Describes the creation of a unit. Beyond the id and creation time of EntityCreateMessage, it
 * carries the player role, unit class, description and skin ids, an ability set, rune bytes and a
 * summoner's power id. Construct fills every field on a pooled instance. Serialize appends these
 * after the base fields in a fixed order and passes the class through an int so it can be rebuilt
 * after a read.
 */
using DBG;
using static Shared.Battle.Common;
using Shared.Battle;

namespace Shared.Battle.LogicMessages
{
    public sealed class UnitCreateMessage : EntityCreateMessage, IUnitDataProviderStatic
    {
        private BattleTopology.PlayerRole mRole;

        private UnitClassValue mUnitClassType;
        private short mDescriptionId;
        private short mSkinId;
        private Common.AbilitySetData mAbilities;
        private byte[] mActiveRunes;
        private short mSummonersPowerId;

        public UnitCreateMessage() {}

        public static UnitCreateMessage Construct(ID<IEntity> id, Time creationTime, 
            BattleTopology.PlayerRole role,
            UnitClassValue unitClassType, short descriptionId, short skinId,
            IAbilitySetData abilities, byte[] runes, short summonersPowerId)
        {
            UnitCreateMessage msg = Pool.ObjectPool<UnitCreateMessage>.Allocate();

            msg.mId = id;
            msg.mCreateionTime = creationTime;
            msg.mRole = role;
            msg.mUnitClassType = unitClassType;
            msg.mDescriptionId = descriptionId;
            msg.mSkinId = skinId;
            // The abilities argument must really be a Common.AbilitySetData. Any other
            // IAbilitySetData implementation makes this cast throw.
            msg.mAbilities = (Common.AbilitySetData)abilities;
            msg.mActiveRunes = runes;
            msg.mSummonersPowerId = summonersPowerId;

            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            base.Serialize(saver);

            // Only the low byte of the class value survives. For example, value 3 is written and
            // read back as 3, while 260 would become 4. The UnitClassValue is rebuilt from that
            // byte afterwards, both when writing and when reading.
            int parsedValue = (byte)mUnitClassType.Value;
            saver.Add(ref mRole);
            saver.Add(ref parsedValue);
            saver.Add(ref mDescriptionId);
            saver.Add(ref mSkinId);
            saver.Add(ref mAbilities);
            saver.Add(ref mActiveRunes);
            saver.Add(ref mSummonersPowerId);

            mUnitClassType = new UnitClassValue((UnitClassType)(byte)parsedValue);

            return true;
        }

        public BattleTopology.PlayerRole Role
        {
            get { return mRole; }
        }

        public UnitClassValue ClassType
        {
            get { return mUnitClassType; }
        }

        public short DescriptionId
        {
            get { return mDescriptionId; }
        }

        public short SkinId
        {
            get { return mSkinId; }
        }

        public Common.IAbilitySetData Abilities
        {
            get { return mAbilities; }
        }

        public byte[] ActiveRunes
        {
            get { return mActiveRunes; }
        }

        public short SummonersPowerId
        {
            get { return mSummonersPowerId; }
        }
    }
}
