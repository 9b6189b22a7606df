/*
 * Battle session states in declared order, with Init fixed at zero.
 */
namespace Client.Battle
{
	public enum BattleStateType
	{
		Init = 0,
		WaitingPrepareForBattle,
		ReadyToLoadBattle,
		LoadBattle,
		Battle,
		BattleFinished,
		Disconnect,
		Exit
	}
}
