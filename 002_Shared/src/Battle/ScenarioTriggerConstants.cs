namespace Shared.Battle
{
	/// <summary>
	/// Keys shared by every scenario trigger. A trigger's unit function is stored as a binary item
	/// under its parameter key, and the tags the function tests sit in the folder named here.
	/// </summary>
	public static class ScenarioTriggerConstants
	{
		public static string GetFunctionFolder(string functionName)
		{
			return functionName + "Tags";
		}
	}
}
