/*
 * Keeps the client's estimate of the server clock offset current. Construction registers
 * UpdateServerTime for GETTIME and sends the first query at once. Every reply, valid or not,
 * schedules the next query 300 seconds later through the Director's scheduler. Stop breaks that
 * loop by unscheduling GetServerTime and removing this listener's handlers.
 */
using System;
using TimeSpan = System.TimeSpan;

using Shared;
using Shared.BinarySerializer;
using Shared.Protocol;
using Common.MetaGame;
using Network;
using Network.Client;
using Common;
using Client.UI;
using UISystem;

using Client.CoreLoop;

public class CommonGlobalHandler : BaseNetworkGlobalHandler, INetworkResponseListener
{
    const float _timeUpdateInterval = 300f;
    
	public CommonGlobalHandler (MetaNetwork net, PlayerData playerData, SheduledTaskQueue taskQueue) : base(net, playerData, taskQueue)
	{
        RegisterHandler(Common.GETTIME, UpdateServerTime);
        
        // The first GETTIME query goes out during construction, so the meta network must already
        // exist when this handler is built.
        Start();
    }
    
    void Start()
    {
        GetServerTime();
    }
    
    public override void Stop()
    {
        // Checked with Exists so that Stop does not create or reach for a Director that isn't
        // there.
        if(MonoSingleton<Director>.Exists)
        {
            MonoSingleton<Director>.Instance.Scheduler.Unschedule(GetServerTime);
        }
        
        if(Network != null)
        {
            Network.CommandHandler.RemoveLocalCommandHandlers(this);
        }
    }
    
    void UpdateServerTime(IDataStruct response)
    {
        var result = response as ObjectValueLong;

        if(result != null)
        {
            // The delta is server time minus local UTC. For example, a server at 12:00:30 against
            // a local clock reading 12:00:00 gives +30 s, and InBattleInvitationTask subtracts
            // this delta to turn a server expiry into local time.
            TimeSpan timeDelta = UnixTime.UnixTimeToDateTime(result.value) - DateTime.UtcNow;
            _playerData.serverTimeDelta.Set(timeDelta, true);
        }

        // Note: не зависимо от успешности мы всё равно реcтартуем таск
        
        MonoSingleton<Director>.Instance.Scheduler.Schedule(GetServerTime, _timeUpdateInterval);
    }
    
    void GetServerTime()
    {
        NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.COMMON, Common.GETTIME, null, this);
    }
    
    public override MetaCommand GetMetaCommandHandlerType()
    {
        return MetaCommand.COMMON;
    }
}
