/*
 * Sends the battle ACCEPTBATTLEREQ query with no payload and only logs the direct reply.
 * JoinBattle routes ACCEPTBATTLEREQ messages to its own callback, and OnJoinBattleCallback
 * declared here is the type that callback invokes.
 */
namespace Client.Bot
{
    using Common;
    using Common.MetaGame;
    using Network;
    using Shared.Protocol;

    internal class GetBattleNode : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        public GetBattleNode(BotClientContext context) :
            base(context)
        {
        }

        private void SendGetBattleNode()
        {
            this.mContext.Meta.SendQuery(MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPTBATTLEREQ, null, this).ResponseHandler(
                delegate (ClientMessage msg)
                {
                    BaseBotMetaCommand.LogResponse("SendGetBattleNode status={0}; pid={1}", msg, mContext);
                });
        }
        public override void ProcessCommand()
        {
            this.SendGetBattleNode();
        }

        public delegate void OnJoinBattleCallback(AcceptBattleResponse jr);
    }
}
