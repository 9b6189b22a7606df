/*
 * Key for the text of a log-message action.
 */
namespace Shared.Battle
{
	public static class ScenarioActionLogMessageConstants
	{
		public const string MESSAGE_TEXT = "MessageText";
	}
}
