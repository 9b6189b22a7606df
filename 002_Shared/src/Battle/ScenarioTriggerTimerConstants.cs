/*
 * Key for the activation time of a timer trigger.
 */
namespace Shared.Battle
{
	public static class ScenarioTriggerTimerConstants
	{
		public const string ACTIVATION_TIME = "ACTIVATION_TIME";
	}
}
