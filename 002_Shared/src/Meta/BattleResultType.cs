/*
 * Battle outcome stored as a byte; Unknown is 0, which is the default.
 */
namespace Shared.Meta
{
	public enum BattleResultType : byte
	{
		Unknown = 0,
		Win = 1,
		Defeat = 2,
		Leave = 3
	}
}
