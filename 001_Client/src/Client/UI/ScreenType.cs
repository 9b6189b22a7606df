/*
 * Screen identifiers used by IScreenHolder. None is declared first, so it has the value zero.
 */
namespace Client.UI
{
    public enum ScreenType
    {
        None,
        Home,
        PlayerInfo,
        GameSearch,
        HeroRoster,
        HeroInfo,
        Powers,
        Quests,
        Inventory,
        Achievements,
        Missions,
        Party,
        Friends,
        FindFriend,
        Settings,
        InviteFBFriends,
        Store,
        CrystalStore,
    }
}
