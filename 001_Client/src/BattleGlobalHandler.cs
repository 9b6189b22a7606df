/*
 * Handles the battle group's accept-battle reply. The constructor registers GetBattleNode for
 * ACCEPTBATTLEREQ, and GetBattleNode turns the reply into a ServerInfo kept in the shared player
 * data.
 */
using UnityEngine;

using Shared.BinarySerializer;

using Shared.Protocol;

using Network;
using Network.Client;

using Common.MetaGame;

using Client.CoreLoop;

public class BattleGlobalHandler : BaseNetworkGlobalHandler
{
	public BattleGlobalHandler (MetaNetwork net, PlayerData playerData, SheduledTaskQueue taskQueue) : base(net, playerData, taskQueue)
	{
        RegisterHandler(Battle.ACCEPTBATTLEREQ, GetBattleNode);
    }

    void GetBattleNode(IDataStruct resp)
    {
        var battleResponse = resp as AcceptBattleResponse;
        ServerInfo serverInfo = new ServerInfo();
        // The reply's host becomes the address, its node the name and its token the key, and the
        // result replaces whatever battleServerInfo held before.
        serverInfo.ServerAddress = battleResponse.battleHost;
        serverInfo.ServerName = battleResponse.battleNode;
        serverInfo.ServerKey = battleResponse.token;
        
        _playerData.battleServerInfo.Set(serverInfo);
    }
    
    public override MetaCommand GetMetaCommandHandlerType()
    {
        return MetaCommand.BATTLE;
    }
}
