/*
 * Kinds of scenario trigger, numbered 0 to 7 in declaration order.
 */
namespace Shared.Battle
{
	public enum PVETriggerType
	{
		Timer,
		UnitDeath,
		AreaReached,
		DialogEnded,
        PVPBattleEnd,
        StatusAdded,
        SpawnerActivated,
		UnitSpawned
	}
}
