/*
 * Sets up and tears down the client's global meta-network handlers. IsConnected reports the meta
 * link. RegisterGlobalHandlers builds one handler per MetaCommand group over the shared PlayerData
 * and task queue and registers each one under the key that its GetMetaCommandHandlerType also
 * returns. UnregisterGlobalHandlers removes the command handlers and then stops them.
 */
using UnityEngine;

using Client.CoreLoop;

using Common.MetaGame;

using Shared.Protocol;
using Shared.BinarySerializer;

using Network;
using Network.Client;

public class ClientMetaNetworkHandler
{
	PlayerData _playerData;
    SheduledTaskQueue _taskQueue;

    public ClientMetaNetworkHandler (PlayerData playerData, SheduledTaskQueue taskQueue)
    {
        _playerData = playerData;
        _taskQueue = taskQueue;
    }

    public bool IsConnected
    {
        get
        {
            // Defaults to false when no NetworkLayer exists, so the getter never touches Instance
            // in that case.
            bool result = false;

            if (NetworkLayer.Exists)
            {
                result = NetworkLayer.Instance.IsMetaConnected;
            }

            return result;
        }
    }

    public void RegisterGlobalHandlers()
    {
		MetaNetwork net = NetworkLayer.Instance.MetaNetwork;
		// Without a meta network no handler is registered; the error is logged and the call
		// returns.
		if (net == null) {
			Log.e ("Meta doesn't exist!!!");
			return;
		}

        // All the handlers share the same PlayerData and task queue, so their updates land in one
        // place.
        net.CommandHandler.RegisterGlobalHandler(MetaCommand.BATTLE, new BattleGlobalHandler(net, _playerData, _taskQueue));
        net.CommandHandler.RegisterGlobalHandler(MetaCommand.PLAYER_CONTEXT, new PlayerContextGlobalHandler(net, _playerData, _taskQueue));
        net.CommandHandler.RegisterGlobalHandler(MetaCommand.PLAYER, new PlayerGlobalHandler(net, _playerData, _taskQueue));
        net.CommandHandler.RegisterGlobalHandler(MetaCommand.COMMON, new CommonGlobalHandler(net, _playerData, _taskQueue));
        net.CommandHandler.RegisterGlobalHandler(MetaCommand.GAME_OPERATION, new GameGlobalHandler(net, _playerData, _taskQueue));
    }

    /// <summary>
    /// Unlike RegisterGlobalHandlers there is no null check here, so
    /// NetworkLayer.Instance.MetaNetwork must exist whenever this is called.
    /// </summary>
    public void UnregisterGlobalHandlers()
    {
        NetworkLayer.Instance.MetaNetwork.CommandHandler.RemoveLocalCommandHandlers(null, 0, 0);
        NetworkLayer.Instance.MetaNetwork.CommandHandler.StopHandlers();
    }
}
