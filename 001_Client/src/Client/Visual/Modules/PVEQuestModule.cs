/*
 * Shows side-quest progress in a PVE battle. Each update logs the quest state and progress, then
 * asks the windows pool to show the side-quests widget at Blocker priority. Only after that does
 * it hand the data to the widget controller, which is created once in the constructor.
 */
using MobaUI;
using static Shared.Battle.Trusted;
using UISystem;
using UnityEngine;

namespace Client.Visual.Modules
{
	public class PVEQuestModule
	{
		#region Private Variables

		private GameObjectsPool pool;
		private PVESideQuestsWidgetController mPveSideQuestsWidgetController;

		#endregion // Private Variables

		#region Constructor

		public PVEQuestModule()
		{
			mPveSideQuestsWidgetController = new PVESideQuestsWidgetController(null,UISystem.Constants.WindowType.PVESideQuests);
		}

		#endregion // Constructor

		#region Public API

		public void UpdateQuestInfo(PVEBattleScriptEvents.QuestInfo info)
		{
			Log.i("Quest state: {0}. {1} - {2}/{3}", info.State, info.ProgressInfo, info.CurrValue, info.MaxValue);
			MonoSingleton<WindowsPool>.Instance.ShowWindow(mPveSideQuestsWidgetController, UISystem.Constants.WindowsPriority.Blocker);
			mPveSideQuestsWidgetController.UpdateQuestInfo(info);
		}

		#endregion // Public API
	}
}
