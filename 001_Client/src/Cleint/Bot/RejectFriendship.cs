/*
 * Sends a friendship-reject query for the given player id and only logs the reply. FriendListPart
 * queues it for the first incoming request a bot ever sees, guarded by the RejectTest var.
 */
using Client.Bot;
using Common.MetaGame;
using Network;
using Shared.Protocol;

namespace Cleint.Bot
{
    class RejectFriendship : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        public RejectFriendship(BotClientContext context, long playerId) : 
            base(context)
        {
            this.mPlayerId = playerId;
        }

        private long mPlayerId;

        public override void ProcessCommand()
        {
            var rq = new ObjectValueLong(this.mPlayerId);

            mContext.Meta.SendQuery(MetaCommand.USERS, (byte)PlayerSubCommand.FRIENDSHIP_REJECT, rq, this).ResponseHandler(
            delegate (ClientMessage msg)
            {
                // The target pid is appended to the format text, so only the {0} and {1} slots are
                // filled by LogResponse.
                BaseBotMetaCommand.LogResponse("PlayerFriendship status={0}; pid={1}; to pid=" + this.mPlayerId, msg, mContext);
            });
        }
    }
}
