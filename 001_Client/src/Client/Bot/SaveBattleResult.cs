/*
 * Sends a fixed PvE battle result to the meta server and logs the server's reply. In that result,
 * three players with hero description ids 1, 2 and 3 all win. No callback reports completion.
 */
using Network;
using Common.MetaGame;
using Shared.Protocol;
using Shared.Battle;
using static Shared.Battle.Common;
using static Shared.Battle.MapData;
using Shared.BinarySerializer;
using Shared;
using Shared.Meta;

namespace Client.Bot
{
    class SaveBattleResult : BaseBotMetaCommand,Network.Client.INetworkResponseListener
    {
        public SaveBattleResult(BotClientContext context) : base(context)
        {
        }

        public override void ProcessCommand()
        {
            BattlePlayerResult[] playersResult = new BattlePlayerResult[3];
            playersResult[0] = new BattlePlayerResult()
            {
                HeroDescriptionId = 1,
                ResultType = BattleResultType.Win
            };
            playersResult[1] = new BattlePlayerResult()
            {
                HeroDescriptionId = 2,
                ResultType = BattleResultType.Win
            };
            playersResult[2] = new BattlePlayerResult()
            {
                HeroDescriptionId = 3,
                ResultType = BattleResultType.Win
            };
            
            SaveAsyncBattleResultRequest request = new SaveAsyncBattleResultRequest(BattleType.PvE,playersResult);
            // A failed validation is only logged, and the request is still sent afterwards.
            if(!request.Validate())
            {
                Log.e("SaveBattleResultRequest not validated");
            }

            // The method is given as the raw number 18 under the PlayerActive command.
            this.mContext.Meta.SendQuery(MetaCommand.PlayerActive, 18, request, this, false).ResponseHandler(delegate(ClientMessage response)
            {
                LogResponse("SaveBattleResult", response, this.mContext);
            });
        }
    }
}
