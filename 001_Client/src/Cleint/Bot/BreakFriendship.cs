/*
 * Sends one query that cancels or removes the friendship with the given player id, and only logs
 * the reply. FriendListPart queues it for the first confirmed friend a bot sees.
 */
using Client.Bot;
using Common.MetaGame;
using Network;
using Shared.Protocol;



namespace Cleint.Bot
{
    class BreakFriendship : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        public BreakFriendship(BotClientContext context, long playerId) :
            base(context)
        {
            this.mPlayerId = playerId;
        }

        private long mPlayerId;

        public override void ProcessCommand()
        {
            var rq = new ObjectValueLong(this.mPlayerId);

            mContext.Meta.SendQuery(MetaCommand.USERS, (byte)PlayerSubCommand.FRIENDSHIP_CANCEL_OR_REMOVE, rq, this).ResponseHandler(
            delegate (ClientMessage msg)
            {
                // The target pid is joined onto the format text rather than passed as an argument,
                // so the {0} and {1} slots are left for LogResponse to fill.
                BaseBotMetaCommand.LogResponse("BreakFriendship status={0}; pid={1}; to pid=" + this.mPlayerId, msg, mContext);
            });
        }
    }
}
