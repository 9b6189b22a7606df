/*
 * Meta command that sends a TEAM/BATTLE_CHECK query with no payload and logs the reply status with
 * the bot's player id. Success logs at info level and failure at error level.
 */
using Network;
using Network.Client;

using Shared.Protocol;


namespace Client.Bot
{
	class CheckBattle : BaseBotMetaCommand, INetworkResponseListener
	{
		public CheckBattle(BotClientContext context) : base(context)
		{
		}

		private void SendCheckBattle()
		{
			mContext.Meta.SendQuery(
				Common.MetaGame.MetaCommand.TEAM,
				(byte)Common.MetaGame.MetaQueries.BATTLE_CHECK,
				null,
				this, 
				false,
				0
			).ResponseHandler(
				(ClientMessage msg) => 
				{
					LogResponse("SendCheckBattle status={0}; pid={1}", msg, mContext);
				}
			);
		}

		public override void ProcessCommand()
		{
			SendCheckBattle();
		}
	}
}
