/*
 * Matchmaking stats: a start with basket type and average time, an end, and match acceptance with
 * a status.
 */
using Shared.Meta;
using Shared.Protocol;

namespace Services.Statistic
{
    public interface IMatchMakerStatistic
    {
        void BeginMatchmaking(BattleType battleType, MatchMakerBasketType basketType, long avgTime);
        void EndMatchmaking(BattleType battleType);
        void AcceptMatch(BattleType battleType, bool status, long battleId);
    }
}
