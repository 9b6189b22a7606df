/*
 * Scenario action kinds, numbered 0 to 13 in declaration order; QuestCounterNotificator shares 13
 * with SpecialRuntimeOnlyActions.
 */
namespace Shared.Battle
{
	public enum PVEActionType
	{
		LogMessage,
		SetDelaySpawner,
		CastAbility,
        SetPassability,
        CreateFX,
        DestroyFX,
        EndBattle,
        ShowDialog,
		MoveCameraToPoint,
		ReturnCameraToPlayer,
		ChangeStrategy,
		ActivateTrigger,
		ActivateSpawner,
		SpecialRuntimeOnlyActions,
        QuestCounterNotificator = SpecialRuntimeOnlyActions
	}
}
