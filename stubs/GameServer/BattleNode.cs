// Stand-in for the game's battle node: hosts synchronous PvP battles run by the project's own Trusted.SyncServer.
// CreateBattle takes a battle the meta made, with the token it gave each player (AcceptBattleResponse{battleId,
// battleNode, battleHost, token}); the client connects over the Photon replacement, acknowledges with its token and
// speaks the MessageWrapper sequence of the client's SyncBattleNest: PrepareForBattle (BattleDescription), loading
// progress both ways, ReadyForBattle, StartBattle, ClientLogicData and ServerLogicData each tick, FinishBattle
// (BattleResult), FinishBattleReceived. Battles tick on the node's thread at a fixed step; BattleFinished reports each
// result.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Network.Core;
using Network.Core.Operations;
using Photon.Server;
using Shared;
using Shared.Battle;
using Shared.BinarySerializer;
using Shared.Meta;
using Shared.Protocol;

namespace GameServer
{
	public class BattleNode : Trusted, IServerPeerHandler
	{
		/// <summary>
		/// The application name the clients connect with (AcceptBattleResponse.battleNode).
		/// </summary>
		public const string Application = "Battle";

		/// <summary>
		/// The logic step: the client's fixed step, which must divide 100 ms.
		/// </summary>
		static readonly DeltaTime Step = DeltaTime.FromMiliseconds(50);

		const string Blobs = "Assets/LogicResources/Runtime/Logic/Blobs/";

		readonly PeerListener mListener;
		readonly string mDataDir;
		/// <summary>
		/// Work from the connection threads and the meta, done in order on the node's thread.
		/// </summary>
		readonly ConcurrentQueue<System.Action> mInbox = new ConcurrentQueue<System.Action>();
		readonly Dictionary<string, Seat> mSeats = new Dictionary<string, Seat>();
		readonly List<Battle> mBattles = new List<Battle>();
		MissionsData mMissions;
		SummonersPowerDescriptions mSummonersPower;
		List<AiTemplateDescData> mTemplates;
		Thread mThread;
		volatile bool mStopped;

		/// <summary>
		/// Raised on the node's thread with the result of each finished battle.
		/// </summary>
		public event Action<BattleResult> BattleFinished;

		/// <summary>
		/// dataDir holds the client's Assets (the battle data).
		/// </summary>
		public BattleNode(int port, string dataDir)
		{
			mListener = new PeerListener(IPAddress.Loopback, port, this);
			mDataDir = dataDir;
		}

		public int Port
		{
			get { return mListener.Port; }
		}

		/// <summary>
		/// Loads the battle data of the client's assets and starts listening and ticking.
		/// </summary>
		public void Start()
		{
			RegistrateProtoModels();
			ExtendProtoModels();
			SetResorcesBlobData(File.ReadAllBytes(Asset(Blobs + RESOURCES_BLOB_NAME)));
			SetAlgorythmsBlobData(new BlobProvider(File.ReadAllBytes(Asset(Blobs + ALGORITHMS_BLOB_NAME))));
			mMissions = MissionsData.CreateFromBytes(File.ReadAllBytes(Asset(MissionsData.PathToMissionsData)));
			mSummonersPower = SummonersPowerDescriptions.Create(File.ReadAllBytes(Asset("Assets/LogicResources/Runtime/Data/SummonersPower.bytes")));
			mTemplates = new List<AiTemplateDescData>();
			foreach (string file in Directory.GetFiles(Asset(AiTemplateDescData.RESOURCES_PATH), "*.xml"))
				mTemplates.AddRange(AiTemplateDescData.CreateFromXDoc(XDocument.Load(file)));

			mListener.Start();
			mThread = new Thread(Run) { IsBackground = true, Name = "BattleNode" };
			mThread.Start();
		}

		public void Stop()
		{
			mStopped = true;
			mListener.Stop();
			if (mThread != null)
				mThread.Join();
		}

