/*
 * Meta command that sends a TEAM/RUNE_SET_CHECK query with no payload and attaches no response
 * handler.
 */
using Network;
using Network.Client;

using Shared.Protocol;


namespace Client.Bot
{
	class CheckHero : BaseBotMetaCommand, INetworkResponseListener
	{
		public CheckHero(BotClientContext context) : base(context)
		{
		}

		private void SendCheckHero()
		{
			mContext.Meta.SendQuery(
				Common.MetaGame.MetaCommand.TEAM,
				(byte)Common.MetaGame.MetaQueries.RUNE_SET_CHECK,
				null, 
				this,
				false, 0
			);
		}

		public override void ProcessCommand()
		{
			SendCheckHero();
		}
	}
}
