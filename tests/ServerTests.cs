using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Client.Bot;
using Facebook.MiniJSON;
using HttpClient;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The client's own auth and meta code against the game server stand-in, started here on free ports.
	/// </summary>
	public class ServerTests : IDisposable
	{
		readonly GameServer.Server mServer;

		public ServerTests()
		{
			EngineLoop.Reset();
			mServer = new GameServer.Server(FreePort(), FreePort());
			mServer.Start();
			MonoSingleton<HttpClient.HttpClient>.Instance.SetUrlRoot("http://127.0.0.1:" + mServer.HttpPort + "/");
		}

		public void Dispose()
		{
			mServer.Stop();
		}

		static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		static void StepUntil(Func<bool> done, int seconds = 10)
		{
			var clock = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
				EngineLoop.Step(0.02f);
				System.Threading.Thread.Sleep(5);
			}
		}

		[Fact]
		public void AWrongProtocolHashIsRefusedAtLogin()
		{
			long playerId = 0;
			string sessionId = null;
			new CreateGuest((id, session, sender) => { playerId = id; sessionId = session; }, (error, sender) => Assert.Fail(error));
			StepUntil(() => sessionId != null);
			Assert.True(playerId > 0);

			IResponse response = null;
			var request = new Dictionary<string, object> { { "sessionId", sessionId }, { "protocol", "0" }, { "resource", "" }, { "client", "0.0.1" } };
			MonoSingleton<HttpClient.HttpClient>.Instance.sendPOST("login", Json.Serialize(request), r => response = r);
			StepUntil(() => response != null);
			Assert.False(string.IsNullOrEmpty(response.getError()));
			var body = (Dictionary<string, object>)Json.Deserialize(response.getContent());
			Assert.Equal(-6L, body["code"]);
		}
	}
}
