/*
 * Carries four values for time synchronisation: a message time, a client tick id, an actual time
 * and a server tick id. Construct fills them on an instance from Pool.ObjectPool. Writer and
 * reader share Serialize, so its order (time, client tick, actual time, server tick) is the wire
 * layout on both ends.
 */
using DBG;
using static Shared.Battle.Common;

namespace Shared.Battle.LogicMessages
{
    public sealed class SyncTimeMessage : LogicMessage
    {
        private Time mTime;
        private ID<LogicTick> mClientTick;
        private Time mActualTime;
        private ID<LogicTick> mServerTick;

        public SyncTimeMessage()
        {
        }

        public static SyncTimeMessage Construct(Time msgTime, ID<LogicTick> clientTick, Time actualTime, ID<LogicTick> serverTick)
        {
            SyncTimeMessage msg = Pool.ObjectPool<SyncTimeMessage>.Allocate();
            msg.mTime = msgTime;
            msg.mClientTick = clientTick;
            msg.mActualTime = actualTime;
            msg.mServerTick = serverTick;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mTime);
            saver.Add(ref mClientTick);
            saver.Add(ref mActualTime);
            saver.Add(ref mServerTick);
            return true;
        }

        public Time Time { get { return mTime; } }
        public ID<LogicTick> ClientTickId { get { return mClientTick; } }
        public Time ActualTime { get { return mActualTime; } }
        public ID<LogicTick> ServerTickId { get { return mServerTick; } }
    }
}
