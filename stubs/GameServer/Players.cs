// Stand-in for the game's servers: the players and what each owns, kept in memory.
using System;
using System.Collections.Generic;
using Shared.Meta;
using Shared.Protocol;
using Shared.Protocol.PlayerContext;

namespace GameServer
{
	public class HeroState
	{
		public short Id;
		public short Level = 1;
		public int Experience;
		/// <summary>
		/// Bought rune ids (indexes into the hero's rune descriptions), the default ones included.
		/// </summary>
		public readonly SortedSet<byte> Runes = new SortedSet<byte>();
		public readonly List<HeroRuneSet> RuneSets = new List<HeroRuneSet>();
	}

	public class Player
	{
		public long Id;
		public string SessionId;
		public string Device;
		/// <summary>
		/// The secret handed out by the last login; the meta connection must acknowledge with it.
		/// </summary>
		public string Key;
		public string Name;
		public PlayerResources Balance;
		public short Level = 1;
		public int Experience;
		public int SessionOrderId;
		/// <summary>
		/// The client's conversion flags; bit 1: the player has named himself (no longer a new player).
		/// </summary>
		public int Conversions;
		public readonly SortedDictionary<short, HeroState> Heroes = new SortedDictionary<short, HeroState>();
		public readonly Dictionary<long, FriendRequestStatus> Friends = new Dictionary<long, FriendRequestStatus>();
		/// <summary>
		/// The summoner's power chosen for a hero in a battle type.
		/// </summary>
		public readonly Dictionary<(short Hero, BattleType Type), short> Powers = new Dictionary<(short Hero, BattleType Type), short>();
		public PlatformType Platform;
		public StatisticIdRequest Statistic;
		public string FacebookId;
		public bool Deleted;
		/// <summary>
		/// Login is refused until then (UTC); set by an ADMIN BAN.
		/// </summary>
		public DateTime BannedUntil;
		public int SyncPvpWins;
		public int SyncPvpDefeats;
		public int SyncPvpLeaves;
		public int AsyncPvpWins;
		public int AsyncPvpDefeats;
		/// <summary>
		/// The rewards of the last synchronous battle, until the client asks for them.
		/// </summary>
		public Shared.Protocol.Rewards.RewardsResponse LastRewards;
		/// <summary>
		/// Each quest's counter (by quest id), up to the quest's CounterMax.
		/// </summary>
		public readonly Dictionary<int, short> QuestCounters = new Dictionary<int, short>();
		/// <summary>
		/// The quests collected on the UTC day QuestsDay; their daily slots are back the day after.
		/// </summary>
		public readonly HashSet<int> QuestsCollected = new HashSet<int>();
		public DateTime QuestsDay;

		/// <summary>
		/// The open meta connection, null while offline.
		/// </summary>
		public MetaSession Session;
		/// <summary>
		/// The matchmaking queue entry or battle lobby the player is in, null when in neither.
		/// </summary>
		public Lobby Lobby;
		/// <summary>
		/// The friend group the player is in, null when in none.
		/// </summary>
		public Group Group;
	}

	public class Players
	{
		readonly Dictionary<long, Player> mById = new Dictionary<long, Player>();
		readonly Dictionary<string, Player> mBySession = new Dictionary<string, Player>();
		readonly Dictionary<string, Player> mByName = new Dictionary<string, Player>(StringComparer.OrdinalIgnoreCase);
		long mLastId;

		/// <summary>
		/// Everything that reads or changes players holds this lock.
		/// </summary>
		public readonly object Sync = new object();

		public Player CreateGuest(string device, Catalog catalog)
		{
			lock (Sync)
			{
				var p = new Player();
				p.Id = ++mLastId;
				p.SessionId = NewSecret();
				p.Device = device;
				p.Name = "Guest" + p.Id;
				p.Balance = new PlayerResources(Catalog.GuestBalance);
				foreach (short hero in catalog.StarterHeroes)
					catalog.GiveHero(p, hero);
				mById.Add(p.Id, p);
				mBySession.Add(p.SessionId, p);
				mByName.Add(p.Name, p);
				return p;
			}
		}

		public Player BySession(string sessionId)
		{
			lock (Sync)
			{
				Player p;
				return sessionId != null && mBySession.TryGetValue(sessionId, out p) ? p : null;
			}
		}

		public Player ById(long id)
		{
			lock (Sync)
			{
				Player p;
				return mById.TryGetValue(id, out p) ? p : null;
			}
		}

		public Player ByName(string name)
		{
			lock (Sync)
			{
				Player p;
				return name != null && mByName.TryGetValue(name, out p) ? p : null;
			}
		}

		public List<Player> All()
		{
			lock (Sync)
				return new List<Player>(mById.Values);
		}

		public void Rename(Player p, string name)
		{
			lock (Sync)
			{
				mByName.Remove(p.Name);
				p.Name = name;
				mByName.Add(name, p);
			}
		}

		public static string NewSecret()
		{
			return Guid.NewGuid().ToString("N");
		}
	}
}
