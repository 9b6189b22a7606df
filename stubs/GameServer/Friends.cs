// Stand-in for the game's meta server: PLAYER_OPERATION, the store's box list and the friends; the friends'
// statistics are pushed when the player connects and when they change.
using System.Collections.Generic;
using System.Linq;
using Common.MetaGame;
using Shared.BinarySerializer;
using Shared.Protocol;
using static Shared.Meta.Purchases;

namespace GameServer
{
	public partial class Meta
	{
		/// <summary>
		/// A friend list holds at most this many players, requests included.
		/// </summary>
		const int MaxFriends = 100;

		Error PlayerOperation(Player p, PlayerSubCommand sub, IDataStruct data, ref IDataStruct answer)
		{
			var target = data as ObjectValueLong;
			switch (sub)
			{
				case PlayerSubCommand.GETALLPURCHASEBOXES:
					answer = new AllBoxes(Catalog.Boxes);
					return Error.OK;
				case PlayerSubCommand.FRIENDSSTATISTIC:
					answer = FriendStatistic(p);
					return Error.OK;
				case PlayerSubCommand.FRIENDS:
				case PlayerSubCommand.FRIENDSHIP_GET_PART:
					return FriendListPart(p, data as FriendListPartRequest, ref answer);
				case PlayerSubCommand.PLAYER_FIND_BY_NAME:
					var name = data as PlayerNameRequest;
					Player found = name == null ? null : Players.ByName(name.playerName);
					if (found == null || found == p)
						return Error.action_không_thành_công_user_not_found;
					answer = Info(p, found);
					return Error.OK;
				case PlayerSubCommand.FRIEND_GET_INFO:
					var ids = data as GetPlayerInfoRequest;
					if (ids == null || !ids.validate())
						return Error.BAD_REQUEST;
					answer = new FriendListPartResponce(ids.players.Select(id => Players.ById(id)).Where(x => x != null).Select(x => Info(p, x)).ToArray());
					return Error.OK;
				case PlayerSubCommand.FRIENDSHIP_ADD:
					return OfferFriendship(p, target);
				case PlayerSubCommand.FRIENDSHIP_CONFIRM:
				case PlayerSubCommand.FRIENDSHIP_REJECT:
				case PlayerSubCommand.FRIENDSHIP_CANCEL_OR_REMOVE:
					return AnswerFriendship(p, sub, target);
			}
			return FriendGroup(p, sub, data, ref answer);
		}

		Error FriendListPart(Player p, FriendListPartRequest request, ref IDataStruct answer)
		{
			if (request == null || !request.validate())
				return Error.BAD_REQUEST;
			var friends = p.Friends.Where(f => request.type == FriendListPartRequest.Type.All
					|| (request.type == FriendListPartRequest.Type.Confirmed && f.Value == FriendRequestStatus.Confirmed)
					|| (request.type == FriendListPartRequest.Type.Incomming && f.Value == FriendRequestStatus.Incoming)
					|| (request.type == FriendListPartRequest.Type.Outgoing && f.Value == FriendRequestStatus.Outgoing))
				.OrderBy(f => f.Key).Skip(request.offset).Take(request.limit);
			answer = new FriendListPartResponce(friends.Select(f => Info(p, Players.ById(f.Key))).ToArray());
			return Error.OK;
		}

		Error OfferFriendship(Player p, ObjectValueLong target)
		{
			Player other = target == null ? null : Players.ById(target.value);
			if (other == null || other == p)
				return Error.action_không_thành_công_user_not_found;
			FriendRequestStatus status;
			if (p.Friends.TryGetValue(other.Id, out status))
			{
				if (status != FriendRequestStatus.Incoming)
					return Error.action_không_thành_công_friendship_alreay_sent;
				// Offering to who already asked is a confirm.
				return AnswerFriendship(p, PlayerSubCommand.FRIENDSHIP_CONFIRM, target);
			}
			if (p.Friends.Count >= MaxFriends || other.Friends.Count >= MaxFriends)
				return Error.action_không_thành_công_friendship_full;
			p.Friends[other.Id] = FriendRequestStatus.Outgoing;
			other.Friends[p.Id] = FriendRequestStatus.Incoming;
			PushFriendsStatistic(new[] { other });
			return Error.OK;
		}

		Error AnswerFriendship(Player p, PlayerSubCommand sub, ObjectValueLong target)
		{
			Player other = target == null ? null : Players.ById(target.value);
			FriendRequestStatus status;
			if (other == null || !p.Friends.TryGetValue(other.Id, out status))
				return Error.action_không_thành_công_no_request;
			if (sub == PlayerSubCommand.FRIENDSHIP_CANCEL_OR_REMOVE)
			{
				p.Friends.Remove(other.Id);
				other.Friends.Remove(p.Id);
				PushFriendsStatistic(new[] { p, other });
				return Error.OK;
			}
			if (status != FriendRequestStatus.Incoming)
				return Error.action_không_thành_công_friend_cant_confirm;
			if (sub == PlayerSubCommand.FRIENDSHIP_CONFIRM)
			{
				p.Friends[other.Id] = FriendRequestStatus.Confirmed;
				other.Friends[p.Id] = FriendRequestStatus.Confirmed;
			}
			else
			{
				p.Friends.Remove(other.Id);
				other.Friends.Remove(p.Id);
			}
			PushFriendsStatistic(new[] { p, other });
			return Error.OK;
		}

		/// <summary>
		/// How many of the player's friends are online, and whether someone asks to be his friend.
		/// </summary>
		FriendStatisticResponce FriendStatistic(Player p)
		{
			return new FriendStatisticResponce(ConfirmedFriends(p).Count(x => Status(x) != FriendOnlineStatus.Offline),
				p.Friends.Any(f => f.Value == FriendRequestStatus.Incoming));
		}

		IEnumerable<Player> ConfirmedFriends(Player p)
		{
			return p.Friends.Where(f => f.Value == FriendRequestStatus.Confirmed).Select(f => Players.ById(f.Key)).ToList();
		}

		void PushFriendsStatistic(IEnumerable<Player> players)
		{
			foreach (var x in players.Where(x => x.Session != null))
				x.Session.Push(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIENDSSTATISTIC, FriendStatistic(x));
		}

		/// <summary>
		/// What p sees of other.
		/// </summary>
		FriendInfo Info(Player p, Player other)
		{
			FriendRequestStatus relationship;
			if (!p.Friends.TryGetValue(other.Id, out relationship))
				relationship = FriendRequestStatus.Undefined;
			return new FriendInfo(other.Id, other.Name, other.Level, string.Empty, relationship, Status(other));
		}

		static FriendOnlineStatus Status(Player p)
		{
			if (p == null || p.Session == null)
				return FriendOnlineStatus.Offline;
			if (p.Group != null)
				return FriendOnlineStatus.InGroup;
			if (p.Lobby != null && p.Lobby.State == JoinBattleState.State.ProcessBattle)
				return FriendOnlineStatus.InSyncBattle;
			return FriendOnlineStatus.Online;
		}
	}
}