		/// <summary>
		/// A battle under the meta's id on the arena's mission for the teams (first team 1, then team 2): each player's
		/// id, the token the meta gave him for the battle (AcceptBattleResponse.token) and his heroes. A place whose id
		/// is a bot's (BattleTopology.IsPlayerBot) gets no seat: no client drives it, its heroes' AI does.
		/// </summary>
		public void CreateBattle(long battleId, int arenaId, params (long PlayerId, string Token, PlayerData Data)[][] teams)
		{
			// Throws for an arena no mission is on.
			mMissions.GetMissionInfoByArenaID(arenaId);
			var ids = new List<IDLong<IClient>[]> { new[] { BattleTopology.ENVIRONMENT_ID } };
			foreach (var team in teams)
				ids.Add(team.Select(p => IDLong<IClient>.DeserializeFrom(p.PlayerId)).ToArray());
			var battle = new Battle(this, battleId, arenaId, new BattleTopology(ids));
			for (int t = 0; t < teams.Length; t++)
			{
				for (int i = 0; i < teams[t].Length; i++)
				{
					var role = new BattleTopology.PlayerRole(t + 1, i);
					battle.Players.Add(role, teams[t][i].Data);
					if (!battle.Topology.IsPlayerBot(role))
						battle.Seats.Add(new Seat(battle, teams[t][i].PlayerId, role, teams[t][i].Token));
				}
			}
			mInbox.Enqueue(() =>
			{
				mBattles.Add(battle);
				foreach (var seat in battle.Seats)
					mSeats.Add(seat.Token, seat);
			});
		}

		void Run()
		{
			while (!mStopped)
			{
				System.Action work;
				while (mInbox.TryDequeue(out work))
					work();
				foreach (var battle in mBattles.ToArray())
				{
					battle.Service();
					if (battle.IsOver)
					{
						mBattles.Remove(battle);
						foreach (var seat in battle.Seats)
							mSeats.Remove(seat.Token);
					}
				}
				Thread.Sleep(1);
			}
		}

		void IServerPeerHandler.OnConnect(ServerPeer peer)
		{
		}

		void IServerPeerHandler.OnOperationRequest(ServerPeer peer, byte operationCode, Dictionary<byte, object> parameters)
		{
			mInbox.Enqueue(() =>
			{
				switch ((OperationCode)operationCode)
				{
					case OperationCode.CLIENT_ACKNOWLEDGE:
						Acknowledge(peer, parameters);
						break;
					case OperationCode.GAME_DATA:
						var seat = peer.UserData as Seat;
						object data;
						if (seat != null && seat.Peer == peer && parameters.TryGetValue((byte)DataContainerKey.DataBytes, out data) && data is byte[])
							seat.Battle.Receive(seat, ProtocolSerializer.fromArray<MessageWrapper>((byte[])data));
						break;
				}
			});
		}

		void IServerPeerHandler.OnDisconnect(ServerPeer peer)
		{
			mInbox.Enqueue(() =>
			{
				var seat = peer.UserData as Seat;
				if (seat != null && seat.Peer == peer)
					seat.Battle.Drop(seat);
			});
		}

		/// <summary>
		/// A connection is taken by the seat its token names, for the player the seat was made for; else it is closed
		/// with the reason.
		/// </summary>
		void Acknowledge(ServerPeer peer, Dictionary<byte, object> parameters)
		{
			object playerId, token, hash;
			parameters.TryGetValue((byte)CustomOpAuthenticateParameterAcronym.PlayerId, out playerId);
			parameters.TryGetValue((byte)CustomOpAuthenticateParameterAcronym.SecretKey, out token);
			parameters.TryGetValue((byte)CustomOpAuthenticateParameterAcronym.ProtocolHash, out hash);

			Seat seat;
			if (!ProtocolVersion.PROTOCOL_HASH.Equals(hash))
				Close(peer, CloseReason.PROTOCOLS_MISMATCH, "Not supported protocol version");
			else if (peer.ApplicationId != Application || !(token is string) || !mSeats.TryGetValue((string)token, out seat) || !seat.PlayerId.Equals(playerId) || seat.Battle.IsFinished)
				Close(peer, CloseReason.UNSPECIFIED_ERROR, "Unknown battle token");
			else
				seat.Battle.Attach(seat, peer);
		}

