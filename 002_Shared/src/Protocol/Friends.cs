/*
 * Friend statuses. The online status and invite status start at 0, but FriendRequestStatus is a
 * short whose Undefined comes last, so its default value reads as Confirmed.
 */
namespace Shared.Protocol
{
	public enum FriendOnlineStatus : byte
	{
		Undefined = 0,
		Online,
		InSyncBattle,
		RecentlyOnline,
		Offline,
		InGroup,
		InAsyncBattle
	}

	public enum FriendRequestStatus : short
	{
		Confirmed,
		Incoming,
		Outgoing,
		Undefined
	}

	public enum FriendInviteStatus : byte
	{
		None,
		Pending,
		Rejected
	}
}
