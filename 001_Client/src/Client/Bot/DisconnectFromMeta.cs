/*
 * A queued command that logs the bot's player id and stops its meta connection. ProcessCommand
 * only forwards to the private Disconnect.
 */
using Common.MetaGame;

namespace Client.Bot
{
    internal class DisconnectFromMeta : BaseBotMetaCommand
    {
        public DisconnectFromMeta(BotClientContext context) :
            base(context)
        {
        }

        private void Disconnect()
        {
            Log.i("Disconnecting from meta. pid {0}", mContext.PlayerID);
            mContext.Meta.Stop();
        }

        public override void ProcessCommand()
        {
            Disconnect();
        }
    }
}
