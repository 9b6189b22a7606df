/*
 * Collects base, win and level-up rewards together with the rewarded player and heroes.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol.Rewards
{
	public class RewardsResponse : IDataStruct
	{
		public RewardInfo[] BaseRewards;
		public RewardInfo[] WinRewards;
		public RewardInfo[] PlayerLevelUpRewards;
		
		public PlayerContext.Player RewardedPlayer;
		public PlayerContext.Hero[] RewardedHeroes;
		
		public RewardsResponse() {}
		
		/// <summary>
		/// Only BaseRewards is checked; the other arrays may be null and still count as valid.
		/// </summary>
		public bool IsValid { get { return BaseRewards != null; } }
		
		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref BaseRewards);
			dst.Add(ref WinRewards);
			dst.Add(ref PlayerLevelUpRewards);
			
			dst.Add(ref RewardedPlayer);
			dst.Add(ref RewardedHeroes);
			return true;
		}
	}
}
