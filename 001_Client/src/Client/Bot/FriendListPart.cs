/*
 * Polls the bot's friend list every 15 seconds and acts on it as a friendship test. For incoming
 * requests, it rejects the first one the bot ever sees and confirms all later ones. For confirmed
 * friends, it breaks the first friendship only. The RejectTest and BreakTest vars in the shared
 * context make those one-off choices persist across polls.
 */
using Client.Bot;
using Common.MetaGame;
using Network;
using Shared;
using Shared.Protocol;




namespace Client.Bot
{
    class FriendListPart : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        private const string REJECT_TEST = "RejectTest";
        private const string BREAK_TEST = "BreakTest";

        public FriendListPart(BotClientContext context) : 
            base(context)
        {
        }


        public override void ProcessCommand()      
        {
            // A disconnected bot returns before sending, so no repeat is queued and the polling
            // chain ends here.
            if (!this.mContext.Meta.Connected)
            {
                return;
            }
            var rq = new FriendListPartRequest(FriendListPartRequest.Type.All, 0, 15);

            mContext.Meta.SendQuery(MetaCommand.USERS, (byte)PlayerSubCommand.FRIENDSHIP_GET_PART, rq, this).ResponseHandler(
            delegate (ClientMessage msg)
            {
                if (BaseBotMetaCommand.LogResponse("FriendListPartRequest status={0} for pid={1}", msg, mContext))
                {
                    var resp = msg.ResponseData as FriendListPartResponce;

                    // This local named Log shadows the Log class, which is why the logging calls
                    // below use global::Log.
                    string Log = string.Empty;

                    for (int i = 0; i < resp.friends.Length; i++)
                    {
                        var frend = resp.friends[i];

                        Log += string.Format("FriendInfo for pid={0}, name={1}, status={2}, relation={3}\n", frend.playerId, frend.name, frend.onlineStatus, frend.relationship);

                        switch (frend.relationship)
                        {
                            case FriendRequestStatus.Incoming:
                                // A null var means the flag was never set. Setting it right after
                                // queueing sends every later incoming request, in this poll and
                                // later ones, to ConfirmFriendship instead.
                                if (this.mContext.Vars.GetVar(REJECT_TEST) == null)
                                {
                                    mContext.TaskQueue.AddTask(new Cleint.Bot.RejectFriendship(this.mContext, frend.playerId), DeltaTime.Zero);
                                    this.mContext.Vars.SetVar(REJECT_TEST, true);
                                }
                                else
                                {
                                    global::Log.i("Try ConfirmFriendship from pid={0}; to pid={1}", this.mContext.PlayerID, frend.playerId);
                                    mContext.TaskQueue.AddTask(new Client.Bot.ConfirmFriendship(this.mContext, frend.playerId), DeltaTime.Zero);
                                }
                                break;
                            case FriendRequestStatus.Confirmed:
                                // Only the first confirmed friend ever seen is broken off; later
                                // confirmed friends are left as they are.
                                if (this.mContext.Vars.GetVar(BREAK_TEST) == null)
                                {
                                    mContext.TaskQueue.AddTask(new Cleint.Bot.BreakFriendship(this.mContext, frend.playerId), DeltaTime.Zero);
                                    this.mContext.Vars.SetVar(BREAK_TEST, true);
                                }
                                break;
                        }
                    }
                  
                    global::Log.i("Received {0} friendships for pid={1}\nData:\n{2}", resp.friends.Length, this.mContext.PlayerID, Log);
                }

                // repeat request
                mContext.TaskQueue.AddTask(new Client.Bot.FriendListPart(this.mContext), DeltaTime.FromSeconds(15));
            });
        }
    }
}
