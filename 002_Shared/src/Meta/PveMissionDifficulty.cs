/*
 * Mission difficulty stored as a byte, from Easy 0 to Hard 2.
 */
namespace Shared.Meta
{
	public enum PveMissionDifficulty : byte
	{
		Easy = 0,
		Medium = 1,
		Hard = 2
	}
}
