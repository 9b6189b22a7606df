using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Client;
using Client.Battle;
using Geom2d;
using Common.MetaGame;
using GameServer;
using Network.Core;
using Shared;
using Shared.Battle;
using Shared.Battle.LogicMessages;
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

		/// <summary>
		/// The client's bundles manager is a process-wide singleton that keeps what it loaded: the next test gets a
		/// new one, as a fresh game would.
		/// </summary>
		public void Dispose()
		{
			mServer.Stop();
			typeof(AssetBundles.AssetBundlesManager).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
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

		/// <summary>
		/// What a client's battle shows a viewer: its units and world, and the input its hero takes.
		/// </summary>
		class View : IBattleEventListener
		{
			public readonly Dictionary<ID<IEntity>, IUnit> Units = new Dictionary<ID<IEntity>, IUnit>();
			public IUntrustedWorldCtl World;
			public IUserInputHandler Input;
			public ID<IEntity> Controlled = ID<IEntity>.Invalid;

			public void ConnectToBattle(IUntrustedWorldCtl world) { World = world; }
			public void OnUpdateStatistics(StatisticsSummary statistics) { }
			public void UpdateControlledUnitSet(List<ID<IEntity>> unitSet) { }
			public void ChangeControlledUnit(ID<IEntity> controlledUnit) { Controlled = controlledUnit; }
			public void UpdateUserInputHandler(IUserInputHandler handler) { Input = handler; }
			public void AddUnit(IUnit unit) { Units[unit.Id] = unit; }
			public void RemoveUnit(ID<IEntity> id) { Units.Remove(id); }
			public void AddFX(IUnit unit, IVisualObject visual) { }
			public void UpdateFX(IUnit unit, IVisualObject visual) { }
			public void RemoveFX(IUnit unit, ID<IVisualObject> id) { }
			public void AddDispatch(IDispatch dispatch) { }
			public void RemoveDispatch(ID<IEntity> id) { }
			public void ExecuteBlueprint<TBlueprint>(Untrusted.BlueprintMessage<TBlueprint> blueprint) where TBlueprint : BlueprintMessage, new() { }
			public void RefreshAbilitySet(IUnit unit, Shared.Battle.Components.IAbilitySetComponent component) { }
			public void RefreshDispatchProgress(IDispatch dispatch, Shared.Battle.Components.IDispatchProgressComponent component) { }
			public void RefreshPosition(IEntity entity, Shared.Battle.Components.IPositionComponent component) { }
			public void RefreshHealth(IUnit unit, Shared.Battle.Components.IUnitHealthComponent component) { }
			public void RefreshSpeed(IUnit unit, Shared.Battle.Components.IUnitSpeedComponent component) { }
			public void RefreshModel(IUnit unit, Shared.Battle.Components.IUnitModelComponent component) { }
			public void RefreshAnimationState(IUnit unit, Shared.Battle.Components.IUnitAnimationStateComponent component) { }
			public void RefreshParamSet(IUnit unit, Shared.Battle.Components.IUnitParamSetComponent component) { }
			public void RefreshClassType(IUnit unit, Shared.Battle.Components.IUnitClassTypeComponent component) { }
			public void RefreshTower(IUnit tower, Shared.Battle.Components.IAggroComponent component) { }
			public void RefreshAutoAim(IUnit unit, Shared.Battle.Components.IAutoattackAimComponent component) { }
			public void OnPreparedForBattle(BattleDescription description) { }
		}

		/// <summary>
		/// A player's client joined through Untrusted.CreateSyncBattleNest as the bot's ConnectBattle joins it (loaded
		/// and ready as soon as it is prepared, unless told to wait); its battle then ticks at the fixed step by the
		/// clock, as the engine's FixedUpdate would.
		/// </summary>
		class PlayerClient
		{
			public readonly View View = new View();
			public readonly BattleNest Nest;
			public BattleTopology.PlayerRole Role = BattleTopology.PlayerRole.InvalidRole;
			public PlayerDataSet Players;
			public readonly Dictionary<BattleTopology.PlayerRole, int> Progress = new Dictionary<BattleTopology.PlayerRole, int>();
			public IBattle Battle;
			public BattleResult Result;
			public CloseReason? Disconnected;
			readonly Stopwatch mClock = new Stopwatch();
			long mTicks;

			public PlayerClient(long playerId, AcceptBattleResponse battle, bool ready = true)
			{
				Nest = Untrusted.CreateSyncBattleNest(IDLong<IClient>.DeserializeFrom(playerId), battle.battleHost, battle.battleNode, battle.token, View, null);
				Nest.PreparedForBattle += (topology, role, mission, map, descriptions, heroes, power) =>
				{
					Role = role;
					Players = heroes;
					if (ready)
						Ready(100);
				};
				Nest.LoadingProgressRefreshed += (role, progress) => Progress[role] = progress;
				Nest.BattleStarted += b => { Battle = b; mClock.Start(); };
				Nest.BattleFinished += r => Result = r;
				Nest.Disconnected += (text, reason) => Disconnected = reason;
				string error;
				Assert.True(Nest.Connect(out error), error);
			}

			public void Ready(int progress)
			{
				Nest.UpdateLoadingProgress(progress);
				if (progress == 100)
					Nest.ReadyForBattle();
			}

			public void Service()
			{
				Nest.Service();
				for (; Battle != null && Result == null && (mTicks + 1) * 50 <= mClock.ElapsedMilliseconds; mTicks++)
				{
					Battle.Tick(DeltaTime.FromMiliseconds(50));
					Battle.VisualTick(DeltaTime.FromMiliseconds(50));
				}
			}
		}

		class NoStatistic : Services.Statistic.IAssetStatistic
		{
			public void BeginBundleLoad(bool fromInet, string name, bool isWiFi) { }
			public void EndBundleLoad(bool status, bool fromInet, string name, bool isWiFi, ulong sizeInBytes, float progress) { }
		}

		/// <summary>
		/// The client's data as the game loads it: the resource system's first ball of bundles, the blobs, the battle
		/// messages.
		/// </summary>
		internal static void LoadClient()
		{
			ResourceSystem.Initialize(null, new NoStatistic());
			bool loaded = false;
			PlayUntil(() => ResourceSystem.Instance.IsReady);
			ResourceSystem.Instance.LoadBundleBall("START", () => loaded = true);
			PlayUntil(() => loaded);
			ResourceSystem.ReloadBlobs();
			Untrusted.ExtendProtoModels();
		}

		static void PlayUntil(Func<bool> done, params PlayerClient[] players)
		{
			var clock = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out");
				foreach (var player in players)
					player.Service();
				UnityEngine.EngineLoop.Step(0.01f);
				System.Threading.Thread.Sleep(5);
			}
		}

		/// <summary>
		/// Two clients join their duel, get the battle's units, see the hero one of them walks move, and get the result
		/// when he wins; the meta counts it and rewards him, and the node closes both as finished.
		/// </summary>
		[Fact]
		public void TwoClientsPlayTheirDuelOnTheNodeAndTheMetaCountsItsResult()
		{
			LoadClient();
			GameServer.Player playerA, playerB;
			var battle = StartDuel(out playerA, out playerB);
			var a = new PlayerClient(playerA.Id, battle[playerA.Id]);
			var b = new PlayerClient(playerB.Id, battle[playerB.Id]);

			PlayUntil(() => a.View.Input != null && a.View.Units.ContainsKey(a.View.Controlled) && b.View.Units.ContainsKey(a.View.Controlled), a, b);
			Assert.Equal(a.View.Units.Keys.OrderBy(id => id), b.View.Units.Keys.OrderBy(id => id));
			Assert.NotEqual(a.Role.TeamId, b.Role.TeamId);

			// Hidden from B, the hero's position reaches B at the slower rate of hidden units.
			var heroSeenByB = b.View.Units[a.View.Controlled];
			var start = heroSeenByB.Position;
			var walk = Stopwatch.StartNew();
			PlayUntil(() =>
			{
				if (walk.ElapsedMilliseconds < 1000)
					a.View.Input.Move(new Vector(0, 1), 1f);
				return Vector.Distance(start, heroSeenByB.Position) > 1f;
			}, a, b);

			a.View.World.PushCheat("/cmd win");
			PlayUntil(() => a.Result != null && b.Result != null, a, b);
			Assert.Equal(7, a.Result.BattleId);
			Assert.Equal(a.Role.TeamId, a.Result.WinnerTeamId);
			Assert.Equal(BattleResultType.Defeat, b.Result.PlayerResults.Single(r => r.PlayerId == playerB.Id).ResultType);

			PlayUntil(() => playerA.Lobby == null && playerB.Lobby == null && a.Disconnected.HasValue && b.Disconnected.HasValue, a, b);
			Assert.Equal(1, playerA.SyncPvpWins);
			Assert.Equal(1, playerB.SyncPvpDefeats);
			Assert.NotEmpty(playerA.LastRewards.WinRewards);
			Assert.Equal(CloseReason.BATTLE_FINISHED, a.Disconnected);
		}

		/// <summary>
		/// Each client hears how far the other has loaded, and the battle starts only once both are ready.
		/// </summary>
		[Fact]
		public void TheBattleWaitsForBothToLoad()
		{
			LoadClient();
			GameServer.Player playerA, playerB;
			var battle = StartDuel(out playerA, out playerB);
			var a = new PlayerClient(playerA.Id, battle[playerA.Id]);
			var b = new PlayerClient(playerB.Id, battle[playerB.Id], false);

			PlayUntil(() => b.Role.IsValid && a.Role.IsValid, a, b);
			b.Ready(40);
			PlayUntil(() => a.Progress.ContainsKey(b.Role), a, b);
			Assert.Equal(40, a.Progress[b.Role]);
			Assert.Equal(40, a.Nest.GetLoadingProgress(b.Role));
			var wait = Stopwatch.StartNew();
			PlayUntil(() => wait.ElapsedMilliseconds > 300, a, b);
			Assert.Null(a.Battle);

			b.Ready(100);
			PlayUntil(() => a.Battle != null && b.Battle != null, a, b);
		}

		/// <summary>
		/// A guest's meta connection, opened as the client opens it, for the battle search's requests.
		/// </summary>
		class Searcher : Network.Client.INetworkResponseListener
		{
			public readonly GameServer.Player Player;
			readonly Network.MetaNetwork mMeta;

			public Searcher(GameServer.Server server)
			{
				lock (server.Players.Sync)
				{
					Player = server.Players.CreateGuest("device" + server.Players.All().Count(), server.Catalog);
					Player.Key = GameServer.Players.NewSecret();
				}
				mMeta = new Network.MetaNetwork(Player.Id, 10000);
				bool acknowledged = false;
				mMeta.OnConnectionAcknowledge = () => acknowledged = true;
				string error;
				Assert.True(mMeta.ConnectToFrontServer("127.0.0.1:" + server.MetaPort, server.MetaApplication, Player.Key, out error), error);
				PlayUntil(() => { mMeta.Service(); return acknowledged; });
			}

			public Network.ClientMessage Query(MetaCommand command, byte sub, Shared.BinarySerializer.IDataStruct data)
			{
				Network.ClientMessage answer = null;
				mMeta.SendQuery(command, sub, data, this).ResponseHandler(m => answer = m);
				PlayUntil(() => { mMeta.Service(); return answer != null; });
				return answer;
			}
		}

		/// <summary>
		/// Two players search a three-a-side battle, the second asking to match now: they accept, pick their heroes
		/// and join the node, where each place the match left empty holds a bot's hero that its AI leads; the battle
		/// plays to the cheat's win, which the meta counts and rewards.
		/// </summary>
		[Fact]
		public void AForcedMatchFillsItsEmptyPlacesWithBotsAndPlaysToItsResult()
		{
			LoadClient();
			var searchers = new[] { new Searcher(mServer), new Searcher(mServer) };
			searchers[0].Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.joinBattle, new JoinBattleRequest(BattleScriptType.pvp, false));
			searchers[1].Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.joinBattle, new JoinBattleRequest(BattleScriptType.pvp, true));
			foreach (var s in searchers)
				s.Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.acceptBattle, null);
			for (int i = 0; i < 2; i++)
				searchers[i].Query(MetaCommand.BATTLE, (byte)BattleSubCommand.CHOOSE_HERO, new SetHeroRequest { heroId = searchers[i].Player.Heroes.Keys.ElementAt(i) });
			var clients = searchers.Select(s => new PlayerClient(s.Player.Id, (AcceptBattleResponse)s.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPTBATTLEREQ, null).ResponseData)).ToArray();
			var a = clients[0];

			PlayUntil(() => a.Battle != null && clients[1].Battle != null, clients);
			var places = a.Players.PlayerRoles.OrderBy(r => r.TeamId).ThenBy(r => r.PlayerIdInTeam).Select(r => a.Players.GetPlayerRoleHeroes(r).Name).ToArray();
			Assert.Equal(searchers.Select(s => s.Player.Name), places.Take(2));
			Assert.All(places.Skip(2), name => Assert.EndsWith(" (bot)", name));
			Assert.Equal(6, places.Length);

			// The bot beside the players walks on its own.
			IUnit bot = null;
			PlayUntil(() => (bot = a.View.Units.Values.FirstOrDefault(u => u.Role == new BattleTopology.PlayerRole(a.Role.TeamId, 2))) != null, clients);
			var start = bot.Position;
			PlayUntil(() => Vector.Distance(start, bot.Position) > 1f, clients);

			a.View.World.PushCheat("/cmd win");
			PlayUntil(() => clients.All(c => c.Result != null) && searchers.All(s => s.Player.Lobby == null), clients);
			Assert.Equal(a.Role.TeamId, a.Result.WinnerTeamId);
			Assert.All(searchers, s => Assert.Equal(1, s.Player.SyncPvpWins));
			Assert.All(searchers, s => Assert.NotEmpty(s.Player.LastRewards.WinRewards));
		}

		[Fact]
		public void AWrongTokenIsRefused()
		{
			LoadClient();
			GameServer.Player playerA, playerB;
			var battle = StartDuel(out playerA, out playerB);
			var wrong = battle[playerA.Id];
			wrong.token = battle[playerB.Id].token;
			var a = new PlayerClient(playerA.Id, wrong);
			PlayUntil(() => a.Disconnected.HasValue, a);
			Assert.Equal(CloseReason.UNSPECIFIED_ERROR, a.Disconnected);
			Assert.False(a.Role.IsValid);
		}
	}
}
