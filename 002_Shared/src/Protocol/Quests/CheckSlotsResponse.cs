/*
 * Returns updated slot information followed by any rewards gained.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol.Quests
{
	public class CheckSlotsResponse : IDataStruct
	{
		public SlotsInfo Slots;
		public Rewards.RewardsResponse Rewards;
		
		public CheckSlotsResponse() {}
		
		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref Slots);
			dst.Add(ref Rewards);
			return true;
		}
	}
}
