/*
 * Declares read-only views of a player, which has a name and heroes. Each hero has a description
 * id, a runes level, active runes and named rune sets, and a rune set can be flagged as default.
 */
using System.Collections.Generic;

namespace Shared.Meta
{
	public class Common
	{
		public interface IRune
		{
			byte Id { get; }
		}

		public interface IRuneSet
		{
			short Id { get; }
			string Name { get; }
			bool IsDefault { get; }
			IEnumerable<IRune> Runes { get; }
		}

		public interface IPlayerHero
		{
			short DescriptionId { get; }
			short RunesLevel { get; }
			IEnumerable<IRune> ActiveRunes { get; }
			IEnumerable<IRuneSet> RuneSets { get; }
		}

		public interface IPlayer
		{
			string PlayerName { get; }
			IEnumerable<IPlayerHero> Heroes { get; }
		}
	}
}
