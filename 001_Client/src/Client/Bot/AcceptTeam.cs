/*
 * Meta command that sends a TEAM/ACCEPT_TEAM query with no payload and logs the reply. The log
 * goes to info level on success and error level otherwise, with the bot's player id.
 */
using Network;
using Network.Client;

using Shared.Protocol;

using static Shared.Battle.Common;

namespace Client.Bot
{
	class AcceptTeam : BaseBotMetaCommand, INetworkResponseListener
	{
		public AcceptTeam(BotClientContext context) : base(context)
		{
		}
	
		private void SendAcceptTeam()
		{
			mContext.Meta.SendQuery(
				Common.MetaGame.MetaCommand.TEAM,
				(byte)Common.MetaGame.MetaQueries.ACCEPT_TEAM,
				null,
				this, 
				false,
				0
			).ResponseHandler(
				(ClientMessage msg) => 
				{
					LogResponse("AcceptTeam status={0}; pid={1}", msg, mContext);
				}
			);
		}

		public override void ProcessCommand()
		{
			SendAcceptTeam();
		}
	}
}
