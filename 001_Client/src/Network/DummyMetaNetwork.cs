/*
 * Meta network that never touches a connection. Send discards its input, and SendQuery builds a
 * ClientMessage with its owner set but neither sends nor queues it. CommandHandler exposes a
 * dispatcher whose methods do nothing.
 */
using System;
using Common.MetaGame;
using Shared.BinarySerializer;
using Shared.Protocol;

namespace Network
{
	public class DummyMetaNetwork : IMetaNetwork
	{
		public ICommandHandler CommandHandler { get { return mDispatcher; } }

		private ICommandHandler mDispatcher;

		public DummyMetaNetwork()
		{
			mDispatcher = new DummyMetaNetworkEventDispatcher();
		}

		public void Send(MetaCommand messageCommand, byte subCommand, Shared.BinarySerializer.IDataStruct data
		                 , bool showProgress = false, double timeOut = 0, Action timeoutHandler = null)
		{
			// Do nothing
		}

		public ClientMessage SendQuery(MetaCommand messageCommand, byte subCommand, Shared.BinarySerializer.IDataStruct data
		                               , Network.Client.INetworkResponseListener owner, bool showProgress = false, double timeOut = 0)
		{
			var msg = new ClientMessage(this, messageCommand, subCommand, data, showProgress, timeOut);
			msg.SetOwner(owner);
			return msg;
		}
	}
}
