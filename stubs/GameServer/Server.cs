// Stand-in for the game's servers: holds the players and runs the auth, meta and battle services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Shared.Battle;
using Shared.Protocol;

namespace GameServer
{
	public class Server
	{
		public const string Host = "127.0.0.1";

		public readonly Players Players = new Players();
		public readonly Catalog Catalog;
		public readonly Meta Meta;
		public readonly BattleNode BattleNode;
		readonly AuthHttp mAuth;
		readonly MetaServer mMetaServer;
		Timer mTimer;

		/// <summary>
		/// Ports 0 take free ones (meta and battle only). dataDir holds the client's Assets (the hero
		/// descriptions, the rewards); null looks for 001_Client upward from the working folder and the program.
		/// </summary>
		public Server(int httpPort, int metaPort, int battlePort, string dataDir = null)
		{
			Shared.Battle.Common.RegistrateProtoModels();
			HttpPort = httpPort;
			dataDir = dataDir ?? FindDataDir();
			Catalog = new Catalog(dataDir);
			Meta = new Meta(this, dataDir);
			mAuth = new AuthHttp(this);
			mMetaServer = new MetaServer(this, metaPort);
			BattleNode = new BattleNode(battlePort, dataDir);
			BattleNode.BattleFinished += result =>
			{
				Player p = Players.All().FirstOrDefault(x => x.Lobby != null && x.Lobby.BattleId == result.BattleId);
				if (p != null)
					Meta.FinishBattle(p.Lobby, result.PlayerResults);
			};
			StartBattle = lobby =>
			{
				BattleNode.CreateBattle(lobby.BattleId, PvpArena, lobby.Teams.Select(t => Team(lobby, t)).ToArray());
				return true;
			};
		}

		public int HttpPort { get; private set; }
		public int BattlePort
		{
			get { return BattleNode.Port; }
		}

		public int MetaPort
		{
			get { return mMetaServer.Port; }
		}

		/// <summary>
		/// The application name the login hands out and the meta connection is opened with.
		/// </summary>
		public string MetaApplication
		{
			get { return "Meta"; }
		}

		/// <summary>
		/// Where matchmaking sends the players of a battle (AcceptBattleResponse's battleHost and battleNode).
		/// </summary>
		public string BattleHost
		{
			get { return Host + ":" + BattlePort; }
		}

		public string BattleApplication
		{
			get { return BattleNode.Application; }
		}

		/// <summary>
		/// How long a made team has to accept, and then to pick heroes.
		/// </summary>
		public TimeSpan TeamAcceptTime = TimeSpan.FromSeconds(20);
		public TimeSpan HeroSelectTime = TimeSpan.FromSeconds(30);

		/// <summary>
		/// The lowest client version login takes (null: any), and the day schedules of a maintenance
		/// (each {"start": UTC "HH:MM", "duration": hours}; null: none) the auth server answers while set.
		/// </summary>
		public Version MinClientVersion;
		public List<Dictionary<string, object>> Maintenance;

		/// <summary>
		/// Hands a lobby whose heroes are picked to the battle node; true once the node holds the battle.
		/// </summary>
		public Func<Lobby, bool> StartBattle;

		/// <summary>
		/// The PvP mission's arena: the synchronous battles are fought on it.
		/// </summary>
		const int PvpArena = 1;

		/// <summary>
		/// A player of a lobby for the battle node: his token, and the hero he chose at its level with his runes and
		/// the summoner's power he chose for it.
		/// </summary>
		(long, string, PlayerData) Seat(Lobby lobby, long playerId)
		{
			Player p = Players.ById(playerId);
			short hero = lobby.Selected[playerId];
			byte[] runes;
			lobby.Runes.TryGetValue(playerId, out runes);
			return (playerId, lobby.Tokens[playerId], new PlayerData(p.Level, p.Heroes[hero].Level, hero, 0, runes, p.Name, Meta.SyncPower(p, hero), null, 0, "", "", 0, 0, 0, 0));
		}

		/// <summary>
		/// A team of a lobby for the battle node: its players, then a bot in each place a forced match left empty, as
		/// the client's async battle fills its bot places: a hero no teammate plays, at random, at level 1 with no runes
		/// and summoner's power 1, led by its AI (the practice battle's teammates' beside players, its opponents' in a
		/// team of bots alone) and named for its hero as the client names a bot.
		/// </summary>
		(long, string, PlayerData)[] Team(Lobby lobby, BattleTeam team)
		{
			var places = team.players.Select(x => Seat(lobby, x.id)).ToList();
			var free = Catalog.Heroes.Values.Where(h => places.All(x => x.Item3.Heroes[0].HeroId != h.DescriptionId)).ToList();
			bool withPlayers = places.Count > 0;
			while (places.Count < Meta.TeamSize(lobby.Type))
			{
				var hero = free[mRandom.Next(free.Count)];
				free.Remove(hero);
				var ai = withPlayers ? AiConfiguration.PracticePlayerConfig() : AiConfiguration.PracticeBotsConfig();
				places.Add((BattleTopology.ASYNC_OPPONENT_ID.SerializeTo(), null,
					new PlayerData(1, 1, hero.DescriptionId, 0, null, string.Format(BotName, hero.DisplayName), 1, ai, 0, "", "", 0, 0, 0, 0)));
			}
			return places.ToArray();
		}

		/// <summary>
		/// A bot's name: the client's bot_name_format.
		/// </summary>
		const string BotName = "{0} (bot)";
		readonly Random mRandom = new Random();

		public void Start()
		{
			mAuth.Start();
			mMetaServer.Start();
			BattleNode.Start();
			mTimer = new Timer(_ => Meta.Tick(), null, 1000, 1000);
		}

		public void Stop()
		{
			mTimer.Dispose();
			mMetaServer.Stop();
			mAuth.Stop();
			BattleNode.Stop();
		}

		static string FindDataDir()
		{
			foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
			{
				for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
				{
					if (Directory.Exists(Path.Combine(d.FullName, "001_Client")))
						return Path.Combine(d.FullName, "001_Client");
				}
			}
			return Directory.GetCurrentDirectory();
		}
	}
}
