/*
 * Treats BattleType as bit flags; IsMatch is true when value contains every flag set in compareTo.
 */
namespace Shared.Meta
{
	public static class BattleTypeHelper
	{
		public const BattleType ANY = BattleType.SyncPVP | BattleType.AsyncPVP | BattleType.AsyncPVE;

		public static bool IsMatch(BattleType value, BattleType compareTo)
		{
			return (value & compareTo) == compareTo;
		}
	}
}
