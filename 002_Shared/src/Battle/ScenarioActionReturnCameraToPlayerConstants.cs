/*
 * Keys for a return-camera action's duration and its hold-world setting.
 */
namespace Shared.Battle
{
	public static class ScenarioActionReturnCameraToPlayerConstants
	{
		public const string DURATION = "dURATION";
		public const string HOLD_WORLD = "HoldWorld";
	}
}
