/*
 * Begin and end events for Facebook connection and friend invites, with the end events carrying a
 * status.
 */
namespace Services.Statistic
{
    public interface IFacebookStatistic
    {
        void BeginConnect(int countNumber);
        void EndConnect(bool status, string email, string fbId);

        void BeginFriendsInvite();
        void EndFriendsInvite(bool status, string extraData, int invitesCount);
    }
}
