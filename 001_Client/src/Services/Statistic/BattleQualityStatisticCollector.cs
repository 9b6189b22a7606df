/*
 * Sends one gamePlayQuality event per battle with the dashboard's FPS range. For MetaMultiPvp
 * battles it also sends the ping range and average. The event is tagged with player id, player
 * name and session order id.
 */
namespace Services.Statistic
{
    using System.Collections.Generic;

    using Shared.Battle;
    using Shared.Meta;
    
    internal class BattleQualityStatisticCollector : BaseStatisticImpl, IBattleQualityStatistic
    {
        private const string EVT_NAME = "gamePlayQuality";

        public BattleQualityStatisticCollector(ICommonStatistic statistic) 
            : base(statistic)
        {
        }

        void IBattleQualityStatistic.SendQualityStatistic(IDashboard dashboard, long battleId, BattleType type)
        {
            int min, max;
            dashboard.GetMinMaxParam("MinMax.FPS", out min, out max);
            var data = new Dictionary<string, object>
            {
                { "battleId", battleId },
                { "battleType", type.ToString() },
                { "minFPS", min },
                { "maxFPS", max }
            };

            // min and max are reused for the ping query. Its values are added only for
            // MetaMultiPvp, so other battle types report FPS only.
            dashboard.GetMinMaxParam("MinMax.PING", out min, out max);
            if (type == BattleType.MetaMultiPvp)
            {
                data["minPing"] = min;
                data["maxPing"] = max;
                // The average is truncated toward zero, so 47.8 is reported as 47.
                data["avgPing"] = (int)dashboard.GetDoubleParam("Total.PING");
            }

            mStatistic.SendEvent(EVT_NAME, data, StatisticExtraDataFlags.PlayerId | StatisticExtraDataFlags.PlayerName | StatisticExtraDataFlags.SessionOrderId);
        }
    }
}
