/*
 * Carries one flag, whether all strategies are paused, for an AI policy refresh. Construct sets it
 * on an instance from Pool.ObjectPool, and Serialize writes or reads it as the only field.
 */
using Shared.Battle;
using static Shared.Battle.Common;
using DBG;

namespace Shared.Battle.LogicMessages
{
    public sealed class RefreshAIPolicyMessage : LogicMessage
    {
        private bool mPauseAllStrategies;

        public RefreshAIPolicyMessage()
        {
        }

        public static RefreshAIPolicyMessage Construct(bool pauseAllStrategies)
        {
            RefreshAIPolicyMessage msg = Pool.ObjectPool<RefreshAIPolicyMessage>.Allocate();
            msg.mPauseAllStrategies = pauseAllStrategies;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mPauseAllStrategies);
            return true;
        }

        public bool PauseAllStrategies
        {
            get { return mPauseAllStrategies; }
        }
    }
}