		static void Close(ServerPeer peer, CloseReason reason, string text)
		{
			peer.SendEvent((byte)OperationCode.CLOSE_CONNECTION, new Dictionary<byte, object>
			{
				{ (byte)DataContainerKey.CloseReason, (byte)reason }, { (byte)DataContainerKey.CustomData, text },
			});
			peer.Disconnect();
		}

		static void Send(Seat seat, MessageType type, IDataStruct data)
		{
			var msg = new MessageWrapper(type, data);
			seat.Peer.SendEvent((byte)OperationCode.RCALL, new Dictionary<byte, object> { { (byte)DataContainerKey.DataBytes, ProtocolSerializer.toArray(ref msg) } });
		}

		/// <summary>
		/// A path of the client's assets ("Assets/..."), as the missions give them.
		/// </summary>
		string Asset(string path)
		{
			return Path.Combine(mDataDir, path);
		}

		Descriptions LoadDescriptions(string path)
		{
			var descriptions = new Descriptions();
			descriptions.SetDescriptionsData(path, File.ReadAllBytes(Asset(path)));
			return descriptions;
		}

		enum SeatState
		{
			Away,
			Acknowledged,
			Preparing,
			Ready,
			InBattle,
			Finished,
		}

		/// <summary>
		/// A player's place in a battle and his connection, which may come and go.
		/// </summary>
		class Seat : IClientInfo
		{
			public readonly Battle Battle;
			public readonly long PlayerId;
			public readonly string Token;
			public ServerPeer Peer;
			public SeatState State;
			public long AcknowledgedAt;
			public readonly Queue<UntrustedLogicTickData> Commands = new Queue<UntrustedLogicTickData>();
			public readonly List<LogicMessage> Outbox = new List<LogicMessage>();

			public Seat(Battle battle, long playerId, BattleTopology.PlayerRole role, string token)
			{
				Battle = battle;
				PlayerId = playerId;
				Role = role;
				Token = token;
			}

			public BattleTopology.PlayerRole Role { get; private set; }

			public List<UntrustedLogicTickData> ExtractCommands(DeltaTime maxCommandsTotalLength)
			{
				var blocks = Shared.Pool.Lists<UntrustedLogicTickData>.Allocate();
				DeltaTime total = DeltaTime.Zero;
				while (Commands.Count > 0 && total + Commands.Peek().Length <= maxCommandsTotalLength)
				{
					total += Commands.Peek().Length;
					blocks.Add(Commands.Dequeue());
				}
				return blocks;
			}
		}

		class Battle : ITrustedSideTransport
		{
			readonly BattleNode mNode;
			public readonly long Id;
			public readonly int ArenaId;
			public readonly BattleTopology Topology;
			public readonly PlayerDataSet Players = new PlayerDataSet();
			public readonly List<Seat> Seats = new List<Seat>();
			SyncServer mServer;
			readonly Stopwatch mClock = new Stopwatch();
			long mStartedAt;
			long mTicks;
			Action<BattleTopology.PlayerRole> mOnConnect = delegate { };
			Action<BattleTopology.PlayerRole> mOnDisconnect = delegate { };

			public Battle(BattleNode node, long id, int arenaId, BattleTopology topology)
			{
				mNode = node;
				Id = id;
				ArenaId = arenaId;
				Topology = topology;
			}

			public bool IsFinished { get; private set; }

			/// <summary>
			/// Finished, and no player is connected any more.
			/// </summary>
			public bool IsOver
			{
				get { return IsFinished && Seats.All(s => s.Peer == null); }
			}

