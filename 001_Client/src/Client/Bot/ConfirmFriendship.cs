/*
 * Sends a friendship-confirm query for the given player id and only logs the reply. FriendListPart
 * queues it for every incoming request after the first one.
 */
using Common.MetaGame;
using Shared.Protocol;

namespace Client.Bot
{
    class ConfirmFriendship : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        public ConfirmFriendship(BotClientContext context, long playerId) : 
            base(context)
        {
            this.mPlayerId = playerId;
        }

        private long mPlayerId;

        public override void ProcessCommand()
        {
            // Unlike the break and reject commands, this one returns without sending while the
            // meta connection is down, so a queued confirm is dropped rather than retried.
            if (!mContext.Meta.Connected)
            {
                return;
            }

            var rq = new ObjectValueLong(this.mPlayerId);
            mContext.Meta.SendQuery(MetaCommand.USERS, (byte)PlayerSubCommand.FRIENDSHIP_CONFIRM, rq, this).ResponseHandler((msg) =>
                                                                                                                                            {
                BaseBotMetaCommand.LogResponse("ConfirmFriendship status={0}; pid={1}", msg, mContext);
            });
        }
    }
}
