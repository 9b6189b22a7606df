/*
 * Key for the unit tag function that a unit-spawned trigger uses.
 */
namespace Shared.Battle
{
	public static class ScenarioTriggerUnitSpawnedConstants {
		public const string TARGET_UNIT_TAG_FUNC = "TargetUnitTagFunction";
	}
}
