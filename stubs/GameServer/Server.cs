// Stand-in for the game's servers: holds the players and runs the auth, meta and battle services.
namespace GameServer
{
	public class Server
	{
		public const string Host = "127.0.0.1";

		public readonly Players Players = new Players();
		public readonly BattleNode BattleNode;
		readonly AuthHttp mAuth;

		public Server(int httpPort, int metaPort, int battlePort = 0)
		{
			HttpPort = httpPort;
			MetaPort = metaPort;
			mAuth = new AuthHttp(this);
			BattleNode = new BattleNode(battlePort, System.IO.Path.GetDirectoryName(UnityEngine.Application.dataPath));
		}

		public int HttpPort { get; private set; }
		public int MetaPort { get; private set; }

		/// <summary>
		/// The application name the login hands out and the meta connection is opened with.
		/// </summary>
		public string MetaApplication
		{
			get { return "Meta"; }
		}

		public void Start()
		{
			mAuth.Start();
			BattleNode.Start();
		}

		public void Stop()
		{
			mAuth.Stop();
			BattleNode.Stop();
		}
	}
}
