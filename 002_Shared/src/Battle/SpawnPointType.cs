/*
 * Kinds of spawn point, numbered from 0 for Regular to 5 for MonstersSpawner.
 */
namespace Shared.Battle
{
	public enum SpawnPointType
	{
		Regular,
		Hero,
		Temp,
		Glyph,
		SingleUnit,
		MonstersSpawner
	}
}
