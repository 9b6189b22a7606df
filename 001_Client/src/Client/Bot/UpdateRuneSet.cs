/*
 * Sends one rune-set update for a hero to the meta server and runs an optional callback when the
 * reply arrives, whatever its state. The request always targets rune set 0, marks it as default,
 * names it TestRune set 0 and holds a single rune byte with value 2.
 */
using Shared.Protocol;
using Network;
using Common.MetaGame;
using Shared.BinarySerializer;

namespace Client.Bot
{
    class UpdateRuneSet : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        private short mTemplateCount;
        private short mRunesCount;
        private SetOrUpdateRuneSetCallback mCallback;
        private short mHeroId;

        public UpdateRuneSet(BotClientContext context, short heroId, short templatesCount, short runesCount, SetOrUpdateRuneSetCallback callback)
            : base(context)
        {
            mContext = context;
            mHeroId = heroId;
            mTemplateCount = templatesCount;
            mCallback = callback;
            mRunesCount = runesCount;
        }
        public delegate void SetOrUpdateRuneSetCallback();

        public override void ProcessCommand()
        {

            UpdateRuneSetRequest updateRuneSetRequest = new UpdateRuneSetRequest()
            {
                name = string.Format("TestRune set {0}", 0),
                heroId = mHeroId,
                runeSetId = 0,
                isDefault = true,
                runes = new byte[] { 2 }
            };

            // The command is sent as HeroInfo with the raw method number 1.
            mContext.Meta.SendQuery(Common.MetaGame.MetaCommand.HeroInfo, 1, updateRuneSetRequest, this, false)
                .ResponseHandler(delegate(ClientMessage msg)
                {
                    // The reply handler reads the hero and rune set ids back from the request
                    // attached to the message, casting it to the request type. It then logs them
                    // with the response state.
                    UpdateRuneSetRequest sendedRuneSet = (UpdateRuneSetRequest)msg.RequestData;
                    Log.i("UpdateRuneSet for hero {0} template {1} status {2}", sendedRuneSet.heroId, sendedRuneSet.runeSetId, msg.ResponseState);

                    if (this.mCallback != null)
                        this.mCallback();
                });
        }
    }
}
