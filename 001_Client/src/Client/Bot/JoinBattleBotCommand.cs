/*
 * A queued wrapper that starts the join-battle flow. Processing it creates a JoinBattle, whose
 * constructor registers the handlers and sends the join request.
 */
namespace Client.Bot
{
    using Common.MetaGame;
    using Shared.Protocol;

    internal class JoinBattleBotCommand : BaseBotMetaCommand
    {
        private GetBattleNode.OnJoinBattleCallback mCallback;

        public JoinBattleBotCommand(BotClientContext context, GetBattleNode.OnJoinBattleCallback callback) : 
            base(context)
        {
            this.mCallback = callback;
        }

        public override void ProcessCommand()
        {
            // The handlers and the join request come from the constructor alone, so no method is
            // called on this instance.
            var jb = new JoinBattle(this.mContext, this.mCallback);
        }
    }
}
