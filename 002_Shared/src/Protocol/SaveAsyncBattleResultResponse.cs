/*
 * Returns the saved battle's id followed by the rewards it produced.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class SaveAsyncBattleResultResponse : IDataStruct
	{
		public long BattleId;
		public Rewards.RewardsResponse Rewards;

		public SaveAsyncBattleResultResponse()
		{
		}

		public SaveAsyncBattleResultResponse(long battleId, Rewards.RewardsResponse rewards)
		{
			BattleId = battleId;
			Rewards = rewards;
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref BattleId);
			dst.Add(ref Rewards);
			return true;
		}
	}
}