			public void Attach(Seat seat, ServerPeer peer)
			{
				if (seat.Peer != null)
				{
					Close(seat.Peer, CloseReason.UNSPECIFIED_ERROR, "Connected again");
					Drop(seat);
				}
				peer.UserData = seat;
				seat.Peer = peer;
				seat.State = SeatState.Acknowledged;
				seat.AcknowledgedAt = mClock.ElapsedMilliseconds;
				peer.SendOperationResponse((byte)OperationCode.CLIENT_ACKNOWLEDGE, 0, null);
			}

			public void Drop(Seat seat)
			{
				if (seat.State == SeatState.InBattle)
					mOnDisconnect(seat.Role);
				seat.Commands.Clear();
				seat.Outbox.Clear();
				seat.Peer = null;
				seat.State = SeatState.Away;
			}

			public void Receive(Seat seat, MessageWrapper msg)
			{
				switch (msg == null ? MessageType.Error : msg.messageType)
				{
					case MessageType.InformServerAboutClientPreparingProgress:
						var progress = msg.messageData as BattleLoadingProgress;
						if (progress != null && seat.State >= SeatState.Preparing)
						{
							foreach (var other in Seats.Where(s => s != seat && (s.State == SeatState.Preparing || s.State == SeatState.Ready)))
								Send(other, MessageType.InformClientAboutClientPreparingProgress, new BattleLoadingProgress(seat.Role, progress.Progress));
						}
						break;
					case MessageType.ReadyForBattle:
						if (seat.State == SeatState.Preparing)
						{
							seat.State = SeatState.Ready;
							if (mServer != null)
								Enter(seat);
						}
						break;
					case MessageType.ClientLogicData:
						var data = msg.messageData as UntrustedLogicTickData;
						if (data != null && seat.State == SeatState.InBattle)
						{
							// The client sends the core of each command; the server applies its own wrapper of it.
							var commands = data.Commands ?? new IDataStruct[0];
							for (int i = 0; i < commands.Length; i++)
							{
								IModelConstructor constructor = commands[i] != null ? ModelFactory.FindConstructor(commands[i].GetType()) : null;
								if (constructor != null)
									commands[i] = (IDataStruct)constructor.Construct(commands[i]);
							}
							data.Init(data.TickId, data.Length, commands);
							seat.Commands.Enqueue(data);
						}
						break;
					case MessageType.FinishBattleReceived:
						Close(seat.Peer, CloseReason.BATTLE_FINISHED, "Battle finished");
						seat.Peer = null;
						break;
					default:
						var text = msg != null ? msg.messageData as ObjectValueString : null;
						Log.e("Battle {0}: {1} from {2}: {3}", Id, msg != null ? msg.messageType.ToString() : "bad message", seat.Role, text);
						Close(seat.Peer, CloseReason.UNSPECIFIED_ERROR, "Protocol failure");
						Drop(seat);
						break;
				}
			}

			/// <summary>
			/// One step of the node: the battle description to whom acknowledged a step ago (not in the same read as the
			/// acknowledge answer), the start once every player is ready, then the ticks that are due.
			/// </summary>
			public void Service()
			{
				if (!mClock.IsRunning)
					mClock.Start();
				foreach (var seat in Seats)
				{
					if (seat.State == SeatState.Acknowledged && mClock.ElapsedMilliseconds - seat.AcknowledgedAt >= Step.MilliSeconds)
					{
						seat.State = SeatState.Preparing;
						Send(seat, MessageType.PrepareForBattle, new BattleDescription(Topology.ToProtocolModel(), seat.Role,
							IDLong<IClient>.DeserializeFrom(seat.PlayerId), ArenaId, Players, Id));
					}
				}

				if (mServer == null)
				{
					if (Seats.All(s => s.State == SeatState.Ready))
						Begin();
					return;
				}
				while (!IsFinished && (mTicks + 1) * Step.MilliSeconds <= mClock.ElapsedMilliseconds - mStartedAt)
				{
					mTicks++;
					mServer.Tick(Step);
					if (mServer.IsFinished)
						Finish();
				}
			}

