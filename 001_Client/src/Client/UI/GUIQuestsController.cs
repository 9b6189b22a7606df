/*
 * Drives the quests screen. Slot data from an IQuestsProvider is flattened into a list of
 * section/index rows, which the dynamic scroll view reads through the data-source interfaces: a
 * header row, then one row per slot, for each group present. Setting Provider starts a fetch, and
 * its callback stores the data and rebuilds the rows, or shows a status label when there are no
 * slots. Completing a quest goes from the cell's button through the provider to a reward alert,
 * and the new data replaces the shown data only when that alert's Collect action fires. While
 * shown, a scheduled update refreshes the revive countdown, or refetches once the revive time has
 * passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using UISystem;

using Shared;
using static Shared.Battle.Common;
using static Shared.Meta.Quests.Client;
using Shared.Protocol.Quests;
using Shared.Protocol.Rewards;

using Client.UI.Quests;

namespace Client.UI
{
    public class GUIQuestsController : BaseWindowController,
        IScrollViewDataSource, IDynamicScrollViewDataSource, IScrollViewDelegate, IHeroIconProvider
    {
        public Action OnReturn;

        private IQuestsProvider provider;
        private SlotsInfo slotsInfo;
        /// <summary>
        /// Data returned by CompleteSlot, held until the reward alert is collected; only then does
        /// it replace slotsInfo.
        /// </summary>
        private SlotsInfo slotsInfoAfterComplete;

        /// <summary>
        /// True when the last rebuild produced no slot rows; the status label is then shown instead
        /// of the scroll view, and updateTime refreshes that label rather than the header cell.
        /// </summary>
        private bool statusShown;

        /// <summary>
        /// Flat list mapping each scroll-view row to a section and an index within it. Example: 2
        /// daily slots and 1 normal slot give (0,0),(1,0),(1,1),(2,0),(3,0), five rows.
        /// </summary>
        private List<FullIndex> fullIndexes = new List<FullIndex>();

        private readonly Shared.Meta.Quests.Client.Descriptions _questDescriptions;
        private readonly Shared.Battle.Common.Descriptions _heroDescriptions;

        /// <summary>
        /// Section codes stored in FullIndex; headers and slots of each group get their own code,
        /// so the cell type and its content can be chosen from the section alone.
        /// </summary>
        private const int DAILY_QUESTS_HEADER_SECTION = 0;
        private const int DAILY_QUESTS_SECTION = 1;
        private const int NORMAL_QUESTS_HEADER_SECTION = 2;
        private const int NORMAL_QUESTS_SECTION = 3;

        public GUIQuestsController(Shared.Meta.Quests.Client.Descriptions questDescriptions, Shared.Battle.Common.Descriptions heroDescriptions) :
            base(null, UISystem.Constants.WindowType.GUI_2_8_dailyquests_screen)
        {
            _questDescriptions = questDescriptions;
            _heroDescriptions = heroDescriptions;
        }

        void IScrollViewDelegate.CellWillDraw(UIScrollViewCell cell)
        {}

        void IScrollViewDelegate.CellWillHide(UIScrollViewCell cell)
        {}

        void IScrollViewDelegate.TableReloaded()
        {}

        /// <summary>
        /// reloadData only adds rows with the four section codes, so the empty-string fallback is
        /// not reached for rows it built.
        /// </summary>
        string IDynamicScrollViewDataSource.GetCellTypeKeyForIndex(int index)
        {
            var fullIndex = fullIndexFromIndex(index);

            var type = string.Empty;

            if (fullIndex.Section == DAILY_QUESTS_SECTION || fullIndex.Section == NORMAL_QUESTS_SECTION)
                type = "slot";
            else if (fullIndex.Section == DAILY_QUESTS_HEADER_SECTION || fullIndex.Section == NORMAL_QUESTS_HEADER_SECTION)
                type = "separator";

            return type;
        }

        int IScrollViewDataSource.GetCellsCount()
        {
            return fullIndexes.Count;
        }

        void IScrollViewDataSource.UpdateCellAtIndex(UIScrollViewCell cell, int index)
        {
            var fullIndex = fullIndexFromIndex(index);

            if (fullIndex.Section == DAILY_QUESTS_SECTION || fullIndex.Section == NORMAL_QUESTS_SECTION)
            {
                var questSlot = cell.GetComponent<GUIQuestSlot>();
                if (questSlot != null)
                {
                    // The handler is added on each update; GUIQuestSlot.Hide clears OnComplete
                    // when the cell is hidden.
                    questSlot.OnComplete += onCompleteSlot;

                    var slot = getSlot(fullIndex);
                    // Quest text, counter maximum and rewards come from the descriptions looked up
                    // by questTypeId, while progress and completion come from the slot.
                    var quest = _questDescriptions.FindQuestById(slot.questTypeId);

                    Log.d("quest: name = {0} description = {1}", quest.Name, quest.Description);

                    questSlot.SlotID = slot.typeId;
                    questSlot.Title = quest.Name;
                    questSlot.Description = quest.Description;
                    questSlot.Complete = slot.complete;

                    var curValue = slot.counterValue;
                    var maxValue = quest.CounterMax;

                    // Example: counterValue 3 with CounterMax 10 gives the label "3/10" and
                    // progress 0.3; a completed slot shows the localized complete text instead.
                    var progressStatus = (slot.complete == false) ?
                        string.Format("{0}/{1}", curValue, maxValue) :
                        I2.Loc.ScriptLocalization.Get("daily_quests_screen/progress_complete");

                    questSlot.ProgressStatus = progressStatus;
                    questSlot.Progress = ((float) curValue) / maxValue;

                    questSlot.SetRewards(quest.Rewards, this);
                }
                else
                {
                    Log.e("{0} doesn't contain GUIQuestSlot component", Constants.QuestSlotPath);
                }
            }
            else if (fullIndex.Section == DAILY_QUESTS_HEADER_SECTION)
            {
                var separator = cell.GetComponent<HeroRosterSeparator>();

                string title = null;

                var width = 0;

                // With pending revives, the header also shows current and future daily counts and
                // the time left. For example, 2 slots, 1 revive and a revive in 1h 30m format with
                // 2, 3, 1, 30. The wider width set below goes with this longer text.
                if (slotsInfo.DailySlotsReviveCount > 0)
                {
                    var date = Shared.UnixTime.UnixTimeToDateTime(slotsInfo.DailySlotsReviveTime);
                    // Time left until the revive, as a TimeSpan; only its Hours and Minutes
                    // components are used.
                    var t = date - Provider.CurrentServerTime;

                    if (slotsInfo.DailySlotsReviveCount == 1)
                    {
                        title = string.Format(I2.Loc.ScriptLocalization.Get("daily_quests_screen/quests_return_for_1_more_quest_format"),
                            slotsInfo.DailySlotInfos.Length, slotsInfo.DailySlotInfos.Length + slotsInfo.DailySlotsReviveCount, t.Hours, t.Minutes);
                    }
                    else
                    {
                        // The several-revives format takes the revive count as an extra fifth
                        // argument.
                        title = string.Format(I2.Loc.ScriptLocalization.Get("daily_quests_screen/quests_return_for_several_more_quest_format"),
                            slotsInfo.DailySlotInfos.Length, slotsInfo.DailySlotInfos.Length + slotsInfo.DailySlotsReviveCount, t.Hours, t.Minutes, slotsInfo.DailySlotsReviveCount);
                    }

                    width = 154;
                }
                else
                {
                    title = string.Format(I2.Loc.ScriptLocalization.Get("daily_quests_screen/daily_quests_separator_format"),
                        slotsInfo.DailySlotInfos.Length);
                    width = 100;
                }

                separator.SetupSeparator(title, true);
                // sizeDelta is a struct, so it is copied, edited and assigned back to resize the
                // separator.
                var v = separator.GetComponent<RectTransform>().sizeDelta;
                v.x = width;
                separator.GetComponent<RectTransform>().sizeDelta = v;
            }
            else if (fullIndex.Section == NORMAL_QUESTS_HEADER_SECTION)
            {
                var separator = cell.GetComponent<HeroRosterSeparator>();

                separator.SetupSeparator(I2.Loc.ScriptLocalization.Get("daily_quests_screen/active_quests_separator"), false);

                var v = separator.GetComponent<RectTransform>().sizeDelta;
                v.x = 100;
                separator.GetComponent<RectTransform>().sizeDelta = v;
            }
        }

        /// <summary>
        /// Loads the hero's 64x64 icon skin asset; GUIQuestSlot.SetRewards calls this for hero
        /// rewards through the IHeroIconProvider passed to it.
        /// </summary>
        Sprite IHeroIconProvider.IconForHero(short heroID)
        {
            return ResourceSystem.Instance.LoadAsset<Sprite>(_heroDescriptions.GetUnitDescription(heroID).GetSkinData(UnitSkinDataKind.Icon64x64));
        }


        public IQuestsProvider Provider {
            get {
                return provider;
            }

            // Assigning a provider fetches slots at once, and getData touches QuestsView while
            // nothing is loaded, so the view must exist by then.
            set {
                provider = value;
                getData();
            }
        }

        private GUIQuestsView QuestsView {
            get {
                return View as GUIQuestsView;
            }
        }

        public override string GetPathToView()
        {
            return "Assets/_DATA/GUI/windows/2_8_dailyquests_screen/GUI_2_8_dailyquests_screen.prefab";
        }

        public override void OnWindowWillShow()
        {
            // Registers this controller as both data source and delegate of the scroll view.
            QuestsView.ScrollView.Setup(this, this);

            // updateTime runs on the scheduler with an interval argument of 60.0 until
            // OnWindowWillHide unschedules it.
            Director.Instance.Scheduler.ScheduleUpdate(updateTime, 60.0f);
        }

        public override void OnWindowWillHide()
        {
            // Director.Exists is checked first so that Instance is not accessed when no Director
            // exists.
            if (Director.Exists)
                Director.Instance.Scheduler.UnscheduleAllByTarget(this);
        }

        private void onReturnButtonClicked()
        {
            if (OnReturn != null)
                OnReturn();
        }


        private void reloadData()
        {
            fullIndexes.Clear();

            // Starts true and is cleared as soon as any slot row is added, so it ends true only
            // when there are no slot rows.
            statusShown = true;

            if (slotsInfo != null)
            {
                if (slotsInfo.DailySlotInfos != null)
                {
                    // The daily header is added whenever the daily array exists, even if it is
                    // empty, whereas the normal header below needs at least one normal slot.
                    fullIndexes.Add(new FullIndex(DAILY_QUESTS_HEADER_SECTION, 0));

                    for (int i = 0, count = slotsInfo.DailySlotInfos.Length; i < count; ++i)
                    {
                        fullIndexes.Add(new FullIndex(DAILY_QUESTS_SECTION, i));

                        statusShown = false;
                    }
                }

                if ((slotsInfo.SlotInfos != null) && (slotsInfo.SlotInfos.Length > 0))
                {
                    fullIndexes.Add(new FullIndex(NORMAL_QUESTS_HEADER_SECTION, 0));

                    for (int i = 0, count = slotsInfo.SlotInfos.Length; i < count; ++i)
                    {
                        fullIndexes.Add(new FullIndex(NORMAL_QUESTS_SECTION, i));

                        statusShown = false;
                    }
                }
            }

            // The scroll view is reset after fullIndexes is rebuilt so that it reads the new row
            // count.
            QuestsView.ScrollView.Reset();

            if (statusShown)
            {
                QuestsView.StatusLabel.gameObject.SetActive(true);
                QuestsView.ScrollView.gameObject.SetActive(false);

                updateStatusLabel();
            }
            else
            {
                QuestsView.StatusLabel.gameObject.SetActive(false);
                QuestsView.ScrollView.gameObject.SetActive(true);
            }
        }

        private void updateStatusLabel()
        {
            string text = null;

            if (slotsInfo != null)
            {
                // A missing daily array counts as zero daily slots.
                var dailyCount = (slotsInfo.DailySlotInfos != null) ? slotsInfo.DailySlotInfos.Length : 0;
                var date = Shared.UnixTime.UnixTimeToDateTime(slotsInfo.DailySlotsReviveTime);
                var t = date - Provider.CurrentServerTime;

                // Same countdown text as the daily header, used when no slot rows exist. The
                // format is chosen by DailySlotsReviveCount being exactly 1, so a count of 0 uses
                // the several-quests format.
                if (slotsInfo.DailySlotsReviveCount == 1)
                {
                    text = string.Format(I2.Loc.ScriptLocalization.Get("daily_quests_screen/return_for_1_quests_format"),
                        dailyCount, dailyCount + slotsInfo.DailySlotsReviveCount, t.Hours, t.Minutes);
                }
                else
                {
                    text = string.Format(I2.Loc.ScriptLocalization.Get("daily_quests_screen/return_for_several_quests_format"),
                        dailyCount, dailyCount + slotsInfo.DailySlotsReviveCount, t.Hours, t.Minutes, slotsInfo.DailySlotsReviveCount);
                }
            }
            else
            {
                text = I2.Loc.ScriptLocalization.Get("daily_quests_screen/status_no_data");
            }

            QuestsView.StatusLabel.text = text;
        }

        /// <summary>
        /// Assumes index lies within fullIndexes; an out-of-range index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private FullIndex fullIndexFromIndex(int index)
        {
            return fullIndexes[index];
        }

        /// <summary>
        /// Resolves a slot row to its SlotInfo in the matching array; header sections return null.
        /// </summary>
        private SlotInfo getSlot(FullIndex fi)
        {
            SlotInfo slot = null;

            if (fi.Section == DAILY_QUESTS_SECTION)
                slot = slotsInfo.DailySlotInfos[fi.Index];
            else if (fi.Section == NORMAL_QUESTS_SECTION)
                slot = slotsInfo.SlotInfos[fi.Index];

            return slot;
        }

        /// <summary>
        /// Opens the reward alert; its Collect action calls onQuestRewardsCollect, which applies
        /// the data saved by completeSlotsHandler.
        /// </summary>
        private void showQuestRewards(RewardInfo[] rewards)
        {
            var controller = GUIRewardAlertController.CreateReward(
                "Rewards", rewards, this,
                "Collect", onQuestRewardsCollect
            );

            WindowsPool.Instance.ShowWindow(controller);
        }


        private void getSlotsHandler(SlotsInfo data)
        {
            slotsInfo = data;
            reloadData();
        }

        /// <summary>
        /// Leaves the shown list untouched; the new data waits in slotsInfoAfterComplete until the
        /// rewards are collected.
        /// </summary>
        private void completeSlotsHandler(SlotsInfo data, RewardInfo[] rewards)
        {
            slotsInfoAfterComplete = data;
            showQuestRewards(rewards);
        }

        private void getData()
        {
            if (provider != null)
            {
                provider.GetSlots(getSlotsHandler);

                // If GetSlots has already invoked its callback, slotsInfo is set and the loading
                // text is skipped; otherwise the label shows loading until getSlotsHandler
                // rebuilds.
                if (slotsInfo == null)
                {
                    QuestsView.StatusLabel.gameObject.SetActive(true);
                    QuestsView.StatusLabel.text = I2.Loc.ScriptLocalization.Get("daily_quests_screen/loading_status");
                }
            }
        }


        private void updateTime()
        {
            if (slotsInfo != null)
            {
                var reviveTime = Shared.UnixTime.UnixTimeToDateTime(slotsInfo.DailySlotsReviveTime);
                var currentServerTime = Provider.CurrentServerTime;

                // Once server time passes the revive time, slots are refetched; before that, only
                // the countdown text is refreshed, in the status label or in the header cell.
                if (currentServerTime > reviveTime)
                {
                    getData();
                }
                else if (statusShown)
                {
                    updateStatusLabel();
                }
                else
                {
                    // Passes 0 as a row index, which is the daily header row whenever the daily
                    // array exists.
                    QuestsView.ScrollView.UpdateCellAtIndex(DAILY_QUESTS_HEADER_SECTION);
                }
            }
        }

        private void onCompleteSlot(int slotID)
        {
            if (provider != null)
                provider.CompleteSlot(slotID, completeSlotsHandler);
        }

        private void onQuestRewardsCollect()
        {
            slotsInfo = slotsInfoAfterComplete;
            reloadData();
        }


        /// <summary>
        /// Row identity: Section is one of the four section codes, and Index is the position within
        /// that section's array, 0 for headers.
        /// </summary>
        private struct FullIndex
        {
            public int Section;
            public int Index;

            public FullIndex(int s, int i)
            {
                Section = s;
                Index = i;
            }
        };
    }
}
