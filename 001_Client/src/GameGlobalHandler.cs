using Network;

using Common.MetaGame;

using Client.CoreLoop;

/// <summary>
/// The handler of GAME_OPERATION (the menu's game search and party battles): it holds no handler
/// of its own, the screens register theirs on it while they are shown.
/// </summary>
public class GameGlobalHandler : BaseNetworkGlobalHandler
{
	public GameGlobalHandler (MetaNetwork net, PlayerData playerData, SheduledTaskQueue taskQueue) : base(net, playerData, taskQueue)
	{
    }

    public override MetaCommand GetMetaCommandHandlerType()
    {
        return MetaCommand.GAME_OPERATION;
    }
}
