/*
 * Battle statistics that extend quality reporting. The begin call takes the battle ID, team,
 * descriptions and network stat data. Sync and async battle ends take the player ID and result
 * instead.
 */
using Network.Client;
using Shared.Battle;
using static Shared.Battle.Common;
using Shared.Meta;

namespace Services.Statistic
{
    public interface IBattleStatistic : IBattleQualityStatistic
    {
        void BeginBattle(PlayerData player, BattleType type, long battleId, int teamId, Descriptions AllDescriptions, SummonersPowerDescriptions summonersPower, INetworkStatDataProvider statData);
        void EndSyncBattle(PlayerData player, long playerId, BattleResult result, BattleType type, Descriptions AllDescriptions, SummonersPowerDescriptions summonersPower);
        void EndAsyncBattle(PlayerData player, long playerId, BattleResult result, BattleType type, Descriptions AllDescriptions, SummonersPowerDescriptions summonersPower);
    }
}
