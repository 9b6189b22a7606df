using Shared.Protocol;

namespace Client.UI
{
    /// <summary>
    /// One row of the friend lists, filled from the server's FriendInfo.
    /// </summary>
    public class FriendData
    {
        public long Id;
        public string Name;
        public int Level;
        public string AvatarPath;
        public FriendRequestStatus Relationship;
        public FriendOnlineStatus OnlineStatus;

        public void UpdateFrom(FriendInfo info)
        {
            Id = info.playerId;
            Name = info.name;
            Level = info.level;
            AvatarPath = info.avatar;
            Relationship = info.relationship;
            OnlineStatus = info.onlineStatus;
        }

        public void UpdateFrom(FriendData data)
        {
            Id = data.Id;
            Name = data.Name;
            Level = data.Level;
            AvatarPath = data.AvatarPath;
            Relationship = data.Relationship;
            OnlineStatus = data.OnlineStatus;
        }

        public static FriendData CreateFrom(FriendInfo info)
        {
            FriendData data = new FriendData();
            data.UpdateFrom(info);
            return data;
        }
    }
}
