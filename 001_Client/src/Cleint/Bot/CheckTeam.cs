/*
 * Meta command that sends a TEAM/CHECK_TEAM query with no payload, registering itself as listener;
 * it attaches no response handler.
 */
using Network;
using Network.Client;

using Shared.Protocol;

using Shared.Meta;

namespace Cleint.Bot
{
	class CheckTeam : global::Client.Bot.BaseBotMetaCommand, INetworkResponseListener
	{
		public CheckTeam(global::Client.Bot.BotClientContext context) : base(context)
		{
		}

		private void SendCheckTeam()
		{
			mContext.Meta.SendQuery(
				Common.MetaGame.MetaCommand.TEAM,
				(byte)Common.MetaGame.MetaQueries.CHECK_TEAM,
				null, 
				this,
				false, 0
			);
		}

		public override void ProcessCommand()
		{
			SendCheckTeam();
		}
	}
}
