// Stand-in for the game's servers: the console start. Usage: GameServer [--http PORT] [--meta PORT] [--battle PORT] [--data DIR]
using System;
using System.Threading;

namespace GameServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int httpPort = 9000;
			int metaPort = 5055;
			int battlePort = 5056;
			string dataDir = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--http": httpPort = int.Parse(args[i + 1]); break;
					case "--meta": metaPort = int.Parse(args[i + 1]); break;
					case "--battle": battlePort = int.Parse(args[i + 1]); break;
					case "--data": dataDir = args[i + 1]; break;
					default:
						Console.Error.WriteLine("Usage: GameServer [--http PORT] [--meta PORT] [--battle PORT] [--data DIR]");
						return 2;
				}
			}

			var server = new Server(httpPort, metaPort, battlePort, dataDir);
			server.Start();
			Console.WriteLine("Auth on http://127.0.0.1:{0}/, meta on 127.0.0.1:{1}, battles at {2}; {3} heroes in the store; Ctrl+C stops.",
				server.HttpPort, server.MetaPort, server.BattleHost, server.Catalog.Heroes.Count);

			var stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
			stop.Wait();
			server.Stop();
			return 0;
		}
	}
}
