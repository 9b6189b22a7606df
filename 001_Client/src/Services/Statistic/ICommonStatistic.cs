using System;
using System.Collections.Generic;
using Client;

namespace Services.Statistic
{
    /// <summary>
    /// Byte flags listing which extra player fields to attach; combine with |, e.g. PlayerId |
    /// PlayerLevel equals 0x21.
    /// </summary>
    [Flags]
    public enum StatisticExtraDataFlags : byte
    {
        None             = 0x0,
        PlayerId         = 0x1,
        PlayerName       = 0x2,
        FBid             = 0x4,
        SyncPvPBattles   = 0x8,
        ASyncPvPBattles  = 0x10,
        PlayerLevel      = 0x20,
        SessionOrderId   = 0x40,
    }
    public interface ICommonStatistic
    {
        void Destroy();
        // Sends an event to your current statistic bucket
        //string evt - event identifier
        //Dictionary<string, object> param - parameters for an event
        void SendEvent(string evt, Dictionary<string, object> param, StatisticExtraDataFlags flasgs = StatisticExtraDataFlags.None);
        // Starts a new timer for an event
        // string evt - event identifier
        void PushTimeTracking(string evt);
        /// <summary>
        /// Ends the timer started by PushTimeTracking for the same event and returns a long.
        /// </summary>
        long PopTimeTracking(string evt);

        string UserID { get; }
        string SessionID {get;}

        /// <summary>
        /// Account lifecycle reports.
        /// </summary>
        void RegisterAccountCompleted(long playerId);
        void RegisterAccountFailed();
        void AccountDeleted(long playerId);
        void RestartForNewAccount();
    }
}
