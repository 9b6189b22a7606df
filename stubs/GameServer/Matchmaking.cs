// Stand-in for the game's meta server: the BATTLE (team) flow. Players queue for a battle type; a full
// set of players makes a lobby that goes WaitAcceptTeam -> WaitAcceptHeroes -> WaitStartBattle ->
// ProcessBattle, where each player gets its battle node (AcceptBattleResponse).
using System;
using System.Collections.Generic;
using System.Linq;
using Common.MetaGame;
using Shared.Battle;
using Shared.BinarySerializer;
using Shared.Protocol;

namespace GameServer
{
	public class Lobby
	{
		/// <summary>
		/// 0 while the player only waits in the queue.
		/// </summary>
		public long BattleId;
		/// <summary>
		/// When the player joined the queue (unix seconds).
		/// </summary>
		public readonly long Queued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		public BattleScriptType Type;
		public bool MatchNow;
		/// <summary>
		/// BATTLE (the bots, the lobby) or GAME_OPERATION (the menu's game search): the pushes go the same way.
		/// </summary>
		public MetaCommand JoinedWith = MetaCommand.BATTLE;
		/// <summary>
		/// The friend group queued together, which plays in one team.
		/// </summary>
		public Group Group;
		public JoinBattleState.State State;
		public BattleTeam[] Teams;
		public List<Player> Players = new List<Player>();
		public long TeamConfirmTime;
		public long HeroConfirmTime;
		public readonly List<long> Accepted = new List<long>();
		public readonly Dictionary<long, short> Viewed = new Dictionary<long, short>();
		public readonly Dictionary<long, short> Selected = new Dictionary<long, short>();
		public readonly Dictionary<long, byte[]> Runes = new Dictionary<long, byte[]>();
		public readonly Dictionary<long, string> Tokens = new Dictionary<long, string>();
		/// <summary>
		/// The queue entries the players came from.
		/// </summary>
		public readonly Dictionary<long, Lobby> Tickets = new Dictionary<long, Lobby>();

		public BattleTeam TeamOf(long playerId)
		{
			return Teams.First(t => t.players.Any(x => x.id == playerId));
		}
	}

	public partial class Meta
	{
		readonly List<Player> mQueue = new List<Player>();
		long mLastBattleId;

		static long Now
		{
			get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
		}

		internal static int TeamSize(BattleScriptType type)
		{
			return type == BattleScriptType.Duel ? 1 : 3;
		}

		Error Battle(Player p, byte sub, IDataStruct data, ref IDataStruct answer, MetaCommand joinedWith = MetaCommand.BATTLE)
		{
			Lobby lobby = p.Lobby;
			if (lobby != null && lobby.BattleId != 0)
				Advance(lobby);
			switch (sub)
			{
				case (byte)BattleSubCommand.JOIN:
					var join = data as JoinBattleRequest;
					if (join == null || !join.validate())
						return Error.BAD_REQUEST;
					if (lobby != null)
						return InLobby(p, ref answer);
					p.Lobby = new Lobby { Type = join.locationId, MatchNow = join.matchNow, JoinedWith = joinedWith };
					mQueue.Add(p);
					answer = new JoinBattleResponse { res = true };
					Match(p.Lobby.Type, join.matchNow);
					return Error.OK;
				case (byte)BattleSubCommand.DROP:
					if (lobby == null)
						return Error.noBattle;
					if (lobby.BattleId == 0)
					{
						// The leader of a group takes the group out of the queue and its members are told; a
						// group's player is answered with the group, whose party screen he goes back to.
						Group group = lobby.Group;
						foreach (var x in group != null && group.Members[0] == p ? group.Members.Where(x => x.Lobby != null && x.Lobby.BattleId == 0).ToList() : new List<Player> { p })
						{
							mQueue.Remove(x);
							x.Lobby = null;
							if (x != p && x.Session != null)
								x.Session.Push(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.leaveBattle, GroupInfo(group));
						}
						if (group != null)
							answer = GroupInfo(group);
						return Error.OK;
					}
					if (lobby.State == JoinBattleState.State.ProcessBattle)
						return Error.BATTLEBUSY;
					Break(lobby, p);
					return Error.OK;
				case (byte)BattleSubCommand.ACCEPT_TEAM:
					if (lobby == null || lobby.BattleId == 0)
						return Error.noBattle;
					if (lobby.State != JoinBattleState.State.WaitAcceptTeam)
						return InLobby(p, ref answer);
					if (!lobby.Accepted.Contains(p.Id))
						lobby.Accepted.Add(p.Id);
					Advance(lobby);
					return InLobby(p, ref answer, Error.OK);
				case (byte)BattleSubCommand.VIEW_HERO:
				case (byte)BattleSubCommand.CHOOSE_HERO:
					return SetHero(p, sub == (byte)BattleSubCommand.CHOOSE_HERO, data as SetHeroRequest, ref answer);
				case (byte)BattleSubCommand.SET_RUNES:
					return SetRunes(p, data as SetRunesRequest, ref answer);
				case (byte)BattleSubCommand.STATE:
				case (byte)BattleSubCommand.CHECK_HERO:
				case (byte)MetaQueries.CHECK_TEAM:
				case (byte)MetaQueries.BATTLE_CHECK:
				case (byte)MetaQueries.RUNE_SET_CHECK:
					if (lobby == null || lobby.BattleId == 0)
						return Error.noBattle;
					return InLobby(p, ref answer, Error.OK);
				case (byte)BattleSubCommand.ACCEPTBATTLEREQ:
					if (lobby == null || lobby.BattleId == 0)
						return Error.noBattle;
					if (lobby.State != JoinBattleState.State.ProcessBattle)
						return InLobby(p, ref answer, Error.BATTLE_NOT_READY);
					answer = new AcceptBattleResponse(lobby.BattleId, mServer.BattleApplication, mServer.BattleHost, lobby.Tokens[p.Id]);
					return Error.OK;
			}
			return Error.BAD_REQUEST;
		}

