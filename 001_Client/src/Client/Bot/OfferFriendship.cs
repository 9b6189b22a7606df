/*
 * Sends a friendship-add query offering friendship to the given player id and only logs the reply.
 * FriendListTest queues it for neighbouring guest ids, and it sends without checking the
 * connection first.
 */
using Client.Bot;
using Common.MetaGame;
using Network;
using Shared.Protocol;


namespace Client.Bot
{
    class OfferFriendship : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        public OfferFriendship(BotClientContext context, long pid) : 
            base(context)
        {
            this.mOfferPid = pid;
        }

        private long mOfferPid;
        public override void ProcessCommand()
        {
            var rq = new ObjectValueLong(this.mOfferPid);

            mContext.Meta.SendQuery(MetaCommand.USERS, (byte)PlayerSubCommand.FRIENDSHIP_ADD, rq, this).ResponseHandler(
            delegate (ClientMessage msg)
            {
                BaseBotMetaCommand.LogResponse("OfferFriendship status={0}; pid={1}; offerTo pid=" + this.mOfferPid, msg, mContext);
            });
        }
    }
}
