/*
 * Main menu buttons, with None at zero meaning no button.
 */
namespace Client.UI
{
    public enum MainMenuButtonType
    {
        None = 0,
        Heroes,
        Powers,
        Quests,
        Friends,
        InviteFBFriends,
        Settings,
    }
}
