// Stand-in for the game's servers: holds the players and runs the auth and meta services.
using System;
using System.IO;
using System.Threading;

namespace GameServer
{
	public class Server
	{
		public const string Host = "127.0.0.1";

		public readonly Players Players = new Players();
		public readonly Catalog Catalog;
		public readonly Meta Meta;
		readonly AuthHttp mAuth;
		readonly MetaServer mMetaServer;
		Timer mTimer;

		/// <summary>
		/// Ports 0 take free ones (meta and battle only). dataDir holds the client's Assets (the hero
		/// descriptions); null looks for 001_Client upward from the working folder and the program.
		/// </summary>
		public Server(int httpPort, int metaPort, int battlePort, string dataDir = null)
		{
			Shared.Battle.Common.RegistrateProtoModels();
			HttpPort = httpPort;
			BattlePort = battlePort;
			Catalog = new Catalog(dataDir ?? FindDataDir());
			Meta = new Meta(this);
			mAuth = new AuthHttp(this);
			mMetaServer = new MetaServer(this, metaPort);
		}

		public int HttpPort { get; private set; }
		public int BattlePort { get; private set; }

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
			get { return "Battle"; }
		}

		/// <summary>
		/// How long a made team has to accept, and then to pick heroes.
		/// </summary>
		public TimeSpan TeamAcceptTime = TimeSpan.FromSeconds(20);
		public TimeSpan HeroSelectTime = TimeSpan.FromSeconds(30);

		/// <summary>
		/// Hands a lobby whose heroes are picked to the battle node; true once the node holds the battle.
		/// </summary>
		public Func<Lobby, bool> StartBattle = lobby => true;

		public void Start()
		{
			mAuth.Start();
			mMetaServer.Start();
			mTimer = new Timer(_ => Meta.Tick(), null, 1000, 1000);
		}

		public void Stop()
		{
			mTimer.Dispose();
			mMetaServer.Stop();
			mAuth.Stop();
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
