using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Client.Bot;
using Shared;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The bots as the player program starts them: BotStarter on its own command line, against the game
	/// server stand-in started here on free ports.
	/// </summary>
	public class BotTests
	{
		static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// The player program with BotStarter and the sound engine's object in the bot scene and the given
		/// command line after the host's options; stdout and stderr go to output as they come.
		/// </summary>
		static Process StartBots(int seconds, StringBuilder output, params string[] botArgs)
		{
			var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "UnityPlayer.exe" : "UnityPlayer"));
			foreach (string a in new[] { "--scene", "Assets/BotScene.unity", "--scene-object", "WWise:AkInitializer", "--component", "BotStarter", "--seconds", seconds.ToString() }.Concat(botArgs))
				psi.ArgumentList.Add(a);
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			Process p = Process.Start(psi);
			DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
			p.OutputDataReceived += add;
			p.ErrorDataReceived += add;
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			return p;
		}

		static string RunBots(int seconds, params string[] botArgs)
		{
			var output = new StringBuilder();
			using (Process p = StartBots(seconds, output, botArgs))
				p.WaitForExit();
			lock (output)
				return output.ToString();
		}

		/// <summary>
		/// Log lines that begin with text (each message carries its stack trace on the lines after it).
		/// </summary>
		static int Count(StringBuilder output, string text)
		{
			lock (output)
				return output.ToString().Split('\n').Count(line => line.StartsWith(text));
		}

		/// <summary>
		/// Every delay key with the given seconds; the meta disconnect comes after metaDisconnect seconds.
		/// </summary>
		static string[] Delays(int seconds, int metaDisconnect)
		{
			return Enum.GetNames(typeof(BotStarter.DELAY_TEST))
				.SelectMany(n => new[] { n, (n == "meta_disconnect" ? metaDisconnect : seconds).ToString() }).ToArray();
		}

		/// <summary>
		/// Two bots: guests, login, rename, purchases and friends on the meta; matchmaking to a duel they
		/// both start on the battle node. When the servers go away their battles end and the program
		/// quits by itself; with no server at all the bot's guest creation fails and it quits as well.
		/// </summary>
		[Fact]
		public void TwoBotsRunTheMetaTestsAndStartTheirDuelThenQuitWhenTheServersGo()
		{
			var server = new GameServer.Server(FreePort(), 0, 0);
			server.HeroSelectTime = System.TimeSpan.FromSeconds(20);
			server.Start();
			string host = "http://127.0.0.1:" + server.HttpPort + "/";
			var output = new StringBuilder();
			bool stopped = false;
			try
			{
				using (Process p = StartBots(150, output, new[] { "bots", "2", "cycles", "1", "test", "meta,battle", "mode", "mode_exact", "host", host }.Concat(Delays(1, 120)).ToArray()))
				{
					var clock = Stopwatch.StartNew();
					while (Count(output, "OnBattleStarted") < 2 && !p.HasExited && clock.Elapsed.TotalSeconds < 120)
						Thread.Sleep(200);
					Thread.Sleep(2000);
					server.Stop();
					stopped = true;
					Assert.True(p.WaitForExit(60000), "the bots did not quit");
				}
				string log = output.ToString();
				Assert.Equal(2, Count(output, "Guest account created"));
				Assert.Equal(2, Count(output, "+++ Connect pid="));
				Assert.Equal(2, Count(output, "PlayerRename; response = "));
				Assert.Contains("PlayerName = 'TestBot1'", log);
				Assert.Contains("PlayerName = 'TestBot2'", log);
				Assert.Equal(2, Count(output, "[PURCHASE] Retrieved"));
				Assert.Contains("[PURCHASE HEROES] HeroID:", log);
				Assert.True(Count(output, "OfferFriendship status=") > 0);
				Assert.True(Count(output, "Received ") >= 2);
				Assert.Equal(2, Count(output, "+++Cool, JoinBattle proceeded"));
				Assert.Equal(2, Count(output, "OnBattleStarted"));
				Assert.Contains("Bot finished!", log);
			}
			finally
			{
				if (!stopped)
					server.Stop();
			}

			output = new StringBuilder();
			using (Process p = StartBots(60, output, new[] { "bots", "1", "cycles", "1", "test", "meta,battle", "mode", "mode_exact", "host", host }.Concat(Delays(1, 120)).ToArray()))
				p.WaitForExit();
			Assert.Equal(1, Count(output, "Error: HTTP Error occured"));
			Assert.Equal(0, Count(output, "Guest account created"));
			Assert.Equal(1, Count(output, "Bot finished!"));
		}

		/// <summary>
		/// The node's battles end as the map's trigger ends one when a base falls: the trusted world finishes it with
		/// the winner team, on the node's thread.
		/// </summary>
		static void FinishBattles(GameServer.Server server, int winnerTeam)
		{
			const BindingFlags own = BindingFlags.NonPublic | BindingFlags.Instance;
			var inbox = (ConcurrentQueue<Action>)typeof(GameServer.BattleNode).GetField("mInbox", own).GetValue(server.BattleNode);
			inbox.Enqueue(() =>
			{
				foreach (object battle in (IEnumerable)typeof(GameServer.BattleNode).GetField("mBattles", own).GetValue(server.BattleNode))
				{
					object sync = battle.GetType().GetField("mServer", own).GetValue(battle);
					object world = sync.GetType().GetField("mTrustedLogicImpl", own).GetValue(sync);
					world.GetType().GetMethod("FinishBattle").Invoke(world, new object[] { winnerTeam });
				}
			});
		}

		/// <summary>
		/// Two bots on the battle stage alone play their duel until the node ends it: each gets the result and
		/// disconnects, then the program quits by itself; the meta counts one win and one defeat.
		/// </summary>
		[Fact]
		public void TwoBotsPlayTheirDuelToItsEndThenQuit()
		{
			var server = new GameServer.Server(FreePort(), 0, 0);
			server.HeroSelectTime = System.TimeSpan.FromSeconds(20);
			server.Start();
			var output = new StringBuilder();
			try
			{
				string host = "http://127.0.0.1:" + server.HttpPort + "/";
				using (Process p = StartBots(150, output, new[] { "bots", "2", "cycles", "1", "test", "battle", "mode", "mode_exact", "host", host }.Concat(Delays(1, 140)).ToArray()))
				{
					var clock = Stopwatch.StartNew();
					while (Count(output, "OnBattleStarted") < 2 && !p.HasExited && clock.Elapsed.TotalSeconds < 120)
						Thread.Sleep(200);
					Assert.Equal(2, Count(output, "OnBattleStarted"));
					// The heroes are in the world after the first ticks; a battle over before them has no result to count.
					Thread.Sleep(2000);
					FinishBattles(server, 1);
					Assert.True(p.WaitForExit(60000), "the bots did not quit");
				}
				Assert.Equal(2, Count(output, "OnBattleFinished"));
				Assert.Equal(2, Count(output, "Warning: OnDisconnected"));
				Assert.Equal(1, Count(output, "Bot finished!"));
				var players = server.Players.All().ToArray();
				Assert.Equal(1, players.Sum(x => x.SyncPvpWins));
				Assert.Equal(1, players.Sum(x => x.SyncPvpDefeats));
			}
			finally
			{
				server.Stop();
			}
		}

		/// <summary>
		/// A bot's meta tests: once its hero's rune is bought, the rune test and after it the rune-set purchase,
		/// which the new guest's balance pays; among them the saved battle result. The meta answers each; the
		/// start logs no exception.
		/// </summary>
		[Fact]
		public void ABotRunsTheRuneTestThenBuysARuneSetAndSavesABattleResult()
		{
			var server = new GameServer.Server(FreePort(), 0, 0);
			server.Start();
			var output = new StringBuilder();
			try
			{
				string host = "http://127.0.0.1:" + server.HttpPort + "/";
				// A rune's purchase waits a second for each box before its own in the store's list.
				using (Process p = StartBots(90, output, new[] { "bots", "1", "cycles", "1", "test", "meta", "mode", "mode_exact", "host", host }.Concat(Delays(1, 50)).ToArray()))
					Assert.True(p.WaitForExit(120000), "the bot did not quit");
			}
			finally
			{
				server.Stop();
			}
			string log = output.ToString();
			Assert.Equal(0, Count(output, "Exception"));
			Assert.Equal(1, Count(output, "UpdateRuneSet for hero "));
			Assert.Equal(1, Count(output, "[PURCHASE RUNESET] HeroID: "));
			Assert.Contains(log.Split('\n'), line => line.StartsWith("[PURCHASE RUNESET] HeroID: ") && line.TrimEnd().EndsWith("Response: " + Common.MetaGame.Error.OK));
			Assert.True(log.IndexOf("UpdateRuneSet for hero ") < log.IndexOf("[PURCHASE RUNESET] HeroID: "));
			// The player context pushed on connect: the heroes' active runes and their rune sets, each as what it is.
			Assert.True(Count(output, "Protocol.HeroActiveRunes: ") > 0);
			Assert.True(Count(output, "Protocol.HeroRuneSets: ") > 0);
			Assert.Equal(1, Count(output, "SaveBattleResult"));
		}

		/// <summary>
		/// A bot's meta disconnect comes at its delay after the login, once its meta tests are done: the meta
		/// sees the player leave, and the bot quits.
		/// </summary>
		[Fact]
		public void ABotDisconnectsFromTheMetaAtItsDelay()
		{
			var server = new GameServer.Server(FreePort(), 0, 0);
			server.Start();
			var output = new StringBuilder();
			try
			{
				string host = "http://127.0.0.1:" + server.HttpPort + "/";
				using (Process p = StartBots(60, output, new[] { "bots", "1", "cycles", "1", "test", "meta", "mode", "mode_exact", "host", host }.Concat(Delays(1, 8)).ToArray()))
				{
					var clock = Stopwatch.StartNew();
					while (Count(output, "+++ Connect pid=") == 0 && !p.HasExited && clock.Elapsed.TotalSeconds < 30)
						Thread.Sleep(100);
					System.TimeSpan connected = clock.Elapsed;
					while (Count(output, "Disconnecting from meta. pid") == 0 && !p.HasExited && clock.Elapsed.TotalSeconds < 60)
					{
						Assert.NotNull(server.Players.All().Single().Session);
						Thread.Sleep(100);
					}
					Assert.InRange((clock.Elapsed - connected).TotalSeconds, 5, 12);
					Assert.True(p.WaitForExit(30000), "the bot did not quit");
				}
				Assert.Null(server.Players.All().Single().Session);
			}
			finally
			{
				server.Stop();
			}
			string log = output.ToString();
			Assert.True(log.IndexOf("PlayerRename; response = ") < log.IndexOf("Disconnecting from meta. pid"));
			Assert.Equal(1, Count(output, "Bot finished!"));
		}

		/// <summary>
		/// bots and cycles are required, else nothing starts; the other keys are read as given, so a
		/// missing one stops the start naming it.
		/// </summary>
		[Fact]
		public void AMissingKeyStopsTheStart()
		{
			string output = RunBots(3, new[] { "cycles", "1", "test", "meta", "mode", "mode_exact", "host", "http://127.0.0.1:1/" }.Concat(Delays(1, 10)).ToArray());
			Assert.Contains("Cant parse cmd line", output);
			Assert.DoesNotContain("Started bots count", output);

			output = RunBots(3, new[] { "bots", "1", "cycles", "1", "test", "meta", "host", "http://127.0.0.1:1/" }.Concat(Delays(1, 10)).ToArray());
			Assert.Contains("'mode'", output);
			Assert.DoesNotContain("Started bots count", output);
		}

		/// <summary>
		/// In flex mode each delay is drawn within 30 % of its base (10 s gives 7 to 13 s); exact mode
		/// gives the base itself.
		/// </summary>
		[Fact]
		public void FlexModeDrawsTheDelayWithinThirtyPercentOfItsBase()
		{
			EngineLoop.Reset();
			BotStarter starter = new GameObject("BotStarter").AddComponent<BotStarter>();
			FieldInfo mode = typeof(BotStarter).GetField("mTestMode", BindingFlags.NonPublic | BindingFlags.Instance);
			var delays = (Dictionary<BotStarter.DELAY_TEST, DeltaTime>)typeof(BotStarter).GetField("mTestTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(starter);
			delays[BotStarter.DELAY_TEST.rename] = DeltaTime.FromSeconds(10);
			IStartupData data = starter;

			mode.SetValue(starter, BotStarter.TEST_MODE_ENUM.mode_flex);
			int[] drawn = Enumerable.Range(0, 500).Select(_ => data.TestOffset(BotStarter.DELAY_TEST.rename).MilliSeconds).ToArray();
			Assert.All(drawn, ms => Assert.InRange(ms, 7000, 12999));
			Assert.True(drawn.Min() < 8000 && drawn.Max() > 12000);

			mode.SetValue(starter, BotStarter.TEST_MODE_ENUM.mode_exact);
			Assert.Equal(10000, data.TestOffset(BotStarter.DELAY_TEST.rename).MilliSeconds);
		}

		/// <summary>
		/// A team the other player lets lapse puts the bot, who accepted it, back in the queue; it
		/// accepts the next team it is matched in as well.
		/// </summary>
		[Fact]
		public void ABotRequeuedByALapsedTeamAcceptsItsNextTeam()
		{
			var server = new GameServer.Server(FreePort(), 0, 0);
			server.TeamAcceptTime = System.TimeSpan.FromSeconds(8);
			server.Start();
			GameServer.Player other = server.Players.CreateGuest("other", server.Catalog);
			// The other player's join as the meta's matchmaking takes it; he accepts no team.
			MethodInfo battle = typeof(GameServer.Meta).GetMethod("Battle", BindingFlags.Instance | BindingFlags.NonPublic);
			Action join = () => battle.Invoke(server.Meta, new object[] { other, (byte)Common.MetaGame.BattleSubCommand.JOIN, new Shared.Protocol.JoinBattleRequest(Shared.Battle.BattleScriptType.Duel, false), null, Common.MetaGame.MetaCommand.BATTLE });
			Func<Func<bool>, bool> until = done => { var clock = Stopwatch.StartNew(); while (clock.Elapsed.TotalSeconds < 40) { lock (server.Players.Sync) if (done()) return true; Thread.Sleep(100); } return false; };
			var output = new StringBuilder();
			try
			{
				string host = "http://127.0.0.1:" + server.HttpPort + "/";
				using (Process p = StartBots(90, output, new[] { "bots", "1", "cycles", "1", "test", "battle", "mode", "mode_exact", "host", host }.Concat(Delays(1, 80)).ToArray()))
				{
					lock (server.Players.Sync)
						join();
					Assert.True(until(() => other.Lobby != null && other.Lobby.BattleId != 0), "no team was made");
					Assert.True(until(() => other.Lobby == null), "the team did not lapse");
					GameServer.Player bot;
					GameServer.Lobby next;
					lock (server.Players.Sync)
					{
						bot = server.Players.All().Single(x => x != other);
						Assert.NotNull(bot.Lobby);
						join();
						next = other.Lobby;
					}
					Assert.True(until(() => next.Accepted.Contains(bot.Id)), "the bot did not accept its next team");
					p.Kill();
					p.WaitForExit();
				}
			}
			finally
			{
				server.Stop();
			}
		}
	}
}
