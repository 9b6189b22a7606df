/*
 * Receives a friend cell's accept, invite and decline taps, with its FriendData.
 */
namespace Client.UI
{
    public interface IFriendCellDelegate
    {
        void OnButtonAcceptClicked(FriendData data);
        void OnButtonInviteClicked(FriendData data);
        void OnButtonDeclineClicked(FriendData data);
    }
}
