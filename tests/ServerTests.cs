using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Client.Bot;
using Common.MetaGame;
using Facebook.MiniJSON;
using HttpClient;
using Network.Client;
using Network.Core;
using Shared.Battle;
using Shared.Meta;
using Shared.Protocol.Rewards;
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
		/// A guest created by the bot's CreateGuest, logged in through the client's HttpClient, on a meta
		/// connection of its own (Shared's ClientNetwork) that takes the meta messages it receives.
		/// </summary>
		class MetaClient : IRCallProcessor, IDisposable
		{
			public long PlayerId;
			public readonly ClientNetwork Network;
			public readonly List<MetaMessageResponse> Received = new List<MetaMessageResponse>();

			public MetaClient()
			{
				string sessionId = null;
				new CreateGuest((id, session, sender) => { PlayerId = id; sessionId = session; }, (error, sender) => Assert.Fail(error));
				StepUntil(() => sessionId != null);

				Dictionary<string, object> login = null;
				var request = new Dictionary<string, object> { { "sessionId", sessionId }, { "protocol", ProtocolVersion.PROTOCOL_HASH }, { "resource", "" }, { "client", "0.0.1" } };
				MonoSingleton<HttpClient.HttpClient>.Instance.sendPOST("login", Json.Serialize(request), r => login = (Dictionary<string, object>)Json.Deserialize(r.getContent()));
				StepUntil(() => login != null);

				Network = new ClientNetwork(PlayerId, 10000);
				Network.SetRCallProcessor(this);
				bool acknowledged = false;
				Network.OnConnectionAcknowledge = () => acknowledged = true;
				string error;
				Assert.True(Network.ConnectToFrontServer(login["host"] + ":" + login["port"], (string)login["srv"], (string)login["key"], out error), error);
				StepUntil(() => { Network.Service(); return acknowledged; });
			}

			void IRCallProcessor.ProcessRCall(IEndPoint endPoint, byte[] data)
			{
				Received.Add(ProtocolSerializer.fromArray<MetaMessageResponse>(data));
			}

			/// <summary>
			/// The first message of that command and sub-command, waited for and taken.
			/// </summary>
			public MetaMessageResponse Take(MetaCommand command, byte subCommand)
			{
				MetaMessageResponse answer = null;
				StepUntil(() =>
				{
					Network.Service();
					answer = Received.Find(m => m.Command == command && m.SubCommand == subCommand);
					return answer != null;
				});
				Received.Remove(answer);
				return answer;
			}

			public MetaMessageResponse Query(MetaCommand command, byte subCommand, IDataStruct data)
			{
				var request = new MetaMessageRequest(data, command, subCommand);
				Network.Send(ProtocolSerializer.toArray(ref request));
				return Take(command, subCommand);
			}

			public void Dispose()
			{
				Network.Stop();
			}
		}

		/// <summary>
		/// A guest logs in over HTTP, its meta connection acknowledges with the login's key, gets its
		/// player context, renames itself and buys a hero box; a second hero box is more than is left.
		/// </summary>
		[Fact]
		public void AGuestLogsInAcknowledgesRenamesAndBuysAHeroBox()
		{
			using (var client = new MetaClient())
			{
				var startup = (Shared.Protocol.PlayerContext.StartupData)client.Take(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.STARTUPDATA).Data;
				Assert.Equal("Guest" + client.PlayerId, startup.CommonData.PlayerName);
				int coins = startup.CommonData.CoinsBalance;

				Assert.Equal(Error.OK, client.Query(MetaCommand.COMMON, 3, new PlayerNameRequest("Hero" + client.PlayerId)).State);
				Assert.Equal(Error.PlayerIncorrectName, client.Query(MetaCommand.COMMON, 3, new PlayerNameRequest(" x")).State);

				var boxes = ((AllBoxes)client.Query(MetaCommand.PLAYER, (byte)PlayerSubCommand.GETALLPURCHASEBOXES, null).Data).Boxes;
				var owned = startup.HeroesData.Items[0].Id;
				var heroBoxes = Array.FindAll(boxes, b => b.Item.ItemType == Item.Type.PurchaseHero && b.Item.ParamAs<short>(PurchaseHeroItemDescription.HERO_ID) != owned);
				Price price = heroBoxes[0].Prices[0];
				Assert.Equal(Error.OK, client.Query(MetaCommand.PURCHASES, 17, new PlayerPurchaseRequest(heroBoxes[0].Id, price.Id)).State);
				var common = (Shared.Protocol.PlayerContext.Common)client.Received.FindLast(m => m.Data is Shared.Protocol.PlayerContext.Common).Data;
				Assert.Equal("Hero" + client.PlayerId, common.PlayerName);
				Assert.Equal(coins - price.CoinsValue, common.CoinsBalance);
				Assert.True(common.CoinsBalance < heroBoxes[1].Prices[0].CoinsValue);

				Assert.Equal(Error.NotAvailableItems, client.Query(MetaCommand.PURCHASES, 17, new PlayerPurchaseRequest(heroBoxes[1].Id, heroBoxes[1].Prices[0].Id)).State);
				Assert.Equal(Error.HasPurchased, client.Query(MetaCommand.PURCHASES, 17, new PlayerPurchaseRequest(heroBoxes[0].Id, price.Id)).State);
			}
		}

		/// <summary>
		/// Two players queued for a duel make a team, accept it, pick heroes they own and each get the
		/// battle node with a token of its own.
		/// </summary>
		[Fact]
		public void TwoPlayersJoinADuelAcceptPickHeroesAndGetTheirBattleNode()
		{
			using (var a = new MetaClient())
			using (var b = new MetaClient())
			{
				var join = new JoinBattleRequest(BattleScriptType.Duel, false);
				Assert.Equal(Error.OK, a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join).State);
				Assert.Equal(Error.noBattle, a.Query(MetaCommand.BATTLE, (byte)MetaQueries.CHECK_TEAM, null).State);
				Assert.Equal(Error.OK, b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join).State);
				var team = (CreateTeamInfo)a.Take(MetaCommand.BATTLE, (byte)MetaQueries.CREATE_TEAM).Data;
				Assert.Equal(team.battleId, ((CreateTeamInfo)b.Take(MetaCommand.BATTLE, (byte)MetaQueries.CREATE_TEAM).Data).battleId);

				var accepted = a.Query(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_TEAM, null);
				Assert.Equal(JoinBattleState.State.WaitAcceptTeam, ((JoinBattleState)accepted.Data).state);
				Assert.Equal(JoinBattleState.State.WaitAcceptHeroes, ((JoinBattleState)b.Query(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_TEAM, null).Data).state);
				Assert.Equal(Error.BATTLE_NOT_READY, a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPTBATTLEREQ, null).State);

				short owned = mServer.Players.ById(a.PlayerId).Heroes.Keys.First();
				short notOwned = mServer.Catalog.Heroes.Keys.First(h => h != owned);
				Assert.Equal(Error.HeroNotExist, a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.VIEW_HERO, new SetHeroRequest { heroId = notOwned }).State);
				Assert.Equal(Error.OK, a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.CHOOSE_HERO, new SetHeroRequest { heroId = owned }).State);
				var picked = b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.CHOOSE_HERO, new SetHeroRequest { heroId = owned });
				Assert.Equal(JoinBattleState.State.ProcessBattle, ((JoinBattleState)picked.Data).state);

				var nodeA = (AcceptBattleResponse)a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPTBATTLEREQ, null).Data;
				var nodeB = (AcceptBattleResponse)b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPTBATTLEREQ, null).Data;
				Assert.Equal(team.battleId, nodeA.battleId);
				Assert.Equal(mServer.BattleHost, nodeA.battleHost);
				Assert.Equal(nodeA.battleNode, nodeB.battleNode);
				Assert.NotEqual(nodeA.token, nodeB.token);
			}
		}

		/// <summary>
		/// A team not accepted by all in time breaks up: who accepted waits in the queue again, who did
		/// not is out.
		/// </summary>
		[Fact]
		public void ATeamNotAcceptedInTimeRequeuesOnlyWhoAccepted()
		{
			mServer.TeamAcceptTime = TimeSpan.Zero;
			using (var a = new MetaClient())
			using (var b = new MetaClient())
			{
				var join = new JoinBattleRequest(BattleScriptType.Duel, false);
				a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join);
				b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join);
				a.Query(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_TEAM, null);

				Assert.True(((ObjectValueBoolean)a.Take(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_STATE_FAILED).Data).value);
				Assert.False(((ObjectValueBoolean)b.Take(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_STATE_FAILED).Data).value);
				Assert.Equal(Error.OK, b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join).State);
				Assert.NotNull(b.Take(MetaCommand.BATTLE, (byte)MetaQueries.CREATE_TEAM));
			}
		}

		/// <summary>
		/// An async battle's result is rewarded from the server's Rewards.xml: the base reward always, the
		/// win reward only on a win, the hero experience to the hero played.
		/// </summary>
		[Fact]
		public void AnAsyncBattleResultGetsTheWinRewardOnlyOnAWin()
		{
			using (var client = new MetaClient())
			{
				var player = mServer.Players.ById(client.PlayerId);
				short hero = player.Heroes.Keys.First();
				int coins = player.Balance.CoinsValue;
				var win = new BattlePlayerResult { PlayerId = client.PlayerId, ResultType = BattleResultType.Win, HeroDescriptionId = hero };
				var won = (SaveAsyncBattleResultResponse)client.Query(MetaCommand.GAME_OPERATION, 18, new SaveAsyncBattleResultRequest(BattleType.AsyncPVP, new[] { win })).Data;
				var defeat = new BattlePlayerResult { PlayerId = client.PlayerId, ResultType = BattleResultType.Defeat, HeroDescriptionId = hero };
				var lost = (SaveAsyncBattleResultResponse)client.Query(MetaCommand.GAME_OPERATION, 18, new SaveAsyncBattleResultRequest(BattleType.AsyncPVP, new[] { defeat })).Data;

				Assert.NotEmpty(won.Rewards.WinRewards);
				Assert.Empty(lost.Rewards.WinRewards);
				Func<Shared.Protocol.Rewards.RewardInfo[], int> soft = r => r.Where(x => x.Type == RewardType.Resources && x.Subtype == (short)RewardResourcesSubtype.Soft).Sum(x => x.Value);
				Assert.Equal(coins + 2 * soft(won.Rewards.BaseRewards) + soft(won.Rewards.WinRewards), player.Balance.CoinsValue);
				Assert.Contains(won.Rewards.BaseRewards, x => x.Type == RewardType.HeroExperience && x.Subtype == hero);
				Assert.NotEqual(won.BattleId, lost.BattleId);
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
