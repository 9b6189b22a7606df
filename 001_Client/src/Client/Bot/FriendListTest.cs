/*
 * Drives the friendship test. Constructing it queues FriendStatistic and FriendListPart right
 * away, and those keep polling on their own. Processing it targets the neighbouring guest
 * accounts: for each player id within five of the bot's own, it searches for the name Guest plus
 * that id and queues friendship offers.
 */
using Client.Bot;
using Common.MetaGame;
using Shared;
using Shared.Protocol;



namespace Client.Bot
{
    class FriendListTest : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        public FriendListTest(BotClientContext context) : 
            base(context)
        {
            mContext.TaskQueue.AddTask(new Client.Bot.FriendStatistic(this.mContext), DeltaTime.Zero);
            mContext.TaskQueue.AddTask(new Client.Bot.FriendListPart(this.mContext), DeltaTime.Zero);
        }
        private const int PLAYERID_FRAME = 5;
        public override void ProcessCommand()
        {
            var idx = 0;
            // With PlayerID 100, the loop covers 95 to 104 and skips 100. That leaves nine ids
            // with idx 0 to 8, so offers are spread 0 to 8 seconds out.
            for (var i = this.mContext.PlayerID-PLAYERID_FRAME; i < this.mContext.PlayerID+PLAYERID_FRAME; i++)
            {
                if (i != this.mContext.PlayerID)
                {
                    // Both calls get the same idx. _offerFriendship queues an offer
                    // unconditionally, and _findPlayer queues another with the same delay when the
                    // name search succeeds.
                    this._findPlayer(i, idx);
                    this._offerFriendship(i, idx++);
                }

            }
        }

        void _findPlayer(long pid, int idx)
        {
            var rq = new PlayerNameRequest("Guest" + pid);
            mContext.Meta.SendQuery(MetaCommand.USERS, (byte)PlayerSubCommand.PLAYER_FIND_BY_NAME, rq, this).ResponseHandler((msg) =>
                                                                                                                                                   {
                BaseBotMetaCommand.LogResponse("FindPlayerByName reponse={0}; pid={1}; searchName=" + rq.playerName, msg, mContext);
                if (msg.IsOk)
                {
                    Log.i("Send OfferFriendship pid={0} to pid={1}", this.mContext.PlayerID, pid);
                    mContext.TaskQueue.AddTask(new Client.Bot.OfferFriendship(this.mContext, pid), idx * DeltaTime.OneSec);
                }
            });
        }

        void _offerFriendship(long pid, int idx)
        {
            mContext.TaskQueue.AddTask(new Client.Bot.OfferFriendship(this.mContext, pid), idx * DeltaTime.OneSec);
        }
    }
}
