/*
 * Difficulty levels spaced by tens starting at 10; Undefined is 0 and is the default.
 */
namespace Shared.Meta
{
	public enum DifficultyLevel
	{
		Undefined = 0,
		Easy = 10,
		Normal = 20,
		Hard = 30
	}
}
