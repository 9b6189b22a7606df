using Shared.Battle;
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class SummaryHeroStatisticsModel : IDataStruct
	{
		public BattleTopology.PlayerRole role;
		public ID<Battle.IEntity> UnitId;
		public short HeroDescriptionId;
		public short SummonersPowerDescriptionId;
		public bool IsActive;

		public string playerName;
		public int groupId;
		public string facebookId;
		public string facebookEmail;

		// -------------------
		// Frags

		public byte fragsHero;

		public byte fragsAssistHero;

		// total count, because do not care about
		public short fragsCreep; 

		// total count, because do not care about
		public byte fragsBuilding; 

		// total count, because do not care about
		public short fragsNeutral; //total count, because do not care about

		// killer = hero who kills this hero of this statistics
		// victim = this hero of this statistics
		public byte killedByHero;

		// killer = creep who kills this hero of this statistics
		// victim = this hero of this statistics
		public byte killedByCreep;

		// killer = building who kills this hero of this statistics
		// victim = this hero of this statistics
		public byte killedByBuilding;

		// killer = neutral who kills this hero of this statistics
		// victim = this hero of this statistics
		public byte killedByNeutral;

		public SummaryHeroStatisticsModel()
		{
		}

		public bool Serialize(IBinarySerializer saver)
		{
			// The wire order differs from the field declaration order, so readers must follow this
			// method and not the layout of the class.
			saver.Add(ref role);

			// Frags
			saver.Add(ref fragsHero);
			saver.Add(ref fragsAssistHero);
			saver.Add(ref fragsCreep);
			saver.Add(ref fragsBuilding);
			saver.Add(ref fragsNeutral);

			// KillerCount
			saver.Add(ref killedByHero);
			saver.Add(ref killedByCreep);
			saver.Add(ref killedByBuilding);
			saver.Add(ref killedByNeutral);

			saver.Add(ref UnitId);
			saver.Add(ref HeroDescriptionId);
			saver.Add(ref SummonersPowerDescriptionId);
			saver.Add(ref IsActive);

			saver.Add(ref playerName);
			saver.Add(ref groupId);
			saver.Add(ref facebookId);
			saver.Add(ref facebookEmail);

			return true;
		}
	}
}
