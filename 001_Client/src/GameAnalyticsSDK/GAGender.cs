/*
 * Gender values start at 1, so zero matches no member.
 */
namespace GameAnalyticsSDK
{
	public enum GAGender
	{
		Male = 1,
		Female
	}
}
