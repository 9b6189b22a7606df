/*
 * Error severities ordered from Debug at 1 up to Critical at 5.
 */
namespace GameAnalyticsSDK
{
	public enum GAErrorSeverity
	{
		Debug = 1,
		Info,
		Warning,
		Error,
		Critical
	}
}
