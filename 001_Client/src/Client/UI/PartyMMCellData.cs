/*
 * Row data for the party friend list: the FriendData fields plus the party invite status for that
 * friend.
 */
using Shared.Protocol;

namespace Client.UI
{
    public class PartyMMCellData : FriendData
    {
        public FriendInviteStatus InviteStatus;

        public PartyMMCellData() { }

        public void UpdateFrom(FriendInfo info, FriendInviteStatus status)
        {
            // The base fields are copied from FriendInfo first, then the invite status is set.
            UpdateFrom(info);
            InviteStatus = status;
        }

        public static PartyMMCellData CreateFrom(PartyMMCellData from)
        {
            PartyMMCellData data = new PartyMMCellData();
            // Resolves to a one-argument UpdateFrom inherited from FriendData; this method does
            // not assign InviteStatus itself.
            data.UpdateFrom(from);
            return data;
        }

        public static PartyMMCellData CreateFrom(FriendInfo info, FriendInviteStatus relationship)
        {
            PartyMMCellData data = new PartyMMCellData();
            data.UpdateFrom(info, relationship);
            return data;
        }
    }
}
