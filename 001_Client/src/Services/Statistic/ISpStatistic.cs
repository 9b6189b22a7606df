/*
 * Summoner power change stats, with the end call also carrying a status and an ISummonersPower.
 */
using static Shared.Battle.Common;
using Shared.Meta;

namespace Services.Statistic
{
    public interface ISpStatistic
    {
        void BeginSpChange(BattleType type, long battleId, short heroId);
        void EndSpChange(BattleType type, long battleId, short heroId, bool status, ISummonersPower sp);
    }
}
