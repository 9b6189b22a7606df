/*
 * Reports a summoner's power change in battle as a begin/end pair of events, sent through the
 * statistic object inherited from the base class. Begin starts time tracking keyed by the end
 * event name, and End pops that key and reports the result as durationMs. The key is the same for
 * every battle and hero, so begin and end calls must pair up in order, and overlapping changes
 * share one tracking key.
 */
using System.Collections.Generic;
using static Shared.Battle.Common;
using Shared.Meta;

namespace Services.Statistic
{
    internal class SummonersPowerStat : BaseStatisticImpl, ISpStatistic
    {
        private const string BEGIN_EVT = "beginChangeSummonersPowers";
        private const string END_EVT = "endChangeSummonersPowers";

        public SummonersPowerStat(ICommonStatistic statistic) : base(statistic)
        {
        }

        void ISpStatistic.BeginSpChange(BattleType type, long battleId, short heroId)
        {
            mStatistic.PushTimeTracking(END_EVT);
            mStatistic.SendEvent(BEGIN_EVT,
                new Dictionary<string, object>
                {
                    {"battleType", type.ToString()},
                    {"battleId", battleId},
                    {"heroId", heroId}
                },
                StatisticExtraDataFlags.PlayerId | StatisticExtraDataFlags.PlayerName |
                StatisticExtraDataFlags.SessionOrderId);
        }

        void ISpStatistic.EndSpChange(BattleType type, long battleId, short heroId, bool status, ISummonersPower sp)
        {
            var tm = mStatistic.PopTimeTracking(END_EVT);
            mStatistic.SendEvent(END_EVT,
                new Dictionary<string, object>
                {
                    {"battleType", type.ToString()},
                    {"battleId", battleId},
                    {"heroId", heroId},
                    {"durationMs", tm},
                    {"status", status},
                    {"summonersPower", sp.Tag + ":" + sp.Name}
                },
                StatisticExtraDataFlags.PlayerId | StatisticExtraDataFlags.PlayerName |
                StatisticExtraDataFlags.SessionOrderId);
        }
    }
}
