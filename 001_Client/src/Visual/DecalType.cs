/*
 * Decal kinds, with None first so a default DecalType is None.
 */
namespace Visual
{
	public enum DecalType
	{
		None,
		AreaOfTargeting,
		TargetSelector,
		TargetIndicator,
		StrongTargetIndicator
	}
}
