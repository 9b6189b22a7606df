/*
 * Sends battle quality stats from a dashboard for a battle ID and type.
 */
using Shared.Battle;
using Shared.Meta;

namespace Services.Statistic
{
    public interface IBattleQualityStatistic
    {
        void SendQualityStatistic(IDashboard dashboard, long battleId, BattleType type);
    }
}
