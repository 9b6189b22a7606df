/*
 * Client connection for meta-game commands, built on ClientNetwork. Send wraps a request in a
 * MetaMessageRequest, serializes it and sends it; SendQuery instead wraps it in a ClientMessage
 * with an owner and pushes it to the dispatcher. Incoming remote calls are deserialized into
 * MetaMessageResponse objects and queued on the same dispatcher. Service pumps that dispatcher
 * each tick, together with the response waiter that shows progress for requests and reports
 * timeouts. Closing the connection clears both.
 */
using System;
using Common.MetaGame;
using Network.Client;
using Network.Core;
using Shared.BinarySerializer;
using Shared.Protocol;

namespace Network
{
	public class MetaNetwork : ClientNetwork, IRCallProcessor, IMetaNetwork
	{
		public delegate void RequestTimeout();
		public RequestTimeout OnRequestTimeout;
		
		private MetaNetworkEventDispatcher  mDispatcher;
		private ResponseWaiter				mResponseWaiter;
		
		public MetaNetwork(long playerId, int disconnectTimeout)
			: base(playerId, disconnectTimeout)
		{
			// Registers this object so incoming remote calls reach ProcessRCall. Data arriving
			// before mDispatcher is assigned below is counted but not dispatched.
			SetRCallProcessor(this);
			mResponseWaiter = new ResponseWaiter();
			mDispatcher = new MetaNetworkEventDispatcher(this);
		}

		void IRCallProcessor.ProcessRCall(IEndPoint endPoint, byte[] data)
		{
			ReceivedDataCount(data.Length);
			if (mDispatcher != null)
			{
				var msg = ProtocolSerializer.fromArray<MetaMessageResponse>(data);
				mDispatcher.AddResponse(msg);
			}
		}

		private IMetaCommandDispatcher CommandDispatcher { get { return mDispatcher; } }
		public ResponseWaiter ResponseWaiter { get { return mResponseWaiter; } }

		/// <summary>
		/// Maps a sub-command number to its enum name for the given command; for example, BATTLE
		/// with the JOIN value gives "JOIN". An unlisted command logs an error and returns the bare
		/// number.
		/// </summary>
		public static string GetSubCommandName(MetaCommand command, int subCommand)
		{
			switch(command)
			{
			case MetaCommand.BATTLE:        return ((BattleSubCommand)subCommand).ToString();
			case MetaCommand.PLAYER:        return ((PlayerSubCommand)subCommand).ToString();
			case MetaCommand.HEROES:        return ((HeroesSubCommand)subCommand).ToString();
			case MetaCommand.RUNES:         return ((RunesSubCommand)subCommand).ToString();
			case MetaCommand.PLAYER_CONTEXT:return ((PlayerContextSubCommand)subCommand).ToString();
			case MetaCommand.QUESTS:        return ((QuestsSubCommand)subCommand).ToString();
			case MetaCommand.COMMON:        return ((CommonSubCommand)subCommand).ToString();
			case MetaCommand.ADMIN:         return ((AdminSubCommand)subCommand).ToString();
			case MetaCommand.CHEAT:         return ((CheatSubCommand)subCommand).ToString();
			case MetaCommand.PROMO_CODES:   return ((PromoCodesSubCommand)subCommand).ToString();
			default:
				Log.e("Unknown command type {0}", command);
				return subCommand.ToString();
			}
		}
		
		public static string GetMessageWaiterName(MetaCommand command, byte subCommand)
		{
			// Example: BATTLE with JOIN gives "send: BATTLE.JOIN", the name Send shows the
			// progress waiter under.
			return string.Format("send: {0}.{1}", command, GetSubCommandName(command, subCommand));
		}
		
		protected override void OnCloseConnection ()
		{
			// Pending waiters and queued messages are dropped before the base class closes the
			// connection.
			mResponseWaiter.Clear();
			mDispatcher.Clear();
			base.OnCloseConnection ();
		}
		
		public override void Service()
		{
			base.Service();
			mDispatcher.service();
			
			// ProcessWaiters returning true triggers the OnRequestTimeout callback, if one is set.
			if( mResponseWaiter.ProcessWaiters() )
			{
				if (OnRequestTimeout != null)
				{
					OnRequestTimeout();
				}
			}
		}
		
		public override bool ConnectToFrontServer(string serverAddr, string appName, string secretKey, out string error)
		{
			bool res = base.ConnectToFrontServer(serverAddr, appName, secretKey, out error);
			return res;
		}

		public ICommandHandler CommandHandler { get { return mDispatcher; } }

		public ClientMessage SendQuery(MetaCommand messageCommand, byte subCommand, IDataStruct data, Client.INetworkResponseListener owner
			, bool showProgress = false, double timeOut = 0)
		{
			// Returns null while not connected, so callers chaining ResponseHandler onto the
			// result need a live connection.
			if (!Connected)
			{
				return null;
			}

			if (Log.IsActive) Log.d("SendQuery: {0}.{1}, wait: {2}, timeout: {3}"
			              , messageCommand, GetSubCommandName(messageCommand, subCommand)
			              , showProgress, timeOut );
			
			var msg = new ClientMessage(this, messageCommand, subCommand, data, showProgress, timeOut);
			msg.SetOwner(owner);
			mDispatcher.PushMessage(msg);
			return msg;
		}
		
		public void Send(MetaCommand messageCommand, byte subCommand, IDataStruct data, bool showProgress = false, double timeOut = 0, Action timeoutHandler = null )
		{
			if (!Connected)
			{
				Log.e( "Try send data to non connected");
				return;
			}
			
			// Sub-command 0 is rejected here, just like the NONE command, as an invalid request.
			if (messageCommand == MetaCommand.NONE || subCommand == 0)
			{
				Log.e("Try send incorrect command {0}.{1}", messageCommand, GetSubCommandName(messageCommand, subCommand));
				return;
			}
			
			MetaMessageRequest request = new MetaMessageRequest();
			request.Command   = messageCommand;
			request.SubCommand= subCommand;
			request.Data	  = data;
			
			Send( ProtocolSerializer.toArray( ref request ) );
			
			// With showProgress set, the waiter is shown under the message's name with the given
			// timeout and handler.
			if (showProgress)
			{
				ResponseWaiter.Show(GetMessageWaiterName(request.Command, request.SubCommand)
					                , "Waiting for server response", timeOut, timeoutHandler);
			}
		}
	}
}
