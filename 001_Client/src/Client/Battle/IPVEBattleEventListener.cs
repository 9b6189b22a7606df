/*
 * Receives PVE battle script events: an input handler hookup, dialogs, effects added or removed by
 * integer ID, and quest updates.
 */
using Shared.Battle;
using static Shared.Battle.Trusted.PVEBattleScriptEvents;
namespace Client.Battle
{
	public interface IPVEBattleEventListener
	{
		void SetPVEUserInputHandler(IPVEUserInputHandler pveUserInput);
		void ShowDialog(PVEDialog dialog);
		void AddPVEFX(PVEFX fx);
		void RemovePVEFX(int fxID);
		void UpdatePVEQuest(QuestInfo inf0);
	}
}
