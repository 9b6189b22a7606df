/*
 * Renames the bot's player on the meta server. ProcessCommand sends UPDATE_PLAYER_NAME with a name
 * built from the player id, and calls the done callback only when the server accepts it.
 */
using Network;
using Common.MetaGame;
using Shared.Protocol;
using Shared.BinarySerializer;

namespace Client.Bot
{
    class RenamePlayer : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        public delegate void OnPlayerTestClassDelegate();

        OnPlayerTestClassDelegate mOnDone;

        public RenamePlayer(BotClientContext context, OnPlayerTestClassDelegate onDone)
            : base(context)
        {
            mOnDone = onDone;
        }

        void _RenamePlayer()
        {
            Log.i("Trying to rename player");

            // The name is TestBot followed by the player id, so player 42 becomes TestBot42.
            PlayerNameRequest renamePlayer = new PlayerNameRequest(string.Format("TestBot{0}", mContext.PlayerID));

            mContext.Meta.SendQuery(MetaCommand.COMMON, (byte)MetaMethod.UPDATE_PLAYER_NAME, renamePlayer, this, false)
                .ResponseHandler(delegate(ClientMessage msg)
                {
                    Log.i("PlayerRename; response = {0}", msg.ResponseState);

                    // On any other state the result is only logged and the done callback never
                    // runs.
                    if (msg.ResponseState == Error.Ok)
                    {
                        if (mOnDone != null)
                            mOnDone();
                    }
                });
        }

        public override void ProcessCommand()
        {
            _RenamePlayer();
        }
    }
}
