/*
 * Wraps a StatisticsModel in a logic message. Construct stores the given model on a pooled
 * instance, and Serialize passes the field to the serializer, which fills it from the stream when
 * reading.
 */
using Shared.Protocol;

namespace Shared.Battle.LogicMessages
{
    public sealed class StatisticsMessage : LogicMessage
    {
        private StatisticsModel mStatistics;

        public StatisticsMessage()
        {
        }

        public static StatisticsMessage Construct(StatisticsModel statistics)
        {
            StatisticsMessage msg = Pool.ObjectPool<StatisticsMessage>.Allocate();
            msg.mStatistics = statistics;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mStatistics);
            return true;
        }

        public StatisticsModel Statistics { get { return mStatistics; } }
    }
}
