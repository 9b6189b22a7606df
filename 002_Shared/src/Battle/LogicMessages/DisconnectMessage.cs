/*
 * Carries the id of the winning team for a disconnect. Construct sets that id on an instance taken
 * from Pool.ObjectPool, and Serialize writes or reads it as the message's only field.
 */
using DBG;

namespace Shared.Battle.LogicMessages
{
    public class DisconnectMessage : LogicMessage
    {
        private int mWinnerTeamId;

        public DisconnectMessage()
        {
        }

        public static DisconnectMessage Construct(int winnerTeamId)
        {
            DisconnectMessage msg = Pool.ObjectPool<DisconnectMessage>.Allocate();
            msg.mWinnerTeamId = winnerTeamId;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mWinnerTeamId);
            return true;
        }

        public int WinnerTeamId
        {
            get { return mWinnerTeamId; }
        }
    }
}