		/// <summary>
		/// The player's view of the lobby; a request made for another state gets TeamOtherState.
		/// </summary>
		Error InLobby(Player p, ref IDataStruct answer, Error state = Error.TeamOtherState)
		{
			if (p.Lobby.BattleId == 0)
				return Error.not_ready;
			answer = StateOf(p);
			return state;
		}

		JoinBattleState StateOf(Player p)
		{
			Lobby l = p.Lobby;
			BattleTeam team = l.TeamOf(p.Id);
			var ids = team.players.Select(x => x.id).ToArray();
			byte[] runes;
			l.Runes.TryGetValue(p.Id, out runes);
			return new JoinBattleState(l.State, team, l.TeamConfirmTime, l.HeroConfirmTime, l.Accepted.ToArray(),
				l.Selected.Where(s => ids.Contains(s.Key)).Select(s => new SelectedHero(s.Key, s.Value)).ToArray(),
				new SelectedRunes(p.Id, runes ?? new byte[0]),
				l.Viewed.Where(s => ids.Contains(s.Key)).Select(s => new SelectedHero(s.Key, s.Value)).ToArray(),
				l.BattleId, l.Selected.Where(s => ids.Contains(s.Key)).Select(s => new SelectedSummonersPower(s.Key, SyncPower(Players.ById(s.Key), s.Value))).ToArray());
		}

		Error SetHero(Player p, bool choose, SetHeroRequest request, ref IDataStruct answer)
		{
			Lobby l = p.Lobby;
			if (l == null || l.BattleId == 0)
				return Error.noBattle;
			if (request == null || !request.validate())
				return Error.BAD_REQUEST;
			if (l.State != JoinBattleState.State.WaitAcceptHeroes)
				return InLobby(p, ref answer);
			if (!p.Heroes.ContainsKey(request.heroId))
				return Error.HeroNotExist;
			var mates = l.TeamOf(p.Id).players.Select(x => x.id);
			if (l.Selected.Any(s => s.Key != p.Id && s.Value == request.heroId && mates.Contains(s.Key)))
				return Error.HERO_BUSY;
			l.Viewed[p.Id] = request.heroId;
			if (choose)
			{
				l.Selected[p.Id] = request.heroId;
				Advance(l);
			}
			return InLobby(p, ref answer, Error.OK);
		}

		Error SetRunes(Player p, SetRunesRequest request, ref IDataStruct answer)
		{
			Lobby l = p.Lobby;
			if (l == null || l.BattleId == 0)
				return Error.noBattle;
			if (request == null || !request.validate())
				return Error.BAD_REQUEST;
			short heroId;
			HeroState hero;
			if (!l.Viewed.TryGetValue(p.Id, out heroId) || !p.Heroes.TryGetValue(heroId, out hero))
				return Error.HeroNotExist;
			if (request.runeSetId == SetRunesRequest.EMPTY_RUNESET)
				l.Runes[p.Id] = new byte[0];
			else if (request.runeSetId < hero.RuneSets.Count)
				l.Runes[p.Id] = hero.RuneSets[request.runeSetId].Runes.Items.Select(r => r.Id).ToArray();
			else
				return Error.NotAvailableItems;
			return InLobby(p, ref answer, Error.OK);
		}

		Error BattleInfo(Player p, ref IDataStruct answer)
		{
			if (p.Lobby == null || p.Lobby.BattleId == 0)
				return Error.noBattle;
			Advance(p.Lobby);
			answer = StateOf(p);
			return p.Lobby.State == JoinBattleState.State.ProcessBattle ? Error.OK : Error.BATTLE_NOT_READY;
		}

