/*
 * Wraps a UnitRespawnTimes value in a logic message. Construct stores the respawn times on an
 * instance from Pool.ObjectPool, and Serialize writes or reads that one field.
 */
using static Shared.Battle.Common;
using DBG;

namespace Shared.Battle.LogicMessages
{
    public class UnitRespawnTimesMessage : LogicMessage
    {
        private UnitRespawnTimes mRespawnTimes;

        public UnitRespawnTimesMessage()
        {
        }

        public static UnitRespawnTimesMessage Construct(Time time, UnitRespawnTimes respawnTimes)
        {
            UnitRespawnTimesMessage msg = Pool.ObjectPool<UnitRespawnTimesMessage>.Allocate();
            msg.mRespawnTimes = respawnTimes;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mRespawnTimes);
            return true;
        }

        public UnitRespawnTimes RespawnTimes { get { return mRespawnTimes; } }
    }
}
