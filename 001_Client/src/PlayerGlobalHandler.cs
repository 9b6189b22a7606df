/*
 * Handles player-group messages: purchase boxes, friend statistics and friend group invitations.
 * Purchase and friend-statistic queries are resent through the Director's scheduler with a linear
 * backoff capped at 300 seconds, with this object as the response listener, and Stop unschedules
 * both. Incoming group invites become InBattleInvitationTask entries in the shared task queue.
 */
using UnityEngine;

using Shared;
using Shared.BinarySerializer;
using Shared.Protocol;
using Shared.Meta;
using static Shared.Meta.Purchases;
using Common.MetaGame;
using Network;
using Network.Client;
using Common;
using Client.UI;
using UISystem;

using Client.CoreLoop;

public class PlayerGlobalHandler : BaseNetworkGlobalHandler, INetworkResponseListener
{
    const float _purchasesStepDelay = 15; // in seconds
    const float _purchasesMaxDelay = 300; // in seconds - 5 minutes
    
    const float _friendStepDelay = 60; // in seconds
    const float _friendMaxDelay = 300; // in seconds - 5 minutes
    
    /// <summary>
    /// Counts consecutive failed purchase replies and is reset to zero after a success.
    /// </summary>
    int _purchasesTryCount = 0;

    /// <summary>
    /// Starts at 1 so that a successful reply schedules the next poll after 60 s.
    /// </summary>
    int _friendTryCount = 1;
    
    public PlayerGlobalHandler(MetaNetwork net, PlayerData playerData, SheduledTaskQueue taskQueue) : base(net, playerData, taskQueue)
    {
        RegisterHandler(Player.GETALLPURCHASEBOXES, AllPurchasesData);
        RegisterHandler(Player.GROUPINVITEREQ, OnFriendGroupInvite);
        RegisterHandler(Player.GROUPDISSOLVEREQ, OnFriendGroupDissolve);
        RegisterHandler(Player.FRIENDSSTATISTIC, OnFriendStatistic);
    }
    
    public override void Stop()
    {
        if(MonoSingleton<Director>.Exists)
        {
            MonoSingleton<Director>.Instance.Scheduler.Unschedule(GetAllPurchaseRequest);
            MonoSingleton<Director>.Instance.Scheduler.Unschedule(GetFriendsStatistic);
        }
    }
    
    void AllPurchasesData(IDataStruct response)
    {
        var result = response as AllBoxes;
        
        if(result == null)
        {
            // Backoff on failure is 15 s, 30 s, 45 s and so on, reaching the 300 s cap on the 20th
            // consecutive failure. A successful reply reschedules nothing here.
            _purchasesTryCount++;
            float time = _purchasesStepDelay * _purchasesTryCount;
            time = time > _purchasesMaxDelay ? _purchasesMaxDelay : time;

            MonoSingleton<Director>.Instance.Scheduler.Schedule(GetAllPurchaseRequest, time);

            return;
        }
        
        _purchasesTryCount = 0;
        _playerData.purchasesData.Set(result.Boxes);
        
        Log.i("Protocol.GetAllPurchaseBoxes: {0}", result);
    }
    
    void GetAllPurchaseRequest()
    {
        Network.SendQuery(MetaCommand.PLAYER, Player.GETALLPURCHASEBOXES, 
                          null, this);
    }
    
    void GetFriendsStatistic()
    {
        Network.SendQuery(MetaCommand.PLAYER, Player.FRIENDSSTATISTIC, 
                          null, this);
    }

    void OnFriendGroupInvite(IDataStruct response)
    {
        var invite = response as FriendGroupInviteData;
        
        if(invite != null)
        {
            // Each invite becomes its own queued task; that task converts the expiry and decides
            // when it can be shown.
            _taskQueue.AddTask(new InBattleInvitationTask(_playerData, invite));
        }
    }

    void OnFriendGroupDissolve(IDataStruct response)
    {
    }
    
    void OnFriendStatistic(IDataStruct response)
    {
        var responce = response as FriendStatisticResponce;
        
        if(responce != null)
        {
            _friendTryCount = 1;
            
		    // Reads the current FriendsData, changes only the online count and pending-invite
		    // flag, and stores it again.
		    FriendsData data = _playerData.friendsData.Get();
            data.onlineFriendCount = responce.onlineCount;
            data.hasUnconfirmInvite = responce.unconfirmInvite;
            _playerData.friendsData.Set(data);
        }
        else
        {
            _friendTryCount++;
        }
        
        // Polling continues after success and failure alike. A success gives 60 s; consecutive
        // failures give 120 s, 180 s and 240 s, then 300 s from the fourth failure on.
        float time = _friendStepDelay * _friendTryCount;
        time = time > _friendMaxDelay ? _friendMaxDelay : time;
        
        // Unscheduling first stops a reply that arrives while a poll is already pending from
        // adding a second pending poll.
        MonoSingleton<Director>.Instance.Scheduler.Unschedule(GetFriendsStatistic);
        MonoSingleton<Director>.Instance.Scheduler.Schedule(GetFriendsStatistic, time);
    }
    
    public override MetaCommand GetMetaCommandHandlerType()
    {
        return MetaCommand.PLAYER;
    }
}
