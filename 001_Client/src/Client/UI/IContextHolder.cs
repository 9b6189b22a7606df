/*
 * Context handed to UI code. It gives read-only access to Facebook, hero, summoner power and quest
 * descriptions, statistics, the meta network, player data and support. It also offers two
 * transitions: into a battle by type and scene name, or into a party lobby with search parameters.
 */
using Client.CoreLoop;
using Network;
using Services.Statistic;
using Services.Support;
using static Shared.Battle.Common;
using Shared.Meta;

namespace Client.UI
{
    public interface IContextHolder
    {
        IFacebookWrapper facebook { get; }
        IHeroDescriptionProvider heroInfoProvider { get; }
        ISummonerPowerDescriptionProvider summonerPowerInfoProvider { get; }
        IQuestsDescriptionProvider questsInfoProvider { get; }
        IStatisticProvider statistics { get; }
        IMetaNetwork network { get; }
        IPlayerData playerData { get; }
        ISupportService support { get; }

        void SwitchToBattle(BattleType type, string sceneName);
        void GoToPartyLobby(GameSearchContext parameters);
    }
    
    /// <summary>
    /// Each description provider below wraps one descriptions object behind a single getter.
    /// </summary>
    public interface IHeroDescriptionProvider
    {
        Descriptions HeroDescription { get; }
    }
    public interface ISummonerPowerDescriptionProvider
    {
        ISummonersPowerDescriptions SummonerPowerDescription { get; }
    }

    public interface IQuestsDescriptionProvider
    {
        Shared.Meta.Quests.Client.Descriptions QuestsDescription { get; }
    }
}
