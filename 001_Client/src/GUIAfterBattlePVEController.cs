/*
 * Shows the PvE after-battle window and fills it with quest results. When shown, it hooks the
 * view's continue button to its own ContinueClicked. If a quest list was given and the view is a
 * GUIVictoryPVEView, it also adds one result row per quest through AddQuestResult. HideWindow
 * removes the button hook so repeated show and hide cycles don't stack handlers.
 */
using System;
using System.Collections.Generic;
using UISystem;
using static Shared.Battle.Trusted;
using static Shared.Battle.Trusted.PVEBattleScriptEvents;

public class GUIAfterBattlePVEController : BaseWindowController
{
    private GUIVictoryPVEView mVictoryPveView;
    private GUIAfterBattlePVEView mAfterBattlePVEView;

    public Action ContinueClicked = () => { };

    /// <summary>
    /// Quest list passed in at construction; when null, no result rows are added.
    /// </summary>
    private List<QuestInfo> _quests;

    public GUIAfterBattlePVEController(List<QuestInfo> quests, Constants.WindowType type) : base(null, type)
    {
        _quests = quests;
    }

    /// <summary>
    /// Casts View lazily; it stays null, and the cast is retried on each access, when the view is
    /// not a GUIVictoryPVEView.
    /// </summary>
    private GUIVictoryPVEView VictoryPveView
    {
        get
        {
            if (mVictoryPveView == null)
                mVictoryPveView = View as GUIVictoryPVEView;
            return mVictoryPveView;
        }
    }

    private GUIAfterBattlePVEView AfterBattlePVEView
    {
        get
        {
            if (mAfterBattlePVEView == null)
                mAfterBattlePVEView = View as GUIAfterBattlePVEView;

            return mAfterBattlePVEView;
        }
    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);
        if(AfterBattlePVEView != null)
        {
            AfterBattlePVEView.ContinueClicked += OnClikcedContinue;
        }

        if(_quests != null && VictoryPveView != null)
        {
            for (int i = 0; i < _quests.Count; i++)
            {
                var quest = _quests[i];
                string text = string.Empty;

                // Example: ProgressInfo "Defeat bosses" with CurrValue 2 and MaxValue 3 gives
                // "Defeat bosses: 2/3"; when both counters are 0, only ProgressInfo is shown.
                if (quest.MaxValue != 0 || quest.CurrValue != 0)
                {
                    text = string.Format("{0}: {1}/{2}", quest.ProgressInfo, quest.CurrValue, quest.MaxValue);
                }
                else
                {
                    text = quest.ProgressInfo;
                }

                // Stars sets how many star items the row spawns, and they are lit only when the
                // quest state is Complete.
                VictoryPveView.AddQuestResult(text, quest.Stars, quest.State == PVEQuestState.Complete);
            }
        }

        AfterBattlePVEView.PlayShowAnimation();
    }

    public override void HideWindow()
    {
        base.HideWindow();
        if (AfterBattlePVEView != null)
        {
            AfterBattlePVEView.ContinueClicked -= OnClikcedContinue;
        }
    }

    private void OnClikcedContinue()
    {
        ContinueClicked.Invoke();
    }
}
