/*
 * Asks the meta server about one quest slot and logs what comes back. ProcessCommand sends a
 * CHECK_SLOTS query holding only the slot id given at construction, and the response handler logs
 * the daily and regular slot entries. Completed daily slots are fed back into the bot's task queue
 * as further CheckSlots commands, so one check can fan out over several slots.
 */
using Network;
using Common.MetaGame;
using Shared.Protocol.Quests;
using Shared.BinarySerializer;
using Shared.Protocol;

namespace Client.Bot.Quests
{
    class CheckSlots : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        private readonly int _slotId;

        public CheckSlots(BotClientContext context, int slotId)
            : base(context)
        {
            _slotId = slotId;
        }

        public override void ProcessCommand()
        {
            CheckSlotsRequest checkSlotsRequest = new CheckSlotsRequest { slotIds = new int[] { _slotId } };

            mContext.Meta.SendQuery(MetaCommand.Quest, (byte)MetaMethod.CHECK_SLOTS, checkSlotsRequest, this, false)
                .ResponseHandler(delegate(ClientMessage responseCheckSlots)
                {
                    LogResponse("Quests.CheckSlots", responseCheckSlots, this.mContext);

                    // A non-Ok state has already been logged by LogResponse, so the handler just
                    // stops.
                    if (responseCheckSlots.ResponseState != Error.Ok)
                        return;

                    // This is a direct cast: data of another type throws, while null falls through
                    // to the null check below.
                    CheckSlotsResponse response = (CheckSlotsResponse)responseCheckSlots.ResponseData;
                    
                    if (response != null && response.Slots != null)
                    {
                        SlotsInfo slotsInfo = response.Slots;

                        if (slotsInfo.DailySlotInfos != null && slotsInfo.DailySlotInfos.Length > 0)
                        {
                            foreach (SlotInfo info in slotsInfo.DailySlotInfos)
                            {
                                Log.i("[DAILY SLOT INFO] ST: {0}; QT: {1}; CV: {2}; C: {3}", info.typeId, info.questTypeId, info.counterValue, info.complete);

                                // Each complete daily slot other than the one just checked queues
                                // another CheckSlots for its type id.
                                if (info.complete && info.typeId != _slotId)
                                {
                                    // Excluding the checked slot keeps a slot that still reports
                                    // complete from queuing itself again. For example, checking
                                    // slot 4 when daily slots 4 and 7 are both complete queues
                                    // only slot 7.
                                    this.mContext.TaskQueue.AddTask(new CheckSlots(this.mContext, info.typeId));
                                }
                            }
                        }

                        if (slotsInfo.SlotInfos != null && slotsInfo.SlotInfos.Length > 0)
                        {
                            foreach (SlotInfo info in slotsInfo.SlotInfos)
                            {
                                // Regular slots are only logged and are never queued.
                                Log.i("[SLOT INFO] ST: {0}; QT: {1}; CV: {2}; C: {3}", info.typeId, info.questTypeId, info.counterValue, info.complete);
                            }
                        }
                    }
                });
        }
    }
}
