/*
 * Maps meta commands to handlers: global handlers per command, and local handlers per command,
 * subcommand and owner. It also offers removal by owner and a stop for the handlers.
 */
using Common.MetaGame;
using Network.Client;

namespace Network
{
    public interface ICommandHandler
    {
        void RegisterGlobalHandler(MetaCommand command, AbstractHandler handler);
        bool RegisterLocalCommandHandler(MetaCommand command, int subCommand, INetworkResponseListener owner, AbstractHandler.responseResultHandlerDelegate handler);
        void RemoveLocalCommandHandlers(INetworkResponseListener owner, MetaCommand command = 0, int subCommand = 0);
        void StopHandlers();
    }
}
