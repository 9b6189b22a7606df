/*
 * Meta server messaging. SendQuery returns a ClientMessage and takes an owner listener. Send
 * returns nothing and takes an optional timeout handler. Both take a command, a byte subcommand
 * and data.
 */
using Common.MetaGame;
using Network.Client;
using Shared;
using Shared.BinarySerializer;
using System;

namespace Network
{
    public interface IMetaNetwork
    {
        ICommandHandler CommandHandler { get; }

        ClientMessage SendQuery(MetaCommand messageCommand, byte subCommand, IDataStruct data, INetworkResponseListener owner, bool showProgress = false, double timeOut = 0);
        void Send(MetaCommand messageCommand, byte subCommand, IDataStruct data, bool showProgress = false, double timeOut = 0, Action timeoutHandler = null);
    }
}
