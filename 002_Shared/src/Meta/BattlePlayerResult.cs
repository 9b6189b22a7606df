using Shared.BinarySerializer;

namespace Shared.Meta
{
	/// <summary>
	/// One player's line of a battle result: team, who, the hero and summoner's power played, the
	/// frags and deaths by kind, and how the battle ended for him.
	/// </summary>
	public class BattlePlayerResult : IDataStruct
	{
		public byte TeamId;
		public long PlayerId;
		public string PlayerName;
		public BattleResultType ResultType;
		public byte FragsHero;
		public byte FragsHeroAssist;
		public short FragsMinion;
		public byte FragsBuilding;
		public short FragsNeutral;
		public byte KilledByHero;
		public byte KilledByCreep;
		public byte KilledByBuilding;
		public byte KilledByNeutral;
		public short HeroDescriptionId;
		public short SummonersPowerDescriptionId;
		public int GroupId;
		public string FacebookId;
		public string FacebookEmail;

		public BattlePlayerResult() { }

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref TeamId);
			dst.Add(ref PlayerId);
			dst.Add(ref PlayerName);
			var resultType = (byte)ResultType;
			dst.Add(ref resultType);
			ResultType = (BattleResultType)resultType;
			dst.Add(ref FragsHero);
			dst.Add(ref FragsHeroAssist);
			dst.Add(ref FragsMinion);
			dst.Add(ref FragsBuilding);
			dst.Add(ref FragsNeutral);
			dst.Add(ref KilledByHero);
			dst.Add(ref KilledByCreep);
			dst.Add(ref KilledByBuilding);
			dst.Add(ref KilledByNeutral);
			dst.Add(ref HeroDescriptionId);
			dst.Add(ref SummonersPowerDescriptionId);
			dst.Add(ref GroupId);
			dst.Add(ref FacebookId);
			dst.Add(ref FacebookEmail);
			return true;
		}
	}
}
