/*
 * Bot command bases: meta commands keep the bot's client context and run only while its meta
 * connection is up; battle commands keep a BattleNest.
 */
using Network;
using Network.Client;


namespace Client.Bot
{
	public abstract class BaseBotMetaCommand : BaseBotCommand
	{
		protected BotClientContext mContext;

		public abstract void ProcessCommand();

		public BaseBotMetaCommand(BotClientContext context)
		{
			this.mContext = context;
		}

		/// <summary>
		/// One format string serves both outcomes: {0} gets the response state and {1} the player
		/// id. The return value is cm.IsOk.
		/// </summary>
		public static bool LogResponse(string message, ClientMessage cm, BotClientContext context)
		{
			if (cm.IsOk)
			{
				Log.i(message, cm.ResponseState, context.PlayerID);
				return true;
			}

			Log.e(message, cm.ResponseState, context.PlayerID);
			return false;
		}

		/// <summary>
		/// The scheduler checks this first; a task that comes due while disconnected is dropped,
		/// not retried.
		/// </summary>
		public bool CanProcess()
		{
			return mContext.Meta.Connected;
		}
	}

	public abstract class BaseBotBattleCommand : BaseBotCommand
	{
		protected global::Client.Battle.BattleNest mBattleNetwork;

		public BaseBotBattleCommand(global::Client.Battle.BattleNest network)
		{
			mBattleNetwork = network;
		}
	}
}
