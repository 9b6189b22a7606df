/*
 * Turns window show/hide calls and daily-event begin/end calls into analytics events, sent through
 * the inherited statistic object, and measures how long each stays open. Each show or begin pushes
 * a time-tracking entry keyed by the closing event name plus the window type or tag. The matching
 * hide or end pops that key and sends the result as durationMs. Window types in a fixed block
 * list, filled once in the constructor, are neither timed nor reported. Daily events have no such
 * filter.
 */
using System.Collections.Generic;
using static UISystem.Constants;

namespace Services.Statistic
{
    internal class UIStatisticCollector : BaseStatisticImpl, IUIStatistic
    {
        private const string EVT_SHOW = "showWindow";
        private const string EVT_HIDE = "hideWindow";

        private const string EVT_BEGIN_DE = "beginDailyEvent";
        private const string EVT_END_DE = "endDailyEvent";

        /// <summary>
        /// Window types skipped by ShowWindow and HideWindow. It is a List, so lookups are linear,
        /// but it holds only fourteen entries.
        /// </summary>
        private readonly List<WindowType> mBlockedWinTypes = new List<WindowType>();

        public UIStatisticCollector(ICommonStatistic statistic) : base(statistic)
        {
            InitBlackList();
        }

        void IUIStatistic.ShowWindow(WindowType winType, string extraData)
        {
            if (canTrackWinType(winType))
            {
                var name = winType.ToString();
                // The key is per window type, hideWindow plus the type name, so different windows
                // are timed independently, but two opens of the same type share one key.
                mStatistic.PushTimeTracking(EVT_HIDE + name);
                mStatistic.SendEvent(EVT_SHOW,
                    new Dictionary<string, object>
                    {
                        {"name", name},
                        {"extraData", extraData}
                    },
                    StatisticExtraDataFlags.PlayerId);
            }
        }

        void IUIStatistic.HideWindow(WindowType winType)
        {
            if (canTrackWinType(winType))
            {
                var name = winType.ToString();
                var tm = mStatistic.PopTimeTracking(EVT_HIDE + name);
                mStatistic.SendEvent(EVT_HIDE,
                    new Dictionary<string, object>
                    {
                        {"name", name},
                        {"durationMs", tm}
                    },
                    StatisticExtraDataFlags.PlayerId);
            }
        }

        void IUIStatistic.BeginDailyEvent(string tag)
        {
            // The key uses the raw tag, while the payload substitutes empty text for a null tag.
            mStatistic.PushTimeTracking(EVT_END_DE + tag);
            mStatistic.SendEvent(EVT_BEGIN_DE, new Dictionary<string, object> {{"extraData", (tag ?? string.Empty)}},
                StatisticExtraDataFlags.PlayerId | StatisticExtraDataFlags.PlayerName |
                StatisticExtraDataFlags.SessionOrderId);
        }

        void IUIStatistic.EndDailyEvent(string tag, bool status)
        {
            var tm = mStatistic.PopTimeTracking(EVT_END_DE + tag);
            mStatistic.SendEvent(EVT_END_DE,
                new Dictionary<string, object>
                {
                    {"status", status},
                    {"extraData", (tag ?? string.Empty)},
                    {"durationMs", tm}
                },
                StatisticExtraDataFlags.PlayerId | StatisticExtraDataFlags.PlayerName |
                StatisticExtraDataFlags.SessionOrderId);
        }

        private bool canTrackWinType(WindowType type)
        {
            if (mBlockedWinTypes.Contains(type)) return false;
            return true;
        }

        /// <summary>
        /// Called once from the constructor. Adding a type here stops both its show and hide
        /// events, which keeps the timing pairs balanced.
        /// </summary>
        private void InitBlackList()
        {
            mBlockedWinTypes.Add(WindowType.DebugButton);
            mBlockedWinTypes.Add(WindowType.GUI_Timer);
            mBlockedWinTypes.Add(WindowType.Joystick);
            mBlockedWinTypes.Add(WindowType.SelectJoystickWidget);
            mBlockedWinTypes.Add(WindowType.SettingsButton);
            mBlockedWinTypes.Add(WindowType.PanelTest3);
            mBlockedWinTypes.Add(WindowType.PanelTest2);
            mBlockedWinTypes.Add(WindowType.PanelTest1);
            mBlockedWinTypes.Add(WindowType.DeathWidget);
            mBlockedWinTypes.Add(WindowType.AnnounceWidget);
            mBlockedWinTypes.Add(WindowType.UnitUI);
            mBlockedWinTypes.Add(WindowType.SelectUnitWidget);
            mBlockedWinTypes.Add(WindowType.PerformanceWidget);
            mBlockedWinTypes.Add(WindowType.CatchAllTouches);
        }
    }
}
