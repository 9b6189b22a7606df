/*
 * Groups the daily slots with their revive time and count, and the other slots, serialized in that
 * order.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol.Quests
{ 
	public class SlotsInfo : IDataStruct
	{
		public int DailySlotsReviveTime;
		public int DailySlotsReviveCount;
		public SlotInfo[] DailySlotInfos;
		
		public SlotInfo[] SlotInfos;
		
		public SlotsInfo() {}
		
		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref DailySlotsReviveTime);
			dst.Add(ref DailySlotsReviveCount);
			dst.Add(ref DailySlotInfos);
			dst.Add(ref SlotInfos);
			return true;
		}
	}
}
