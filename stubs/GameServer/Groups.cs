// Stand-in for the game's meta server: friend groups (parties of up to three confirmed friends) and their
// search for a battle together.
using System;
using System.Collections.Generic;
using System.Linq;
using Common.MetaGame;
using Shared.BinarySerializer;
using Shared.Protocol;

namespace GameServer
{
	public class Group
	{
		/// <summary>
		/// The leader first.
		/// </summary>
		public readonly List<Player> Members = new List<Player>();
		public readonly HashSet<long> Invited = new HashSet<long>();
	}

	public partial class Meta
	{
		const int GroupSize = 3;
		const int InviteSeconds = 30;

		Error FriendGroup(Player p, PlayerSubCommand sub, IDataStruct data, ref IDataStruct answer)
		{
			var target = data as ObjectValueLong;
			Player other = target == null ? null : Players.ById(target.value);
			Group group = p.Group;
			switch (sub)
			{
				case PlayerSubCommand.FRIEND_GROUP_CREATE:
					if (group == null)
						group = NewGroup(p);
					answer = GroupInfo(group);
					return Error.OK;
				case PlayerSubCommand.FRIEND_GROUP_INFO:
					if (group == null)
						return Error.FRIEND_GROUP_INFO_EMPTY_NO_GROUP;
					answer = GroupInfo(group);
					return Error.OK;
				case PlayerSubCommand.FRIEND_GROUP_INVITE:
					FriendRequestStatus status;
					if (other == null || !p.Friends.TryGetValue(other.Id, out status) || status != FriendRequestStatus.Confirmed)
						return Error.FRIEND_GROUP_INVITE_NOT_A_FRIEND;
					if (other.Session == null)
						return Error.FRIEND_GROUP_INVITE_NOT_ONLINE;
					if (group == null)
						group = NewGroup(p);
					if (group.Members.Count >= GroupSize)
						return Error.FRIEND_GROUP_INVITE_GROUP_IS_FULL;
					if (!group.Invited.Add(other.Id))
						return Error.FRIEND_GROUP_ALREADY_INVITED;
					other.Session.Push(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.GROUPINVITEREQ,
						new FriendGroupInviteData(p.Id, p.Name, string.Empty, (int)(Now + InviteSeconds)));
					return Error.OK;
				case PlayerSubCommand.FRIEND_GROUP_CONFIRM_INVITE:
				case PlayerSubCommand.FRIEND_GROUP_REJECT_INVITE:
					Group invited = other == null ? null : other.Group;
					if (invited == null || !invited.Invited.Remove(p.Id))
						return Error.GROUP_NOT_FOUND;
					if (sub == PlayerSubCommand.FRIEND_GROUP_REJECT_INVITE)
					{
						PushToGroup(invited, PlayerSubCommand.FRIEND_GROUP_REJECT_INVITE, new ObjectValueLong(p.Id), null);
						return Error.OK;
					}
					if (invited.Members.Count >= GroupSize)
						return Error.GROUP_IS_FULL;
					if (group != null)
						LeaveGroup(p, PlayerSubCommand.FRIEND_GROUP_LEAVE, true);
					PushToGroup(invited, PlayerSubCommand.FRIEND_GROUP_CONFIRM_INVITE, new ObjectValueLong(p.Id), null);
					invited.Members.Add(p);
					p.Group = invited;
					answer = GroupInfo(invited);
					return Error.OK;
				case PlayerSubCommand.FRIEND_GROUP_LEAVE:
					if (group == null)
						return Error.GROUP_NOT_FOUND;
					LeaveGroup(p, PlayerSubCommand.FRIEND_GROUP_LEAVE, true);
					return Error.OK;
				case PlayerSubCommand.FRIEND_GROUP_KICK:
					if (group == null || group.Members[0] != p || other == null || other.Group != group || other == p)
						return Error.GROUP_NOT_FOUND;
					if (other.Session != null)
						other.Session.Push(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIEND_GROUP_KICK, new FriendGroupLeaveResponse(other.Id, false));
					LeaveGroup(other, PlayerSubCommand.FRIEND_GROUP_KICK, false, p);
					return Error.OK;
				case PlayerSubCommand.FRIEND_GROUP_DISSOLVE:
					if (group == null || group.Members[0] != p)
						return Error.GROUP_NOT_FOUND;
					foreach (var x in group.Members)
						x.Group = null;
					PushToGroup(group, PlayerSubCommand.FRIEND_GROUP_DISSOLVE, null, p);
					return Error.OK;
			}
			return Error.BAD_REQUEST;
		}

		Group NewGroup(Player leader)
		{
			var group = new Group();
			group.Members.Add(leader);
			leader.Group = group;
			return group;
		}

		static FriendsGroupInfo GroupInfo(Group group)
		{
			return new FriendsGroupInfo(group.Members.Select(x => x.Id).ToArray());
		}

		static void PushToGroup(Group group, PlayerSubCommand sub, IDataStruct data, Player except)
		{
			foreach (var x in group.Members)
			{
				if (x != except && x.Session != null)
					x.Session.Push(MetaCommand.PLAYER_OPERATION, (byte)sub, data);
			}
		}

		/// <summary>
		/// The others are told who left, but the leader who kicked him (the answer tells him); a leader
		/// left alone keeps his group until he dissolves it.
		/// </summary>
		void LeaveGroup(Player p, PlayerSubCommand sub, bool self, Player except = null)
		{
			Group group = p.Group;
			group.Members.Remove(p);
			p.Group = null;
			PushToGroup(group, sub, new FriendGroupLeaveResponse(p.Id, self), except);
		}

		/// <summary>
		/// The leader queues the whole group; the members are told with FIND_GAME and search with it.
		/// </summary>
		Error JoinWithGroup(Player p, IDataStruct data, ref IDataStruct answer)
		{
			var join = data as JoinBattleRequest;
			Group group = p.Group;
			if (join == null || !join.validate())
				return Error.BAD_REQUEST;
			if (group == null || group.Members[0] != p)
				return Error.GROUP_NOT_FOUND;
			if (group.Members.Count > TeamSize(join.locationId))
				return Error.GROUP_IS_FULL;
			if (group.Members.Any(x => x.Lobby != null))
				return Error.BATTLEBUSY;
			foreach (var x in group.Members)
			{
				x.Lobby = new Lobby { Type = join.locationId, JoinedWith = MetaCommand.GAME_OPERATION, Group = group };
				mQueue.Add(x);
				if (x != p && x.Session != null)
					x.Session.Push(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.FIND_GAME, null);
			}
			answer = new JoinBattleResponse { res = true };
			Match(join.locationId, false);
			return Error.OK;
		}
	}
}
