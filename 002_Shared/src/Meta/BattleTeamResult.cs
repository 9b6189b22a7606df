/*
 * Holds one team's end-of-battle experience and hero frag count. Serialize writes the team id,
 * then experience, then frag count, and that fixed order defines the encoded layout.
 */
using Shared.BinarySerializer;

namespace Shared.Meta
{
	public class BattleTeamResult : IDataStruct
	{
		private byte _teamId;
		private int _experience;
		private int _fragsHero;

		public BattleTeamResult() { }

		public byte TeamId
		{
			get { return _teamId; }
			set { _teamId = value; }
		}

		public int Experience
		{
			get { return _experience; }
			set { _experience = value; }
		}

		public int FragsHero
		{
			get { return _fragsHero; }
			set { _fragsHero = value; }
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add( ref _teamId);
			dst.Add( ref _experience);
			dst.Add( ref _fragsHero);
			return true;
		}
	}
}
