/*
 * String keys that name an activate-trigger action's trigger id and its value.
 */
namespace Shared.Battle
{
	public static class PVEActionActivateTriggerConstants
	{
		public const string TRIGGER_ID = "TriggerID";
		public const string VALUE = "Value";
    }
}
