/*
 * Passes quest updates to a SideQuestsWidgetView, creating the quest's row the first time its ID
 * appears.
 */
using static Shared.Battle.Trusted;
using UISystem;

namespace MobaUI
{
	public class PVESideQuestsWidgetController : BaseWindowController
	{
		private SideQuestsWidgetView _sideQuestsWidgetView;

		public PVESideQuestsWidgetController(UIData data, Constants.WindowType type) : base(data, type)
		{}

		/// <summary>
		/// The cast view is cached on first access.
		/// </summary>
		private SideQuestsWidgetView SideQuestsWidgetView
		{
			get
			{
				if (_sideQuestsWidgetView == null)
				{
					_sideQuestsWidgetView = View as SideQuestsWidgetView;
				}
					
				return _sideQuestsWidgetView;
			}
		}

		/// <summary>
		/// The row must exist before the updates below because the view indexes its dictionary
		/// directly. State is applied after stars so that newly spawned stars, which start in
		/// Progress, take the quest's state.
		/// </summary>
		public void UpdateQuestInfo(PVEBattleScriptEvents.QuestInfo info)
		{		
			if (!SideQuestsWidgetView.ContainQuest(info.ID))
			{
				SideQuestsWidgetView.CreateNewQuest(info.ID);
			}

			SideQuestsWidgetView.UpdateStarsCount(info.ID, info.Stars);
			SideQuestsWidgetView.UpdateQuestText(info.ID, info.ProgressInfo, info.MaxValue, info.CurrValue);
			SideQuestsWidgetView.UpdateState(info.ID, info.State);
		}
	}
}
