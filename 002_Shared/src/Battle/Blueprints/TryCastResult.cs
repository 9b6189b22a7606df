/*
 * Builds and serializes a pooled message that reports whether a cast attempt succeeded. Construct
 * takes an instance from the object pool and fills all five fields. Serialize both writes and
 * reads them in one fixed order, so sender and receiver must keep that order in step: target, slot
 * type, slot id, time, success.
 */
using Shared.Battle.LogicMessages;
using static Shared.Battle.Common;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// Tells the caster's player whether a cast of the given slot at the given time succeeded.
    /// </summary>
    public sealed class TryCastResult : BlueprintMessage
    {
        private UniversalTarget mTarget;
        private AbilitySlotType mSlotType;
        private int mSlotTypeId;
        private Time mTime;
        private bool mSucceed;

        public static TryCastResult Construct(UniversalTarget target, AbilitySlotType slotType, int slotTypeId, Time time, bool succeed)
        {
            TryCastResult msg = Pool.ObjectPool<TryCastResult>.Allocate();
            msg.mTarget = target;
            msg.mSlotType = slotType;
            msg.mSlotTypeId = slotTypeId;
            msg.mTime = time;
            msg.mSucceed = succeed;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            mTarget.Serialize(saver);
            // The enum travels as a single byte. It is copied out, passed by ref, then cast back,
            // so a read stores the received value and a write leaves the field as it was.
            byte slotType = (byte)mSlotType;
            saver.Add(ref slotType);
            mSlotType = (AbilitySlotType)slotType;
            saver.Add(ref mSlotTypeId);
            saver.Add(ref mTime);
            saver.Add(ref mSucceed);
            return true;
        }

        public UniversalTarget Target { get { return mTarget; } }
        public AbilitySlotType SlotType { get { return mSlotType; } }
        public int SlotTypeId { get { return mSlotTypeId; } }
        public Time Time { get { return mTime; } }
        public bool Succeed { get { return mSucceed; } }
    }
}
