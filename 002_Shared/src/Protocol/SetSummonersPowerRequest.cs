/*
 * Sets a summoner's power for one battle type and one hero.
 */
using System;
using Shared.BinarySerializer;
using Shared.Meta;

namespace Shared.Protocol
{
	public class SetSummonersPowerRequest : IDataStruct
	{
		public BattleType battleType;
		public short heroDescriptionId;
		public short powerDescriptionId;

		public SetSummonersPowerRequest() {}

		public SetSummonersPowerRequest(BattleType battleType, short heroDescriptionId, short powerDescriptionId)
		{
			this.battleType = battleType;
			this.heroDescriptionId = heroDescriptionId;
			this.powerDescriptionId = powerDescriptionId;
		}

		public bool validate()
		{
			// The battle type must be a defined enum value; the hero id may be zero, but the power
			// id must be positive.
			return Enum.IsDefined(typeof(BattleType), battleType) && heroDescriptionId >= 0 && powerDescriptionId > 0;
		}

		public bool Serialize(IBinarySerializer dst)
		{
			// Narrowed to one byte and cast back, so a reading pass restores it.
			var a = (byte)battleType;
			dst.Add(ref a);
			battleType = (BattleType)a;

			dst.Add(ref heroDescriptionId);
			dst.Add(ref powerDescriptionId);
			return true;
		}
	}
}
