/*
 * Fetches the state of all quest slots from the meta server and reports the outcome through an
 * optional callback. ProcessCommand sends GET_SLOTS without a payload, logs every daily and
 * regular slot in the reply, and queues a CheckSlots task for each completed daily slot. Those
 * tasks may in turn queue further checks of their own.
 */
using Network;
using Common.MetaGame;
using Shared.Protocol.Quests;
using Shared.BinarySerializer;

namespace Client.Bot.Quests
{
    class GetSlotsInfo : BaseBotMetaCommand, Network.Client.INetworkResponseListener
    {
        public delegate void OnResponseCallback(bool succeeded);

        private OnResponseCallback _callback;

        public GetSlotsInfo(BotClientContext context, OnResponseCallback callback)
            : base(context)
        {
            _callback = callback;
        }

        public override void ProcessCommand()
        {
            mContext.Meta.SendQuery(MetaCommand.Quest, (byte)Shared.Protocol.MetaMethod.GET_SLOTS, null, this, false)
                .ResponseHandler(delegate(ClientMessage responseGetSlotsInfo)
                {
                    LogResponse("Quests.GetSlotsInfo", responseGetSlotsInfo, this.mContext);

                    // On failure it reports false to the callback and returns.
                    if (responseGetSlotsInfo.ResponseState != Error.Ok)
                    {
                        if (_callback != null)
                            _callback(false);
                        return;
                    }

                    // This is a direct cast, so a payload of another type throws before the
                    // callback is reached.
                    GetSlotsInfoResponse response = (GetSlotsInfoResponse)responseGetSlotsInfo.ResponseData;

                    if (response != null && response.Slots != null)
                    {
                        SlotsInfo slotsInfo = response.Slots;

                        if (slotsInfo.DailySlotInfos != null && slotsInfo.DailySlotInfos.Length > 0)
                        {
                            foreach (SlotInfo info in slotsInfo.DailySlotInfos)
                            {
                                Log.i("[DAILY SLOT INFO] ST: {0}; QT: {1}; CV: {2}; C: {3}", info.typeId, info.questTypeId, info.counterValue, info.complete);

                                if (info.complete)
                                {
                                    // Unlike CheckSlots, no slot is excluded here, so every
                                    // complete daily slot gets a check. For example, daily slots 3
                                    // and 5 both complete queue two CheckSlots tasks.
                                    this.mContext.TaskQueue.AddTask(new CheckSlots(this.mContext, info.typeId));
                                }
                            }
                        }

                        if (slotsInfo.SlotInfos != null && slotsInfo.SlotInfos.Length > 0)
                        {
                            foreach (SlotInfo info in slotsInfo.SlotInfos)
                            {
                                Log.i("[SLOT INFO] ST: {0}; QT: {1}; CV: {2}; C: {3}", info.typeId, info.questTypeId, info.counterValue, info.complete);
                            }
                        }
                    }

                    // Failures have already returned above, so the state here is Ok and the
                    // callback receives true. This is also the case when the response or its slot
                    // lists were null or empty.
                    if (_callback != null)
                        _callback(responseGetSlotsInfo.ResponseState == Error.Ok);
                });
        }
    }
}
