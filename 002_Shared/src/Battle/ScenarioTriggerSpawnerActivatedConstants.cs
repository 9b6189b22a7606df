/*
 * Key for the spawner id that an activation trigger refers to.
 */
namespace Shared.Battle
{
	public static class ScenarioTriggerSpawnerActivatedConstants
	{
		public const string SPAWNER_ID = "SpawnerId";
	}
}
