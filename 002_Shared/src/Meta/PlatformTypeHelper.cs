/*
 * Treats PlatformType as bit flags; the IsMatch extension is true when value has every flag in
 * compareTo.
 */
namespace Shared.Meta
{
	public static class PlatformTypeHelper
	{
		public const PlatformType ANY = PlatformType.Android | PlatformType.Ios;

		public static bool IsMatch(this PlatformType value, PlatformType compareTo)
		{
			return (value & compareTo) == compareTo;
		}
	}
}
