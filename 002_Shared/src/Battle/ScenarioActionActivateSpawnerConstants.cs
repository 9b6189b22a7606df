/*
 * Keys for the spawner id and the activate flag of an activate-spawner action.
 */
namespace Shared.Battle
{
	public static class ScenarioActionActivateSpawnerConstants
	{
		public const string SPAWNER_ID = "SpawnerID";
		public const string ACTIVATE = "Activate";
	}
}
