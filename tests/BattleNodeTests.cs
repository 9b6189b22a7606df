using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Common.MetaGame;
using GameServer;
using Network.Client;
using Network.Core;
using Shared;
using Shared.Battle;
using Shared.Battle.LogicMessages;
using Shared.BinarySerializer;
using Shared.Meta;
using Shared.Protocol;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The battle node of the game server stand-in, started here on free ports, and its clients.
	/// </summary>
	public class BattleNodeTests : Trusted, IDisposable
	{
		readonly GameServer.Server mServer;

		public BattleNodeTests()
		{
			UnityEngine.EngineLoop.Reset();
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int httpPort = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			mServer = new GameServer.Server(httpPort, 0, 0);
			mServer.Start();
		}

		public void Dispose()
		{
			mServer.Stop();
		}

		/// <summary>
		/// Two guests in a duel lobby as the meta's matchmaking leaves it once both picked their hero, handed to the
		/// battle node; what each is told to connect with (AcceptBattleResponse).
		/// </summary>
		Dictionary<long, AcceptBattleResponse> StartDuel(out GameServer.Player a, out GameServer.Player b)
		{
			var players = new[] { mServer.Players.CreateGuest("a", mServer.Catalog), mServer.Players.CreateGuest("b", mServer.Catalog) };
			var lobby = new Lobby { BattleId = 7, Type = BattleScriptType.Duel, State = JoinBattleState.State.ProcessBattle, Players = players.ToList() };
			lobby.Teams = players.Select((p, t) => new BattleTeam((byte)t, new[] { new BattleTeam.Player(p.Id, false) }, 0)).ToArray();
			foreach (var p in players)
			{
				lobby.Selected[p.Id] = p.Heroes.Keys.First();
				lobby.Tokens[p.Id] = GameServer.Players.NewSecret();
				p.Lobby = lobby;
			}
			Assert.True(mServer.StartBattle(lobby));
			a = players[0];
			b = players[1];
			return players.ToDictionary(p => p.Id, p => new AcceptBattleResponse(lobby.BattleId, mServer.BattleApplication, mServer.BattleHost, lobby.Tokens[p.Id]));
		}

		static void ServiceUntil(Func<bool> done, params Peer[] peers)
		{
			var clock = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
				foreach (var peer in peers)
					peer.Network.Service();
				System.Threading.Thread.Sleep(5);
			}
		}

		/// <summary>
		/// A client that speaks the battle messages of the Shared protocol itself.
		/// </summary>
		class Peer : IRCallProcessor
		{
			public readonly ClientNetwork Network;
			public readonly List<MessageWrapper> Received = new List<MessageWrapper>();
			public bool Acknowledged;
			public PhotonSystemMessage? Disconnected;

			public Peer(long playerId, AcceptBattleResponse battle)
			{
				Network = new ClientNetwork(playerId, 10000);
				Network.SetRCallProcessor(this);
				Network.OnConnectionAcknowledge = () => Acknowledged = true;
				Network.OnDisconnect = m => Disconnected = m;
				string error;
				Assert.True(Network.ConnectToFrontServer(battle.battleHost, battle.battleNode, battle.token, out error), error);
			}

			public void ProcessRCall(IEndPoint endPoint, byte[] data)
			{
				var msg = ProtocolSerializer.fromArray<MessageWrapper>(data);
				// Nothing comes before the acknowledge is through.
				Assert.True(Acknowledged);
				Received.Add(msg);
			}

			public void Send(MessageType type, IDataStruct data)
			{
				var msg = new MessageWrapper(type, data);
				Network.Send(ProtocolSerializer.toArray(ref msg));
			}

			public IEnumerable<T> Data<T>(MessageType type) where T : class
			{
				return Received.Where(m => m.messageType == type).Select(m => m.messageData as T);
			}

			public IEnumerable<T> Logic<T>() where T : LogicMessage
			{
				return Data<TrustedLogicTickData>(MessageType.ServerLogicData).SelectMany(d => d.messages).OfType<T>();
			}
		}

		[Fact]
		public void TwoPlayersOfADuelPlayItOverTheProtocolAndTheMetaCountsItsResult()
		{
			GameServer.Player playerA, playerB;
			var battle = StartDuel(out playerA, out playerB);
			var a = new Peer(playerA.Id, battle[playerA.Id]);
			var b = new Peer(playerB.Id, battle[playerB.Id]);

			ServiceUntil(() => a.Received.Count > 0 && b.Received.Count > 0, a, b);
			var description = Assert.IsType<BattleDescription>(a.Received[0].messageData);
			Assert.Equal(MessageType.PrepareForBattle, a.Received[0].messageType);
			Assert.Equal(1, description.ArenaId);
			var topology = BattleTopology.FromProtocolModel(description.Topology);
			Assert.Equal(topology.GetPlayerRole(IDLong<IClient>.DeserializeFrom(playerA.Id)), description.Role);
			Assert.Equal(2, description.PlayersData.PlayerRoles.Count());
			var roleB = Assert.IsType<BattleDescription>(b.Received[0].messageData).Role;
			Assert.NotEqual(description.Role.TeamId, roleB.TeamId);

			// The loading progress of one is told to the other; nothing starts before both are ready.
			b.Send(MessageType.InformServerAboutClientPreparingProgress, new BattleLoadingProgress(roleB, 60));
			ServiceUntil(() => a.Data<BattleLoadingProgress>(MessageType.InformClientAboutClientPreparingProgress).Any(), a, b);
			var progress = a.Data<BattleLoadingProgress>(MessageType.InformClientAboutClientPreparingProgress).Single();
			Assert.Equal(roleB, progress.Role);
			Assert.Equal(60, progress.Progress);
			a.Send(MessageType.ReadyForBattle, null);
			var wait = Stopwatch.StartNew();
			ServiceUntil(() => wait.ElapsedMilliseconds > 300, a, b);
			Assert.Equal(2, a.Received.Count);
			b.Send(MessageType.ReadyForBattle, null);

			// Both enter, then get the world: each player's hero, and his own to control.
			ServiceUntil(() => a.Logic<ChangeControllableUnitSetMessage>().Any(c => c.ControlledUnitId >= 0) && b.Logic<UnitCreateMessage>().Any(), a, b);
			Assert.Equal(MessageType.StartBattle, a.Received[2].messageType);
			var heroes = a.Logic<UnitCreateMessage>().Where(u => u.ClassType.Matches(UnitClassType.Hero)).ToList();
			Assert.Equal(new[] { description.Role, roleB }.OrderBy(r => r.TeamId), heroes.Select(h => h.Role).OrderBy(r => r.TeamId));
			var controlled = a.Logic<ChangeControllableUnitSetMessage>().Last();
			var hero = controlled.ControllableUnits[controlled.ControlledUnitId];
			Assert.Equal(description.Role, heroes.Single(h => h.Id == hero).Role);

			// A's cheat wins the battle for his team; both get the result, and so does the node's listener.
			var tick = new UntrustedLogicTickData();
			tick.Init(ID<LogicTick>.DeserializeFrom(0), DeltaTime.FromMiliseconds(50),
				new IDataStruct[] { new CheatCommand(ID<IEntity>.Invalid, Time.Zero, description.Role, hero, "/cmd win", 1) });
			a.Send(MessageType.ClientLogicData, tick);
			ServiceUntil(() => a.Data<BattleResult>(MessageType.FinishBattle).Any() && b.Data<BattleResult>(MessageType.FinishBattle).Any(), a, b);
			var result = a.Data<BattleResult>(MessageType.FinishBattle).Single();
			Assert.Equal(7, result.BattleId);
			Assert.Equal(description.Role.TeamId, result.WinnerTeamId);
			Assert.Equal(BattleType.SYNC_PVP, result.BattleType);
			// The meta counts it for each and rewards him; both are free to queue again.
			ServiceUntil(() => playerA.Lobby == null && playerB.Lobby == null, a, b);
			Assert.Equal(1, playerA.SyncPvpWins);
			Assert.Equal(1, playerB.SyncPvpDefeats);
			Assert.NotEmpty(playerA.LastRewards.WinRewards);

			// The receipt closes the connection as finished.
			a.Send(MessageType.FinishBattleReceived, null);
			ServiceUntil(() => a.Disconnected.HasValue, a, b);
			Assert.Equal(CloseReason.BATTLE_FINISHED, a.Disconnected.Value.reason);
		}

		[Fact]
		public void AWrongTokenIsRefused()
		{
			GameServer.Player playerA, playerB;
			var battle = StartDuel(out playerA, out playerB);
			var wrong = battle[playerA.Id];
			wrong.token = battle[playerB.Id].token;
			var peer = new Peer(playerA.Id, wrong);
			ServiceUntil(() => peer.Disconnected.HasValue, peer);
			Assert.False(peer.Acknowledged);
			Assert.Equal(CloseReason.UNSPECIFIED_ERROR, peer.Disconnected.Value.reason);
			Assert.Equal("Unknown battle token", peer.Disconnected.Value.customData);
			Assert.Empty(peer.Received);
		}
	}
}
