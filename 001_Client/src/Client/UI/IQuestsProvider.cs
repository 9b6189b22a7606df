/*
 * Quest slot access with results delivered through callbacks, plus the current server time.
 */
using Shared.Protocol.Quests;
using Shared.Protocol.Rewards;
using System;

namespace Client.UI
{
    public interface IQuestsProvider
    {
        void GetSlots(Action<SlotsInfo> action);
        void CompleteSlot(int slotID, Action<SlotsInfo, RewardInfo[]> action);
        DateTime CurrentServerTime { get; }
    }
}