			void Begin()
			{
				MissionInfo mission = mNode.mMissions.GetMissionInfoByArenaID(ArenaId);
				var descriptions = new Descriptions();
				descriptions.AddDescriptions(Catalog.HeroDescriptionsPath, mNode.LoadDescriptions(Catalog.HeroDescriptionsPath).UnitDescriptions, true);
				descriptions.AddDescriptions(mission.PathToUnitDescription, mNode.LoadDescriptions(mission.PathToUnitDescription).UnitDescriptions, true);
				MapData map = MapData.CreateFromXDoc(XDocument.Load(mNode.Asset(mission.PathToMapData)));

				mServer = new SyncServer((BattleScript)ConstructBasicBattleScript(Topology), this, map, descriptions, mNode.mTemplates, Players,
					mNode.mSummonersPower, new Profiler());
				mStartedAt = mClock.ElapsedMilliseconds;
				foreach (var seat in Seats)
					Enter(seat);
			}

			void Enter(Seat seat)
			{
				seat.State = SeatState.InBattle;
				Send(seat, MessageType.StartBattle, null);
				mOnConnect(seat.Role);
			}

			/// <summary>
			/// What the last tick left unsent goes out first, then the result to every player in the battle and to the
			/// node's listeners.
			/// </summary>
			void Finish()
			{
				IsFinished = true;
				((ITrustedSideTransport)this).SendTickData();
				BattleResult result = BattleStatisticsParser.PrepareBattleResult(Id, BattleType.SYNC_PVP, Topology, mServer.StatisticsSummary, mTicks * Step.MilliSeconds);
				foreach (var seat in Seats.Where(s => s.State == SeatState.InBattle))
				{
					seat.State = SeatState.Finished;
					Send(seat, MessageType.FinishBattle, result);
				}
				mServer.Destroy();
				var finished = mNode.BattleFinished;
				if (finished != null)
					finished(result);
			}

			event Action<BattleTopology.PlayerRole> ITrustedSideTransport.OnConnect { add { mOnConnect += value; } remove { mOnConnect -= value; } }
			event Action<BattleTopology.PlayerRole> ITrustedSideTransport.OnDisconnect { add { mOnDisconnect += value; } remove { mOnDisconnect -= value; } }

			bool ITrustedSideTransport.IsSharedTransport
			{
				get { return false; }
			}

			IEnumerable<IClientInfo> ITrustedSideTransport.EnumerateClientInfo(IWorld provider)
			{
				return Seats.Where(s => s.State == SeatState.InBattle);
			}

			IEnumerable<BattleTopology.PlayerRole> ITrustedSideTransport.EnumerateClients()
			{
				return Seats.Where(s => s.State == SeatState.InBattle).Select(s => s.Role);
			}

			/// <summary>
			/// Each player in the battle gets the messages of the tick meant for him, in the order they were made.
			/// </summary>
			void ITrustedSideTransport.SendTickData()
			{
				foreach (var seat in Seats)
				{
					if (seat.State == SeatState.InBattle && seat.Outbox.Count > 0)
					{
						Send(seat, MessageType.ServerLogicData, new TrustedLogicTickData(seat.Outbox.ToArray()));
						seat.Outbox.Clear();
					}
				}
			}

			void ITrustedSideTransport.SendEvent(BattleTopology.PlayerRole receiver, LogicMessage msg)
			{
				foreach (var seat in Seats)
					if (seat.Role == receiver && seat.State == SeatState.InBattle)
						seat.Outbox.Add(msg);
			}

			void ITrustedSideTransport.BroadcastEvent(LogicMessage msg)
			{
				foreach (var seat in Seats)
					if (seat.State == SeatState.InBattle)
						seat.Outbox.Add(msg);
			}

			void ITrustedSideTransport.Close()
			{
			}

			TImplementation IBaseUnknown.QueryImplementator<TImplementation>()
			{
				return this as TImplementation;
			}
		}

		class BlobProvider : BlobDataProvider
		{
			public BlobProvider(byte[] data)
			{
				Init(data);
			}
		}

		class Profiler : IGlobalProfiler
		{
			public void Inc(string section, double dTimeMs)
			{
			}
		}
	}
}
