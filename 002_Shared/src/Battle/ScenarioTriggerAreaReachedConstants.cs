/*
 * Keys for an area-reached trigger's target area and its unit tag function.
 */
namespace Shared.Battle
{
	public static class ScenarioTriggerAreaReachedConstants
	{
		public const string TARGET_AREA_ID = "TargetAreaId";
		public const string UNIT_TAG_FUNC = "UnitTagFunction";
	}
}
