using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Client.Bot;
using Common.MetaGame;
using Facebook.MiniJSON;
using HttpClient;
using Network.Client;
using Network.Core;
using Shared.BinarySerializer;
using Shared.Protocol;
using UnityEngine;
using Xunit;
using static Shared.Meta.Purchases;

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
			mServer = new GameServer.Server(FreePort(), 0, 0);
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

		/// <summary>
		/// Takes the meta messages a ClientNetwork receives.
		/// </summary>
		class Received : IRCallProcessor
		{
			public readonly List<MetaMessageResponse> Messages = new List<MetaMessageResponse>();

			void IRCallProcessor.ProcessRCall(IEndPoint endPoint, byte[] data)
			{
				Messages.Add(ProtocolSerializer.fromArray<MetaMessageResponse>(data));
			}
		}

		static MetaMessageResponse Query(ClientNetwork meta, Received received, MetaCommand command, byte subCommand, IDataStruct data)
		{
			var request = new MetaMessageRequest(data, command, subCommand);
			meta.Send(ProtocolSerializer.toArray(ref request));
			MetaMessageResponse answer = null;
			StepUntil(() =>
			{
				meta.Service();
				answer = received.Messages.Find(m => m.Command == command && m.SubCommand == subCommand);
				return answer != null;
			});
			received.Messages.Remove(answer);
			return answer;
		}

		/// <summary>
		/// A guest logs in over HTTP, its meta connection acknowledges with the login's key, gets its
		/// player context, renames itself and buys a hero box; a second hero box is more than is left.
		/// </summary>
		[Fact]
		public void AGuestLogsInAcknowledgesRenamesAndBuysAHeroBox()
		{
			long playerId = 0;
			string sessionId = null;
			new CreateGuest((id, session, sender) => { playerId = id; sessionId = session; }, (error, sender) => Assert.Fail(error));
			StepUntil(() => sessionId != null);

			Dictionary<string, object> login = null;
			var request = new Dictionary<string, object> { { "sessionId", sessionId }, { "protocol", ProtocolVersion.PROTOCOL_HASH }, { "resource", "" }, { "client", "0.0.1" } };
			MonoSingleton<HttpClient.HttpClient>.Instance.sendPOST("login", Json.Serialize(request), r => login = (Dictionary<string, object>)Json.Deserialize(r.getContent()));
			StepUntil(() => login != null);

			var meta = new ClientNetwork(playerId, 10000);
			var received = new Received();
			meta.SetRCallProcessor(received);
			bool acknowledged = false;
			meta.OnConnectionAcknowledge = () => acknowledged = true;
			string error;
			Assert.True(meta.ConnectToFrontServer(login["host"] + ":" + login["port"], (string)login["srv"], (string)login["key"], out error), error);
			try
			{
				StepUntil(() => { meta.Service(); return acknowledged && received.Messages.Count > 0; });
				var startup = (Shared.Protocol.PlayerContext.StartupData)received.Messages[0].Data;
				Assert.Equal("Guest" + playerId, startup.CommonData.PlayerName);
				int coins = startup.CommonData.CoinsBalance;

				Assert.Equal(Error.OK, Query(meta, received, MetaCommand.COMMON, 3, new PlayerNameRequest("Hero" + playerId)).State);
				Assert.Equal(Error.PlayerIncorrectName, Query(meta, received, MetaCommand.COMMON, 3, new PlayerNameRequest(" x")).State);

				var boxes = ((AllBoxes)Query(meta, received, MetaCommand.PLAYER, (byte)PlayerSubCommand.GETALLPURCHASEBOXES, null).Data).Boxes;
				var owned = startup.HeroesData.Items[0].Id;
				var heroBoxes = Array.FindAll(boxes, b => b.Item.ItemType == Item.Type.PurchaseHero && b.Item.ParamAs<short>(PurchaseHeroItemDescription.HERO_ID) != owned);
				Price price = heroBoxes[0].Prices[0];
				Assert.Equal(Error.OK, Query(meta, received, MetaCommand.PURCHASES, 17, new PlayerPurchaseRequest(heroBoxes[0].Id, price.Id)).State);
				var common = (Shared.Protocol.PlayerContext.Common)received.Messages.FindLast(m => m.Data is Shared.Protocol.PlayerContext.Common).Data;
				Assert.Equal("Hero" + playerId, common.PlayerName);
				Assert.Equal(coins - price.CoinsValue, common.CoinsBalance);
				Assert.True(common.CoinsBalance < heroBoxes[1].Prices[0].CoinsValue);

				Assert.Equal(Error.NotAvailableItems, Query(meta, received, MetaCommand.PURCHASES, 17, new PlayerPurchaseRequest(heroBoxes[1].Id, heroBoxes[1].Prices[0].Id)).State);
				Assert.Equal(Error.HasPurchased, Query(meta, received, MetaCommand.PURCHASES, 17, new PlayerPurchaseRequest(heroBoxes[0].Id, price.Id)).State);
			}
			finally
			{
				meta.Stop();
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
