/*
 * Abstract base for the meta-network message handlers. It keeps the PlayerData and
 * SheduledTaskQueue it is given so that subclasses can write received data and queue tasks, and
 * each subclass reports its own MetaCommand group.
 */
using UnityEngine;

using Shared;
using Shared.Protocol;
using Shared.BinarySerializer;

using Network;
using Network.Client;

using Common.MetaGame;

using Client.CoreLoop;

public abstract partial class BaseNetworkGlobalHandler : AbstractHandler
{
    protected PlayerData _playerData;
    protected SheduledTaskQueue _taskQueue;

	public BaseNetworkGlobalHandler (MetaNetwork net, PlayerData playerData, SheduledTaskQueue taskQueue) : base(net)
	{
        _playerData = playerData;
        _taskQueue = taskQueue;
    }

    public abstract MetaCommand GetMetaCommandHandlerType();
}
