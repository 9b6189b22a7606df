/*
 * Bundles the common data, the hero data and a table of hero levels per rune level for a player's
 * startup, serialized in that order.
 */
using System.Xml.Serialization;
using Shared.BinarySerializer;

namespace Shared.Protocol.PlayerContext
{
	public class StartupData : IDataStruct
	{
		public Common CommonData;
		public Heroes HeroesData;
		public short[] RequiredHeroLevelsPerRuneLevel;

		public StartupData() {}

		public StartupData(Common commonData, Heroes heroesData, short[] requiredHeroLevelsPerRuneLevel)
		{
			CommonData = commonData;
			HeroesData = heroesData;
			RequiredHeroLevelsPerRuneLevel = requiredHeroLevelsPerRuneLevel;
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref CommonData);
			dst.Add(ref HeroesData);
			// The level table is a plain short array that the serializer handles directly.
			dst.Add(ref RequiredHeroLevelsPerRuneLevel);

			return true;
		}

		public override string ToString()
		{
			// The level table is left out of this text.
			return string.Format("[StartupData] {0}; {1}", CommonData, HeroesData);
		}
	}
}