		/// <summary>
		/// Makes a lobby of the first queued players of the type once there are two teams of them; a
		/// player asking to match now gets one at once with whoever waits, the empty places left to bots.
		/// </summary>
		void Match(BattleScriptType type, bool now)
		{
			int size = TeamSize(type);
			// A friend group queued together goes into one team; the others fill in queue order.
			var teams = new[] { new List<Player>(), new List<Player>() };
			foreach (var unit in mQueue.Where(x => x.Lobby.Type == type).GroupBy(x => (object)x.Lobby.Group ?? x))
			{
				var team = teams.FirstOrDefault(t => t.Count + unit.Count() <= size);
				if (team != null)
					team.AddRange(unit);
			}
			var waiting = teams[0].Concat(teams[1]).ToList();
			if (waiting.Count < size * 2 && !now)
				return;

			var lobby = new Lobby { BattleId = ++mLastBattleId, Type = type, State = JoinBattleState.State.WaitAcceptTeam, Players = waiting };
			lobby.TeamConfirmTime = Now + (long)mServer.TeamAcceptTime.TotalSeconds;
			lobby.Teams = new BattleTeam[2];
			for (byte t = 0; t < 2; t++)
			{
				Group group = teams[t].Select(x => x.Lobby.Group).FirstOrDefault(g => g != null);
				var members = teams[t].Select(x => new BattleTeam.Player(x.Id, x.Lobby.Group != null)).ToArray();
				lobby.Teams[t] = new BattleTeam(t, members, group == null ? 0 : group.Members[0].Id);
			}
			var info = new CreateTeamInfo(lobby.Teams, lobby.BattleId, type, lobby.TeamConfirmTime, waiting.Count < size * 2, MatchMakerBasketType.Common);
			foreach (var x in waiting)
			{
				mQueue.Remove(x);
				lobby.Tickets[x.Id] = x.Lobby;
				x.Lobby = lobby;
				var command = lobby.Tickets[x.Id].JoinedWith;
				if (x.Session != null)
					x.Session.Push(command, command == MetaCommand.BATTLE ? (byte)MetaQueries.CREATE_TEAM : (byte)GameSubCommand.createTeam, info);
				PushCommon(x);
			}
		}

		/// <summary>
		/// Moves a lobby on by its accepts, picks and deadlines; called on each request that reads it
		/// and from the server's timer.
		/// </summary>
		public void Advance(Lobby l)
		{
			long now = Now;
			if (l.State == JoinBattleState.State.WaitAcceptTeam)
			{
				if (l.Players.All(x => l.Accepted.Contains(x.Id)))
				{
					l.State = JoinBattleState.State.WaitAcceptHeroes;
					l.HeroConfirmTime = now + (long)mServer.HeroSelectTime.TotalSeconds;
				}
				else if (now > l.TeamConfirmTime)
				{
					Break(l, null);
					return;
				}
			}
			if (l.State == JoinBattleState.State.WaitAcceptHeroes)
			{
				if (now <= l.HeroConfirmTime && l.Players.Any(x => !l.Selected.ContainsKey(x.Id)))
					return;
				// At the deadline whoever has not chosen plays the hero last viewed, else its first one.
				foreach (var x in l.Players.Where(x => !l.Selected.ContainsKey(x.Id)))
				{
					short viewed;
					l.Selected[x.Id] = l.Viewed.TryGetValue(x.Id, out viewed) ? viewed : x.Heroes.Keys.First();
				}
				l.State = JoinBattleState.State.WaitStartBattle;
				foreach (var x in l.Players)
					l.Tokens[x.Id] = Players.NewSecret();
			}
			if (l.State == JoinBattleState.State.WaitStartBattle && mServer.StartBattle(l))
				l.State = JoinBattleState.State.ProcessBattle;
		}

		/// <summary>
		/// Ends a lobby before its battle: who accepted (or did not leave) waits in the queue again, the
		/// rest is out. Each is told with ACCEPT_STATE_FAILED whether it is still queued.
		/// </summary>
		void Break(Lobby l, Player leaver)
		{
			l.State = JoinBattleState.State.Break;
			foreach (var x in l.Players)
			{
				bool requeue = x != leaver && (leaver != null || l.Accepted.Contains(x.Id));
				Lobby ticket = l.Tickets[x.Id];
				var command = ticket.JoinedWith;
				x.Lobby = requeue ? ticket : null;
				if (requeue)
					mQueue.Add(x);
				if (x.Session != null)
					x.Session.Push(command, command == MetaCommand.BATTLE ? (byte)MetaQueries.ACCEPT_STATE_FAILED : (byte)GameSubCommand.acceptBattleStateFailed, new ObjectValueBoolean(requeue));
				PushCommon(x);
			}
			Match(l.Type, false);
		}

		/// <summary>
		/// The server's timer: lobbies move on by their deadlines even when nobody asks.
		/// </summary>
		public void Tick()
		{
			lock (Players.Sync)
			{
				var lobbies = new HashSet<Lobby>();
				foreach (var p in mServer.Players.All())
				{
					if (p.Lobby != null && p.Lobby.BattleId != 0 && p.Lobby.State != JoinBattleState.State.ProcessBattle)
						lobbies.Add(p.Lobby);
				}
				foreach (var l in lobbies)
					Advance(l);
			}
		}

		/// <summary>
		/// A player leaving the meta server leaves the queue; a lobby keeps it for a reconnect. His friends
		/// see him offline.
		/// </summary>
		public void Disconnected(Player p)
		{
			if (p.Lobby != null && p.Lobby.BattleId == 0)
			{
				mQueue.Remove(p);
				p.Lobby = null;
			}
			PushFriendsStatistic(ConfirmedFriends(p));
		}
	}
}
