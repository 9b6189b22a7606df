/*
 * Requests the bot's friend statistics, logs the online count and pending invites, and requeues
 * itself ten seconds later.
 */
using Client.Bot;
using Common.MetaGame;
using Network;
using Shared;
using Shared.Protocol;

namespace Client.Bot
{
    class FriendStatistic : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        public FriendStatistic(BotClientContext context) : 
            base(context)
        {
        }

        public override void ProcessCommand()
        {
            mContext.Meta.SendQuery(MetaCommand.USERS, (byte)PlayerSubCommand.FRIENDSSTATISTIC, null, this).ResponseHandler(
            delegate (ClientMessage msg)
            {
                BaseBotMetaCommand.LogResponse("GetFriendStatistic status={0}; pid={1}", msg, mContext);
                    
                // Only a successful reply queues the next poll, so one failed request ends the
                // cycle for this bot.
                if(msg.IsOk)
                {
                    var resp = msg.ResponseData as FriendStatisticResponce;
                    Log.i("FriendStat for pid={0}: online={1}, uncomfirmInvite={2}", this.mContext.PlayerID, resp.onlineCount, resp.unconfirmInvite);

                    mContext.TaskQueue.AddTask(new Client.Bot.FriendStatistic(this.mContext), DeltaTime.FromSeconds(10));
                }

            });
        }
    }
}
