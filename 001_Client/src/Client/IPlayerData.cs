/*
 * Gives screens the player's saved identity, server infos and meta-server data as read-only
 * bindable values. Callers read the current value with Get and Bind to hear of later changes, but
 * cannot set anything through this interface.
 */
using Services;
using Services.Statistic;
using Shared.Meta;
using static Shared.Meta.Purchases;

namespace Client
{
    /// <summary>
    /// Read-only view of the player's data: the saved id and token, the server infos and what the
    /// meta server pushes.
    /// </summary>
    public interface IPlayerData : IPlayerInfo, IPlayerInfoProvider
    {
        /// <summary>
        /// Binding without executeCallbackOnBinding reports only later changes, so a new listener
        /// must call Get for the current value.
        /// </summary>
        IReadOnlyBindType<bool> IsFirstLaunch { get; }
        IReadOnlyBindType<int> StartedBattlesCount { get; }
        IReadOnlyBindType<bool> IsFirstFBRequestDidShow { get; }
        IReadOnlyBindType<bool> IsFBLoginCompleted { get; }
        IReadOnlyBindType<long> PlayerID { get; }
        IReadOnlyBindType<string> PlayerToken { get; }
        IReadOnlyBindType<ServerInfo> MetaServerInfo { get; }
        IReadOnlyBindType<ServerInfo> BattleServerInfo { get; }
        IReadOnlyBindType<CommonData> CommonData { get; }
        IReadOnlyBindType<HeroData[]> HeroData { get; }
        IReadOnlyBindType<ActiveRuneData[]> ActiveRuneData { get; }
        IReadOnlyBindType<HeroRuneSetsData[]> HeroRuneSetsData { get; }
        IReadOnlyBindType<HeroesPowers> HeroesPowersSet { get; }
        IReadOnlyBindType<Box[]> PurchasesData { get; }
        IReadOnlyBindType<short[]> RequiredHeroLevelPerRunelevel { get; }
        IReadOnlyBindType<bool> HasNewQuests { get; }
        IReadOnlyBindType<FriendsData> FriendsData { get; }
    }
}
