/*
 * Checks the shipped battle data and the core battle and geometry code. Missions, maps and
 * descriptions must load and malformed map XML must be refused; a server battle must spawn units
 * where the map says, and a minion's state must be rebuilt on a copy from the messages the server
 * sent. RunBattle builds the PvP battle of arena 1 with the player and the bot, connects a
 * Transport that keeps every message in order, and ticks the server in 50 ms steps. Probe reaches
 * into the unit data classes to apply received chunks and read positions. The last four tests
 * exercise circles, sectors, rotated boxes and rotations directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Geom2d;
using Shared;
using Shared.Battle;
using Shared.Battle.LogicMessages;
using Shared.Protocol;
using Xunit;

namespace Tests
{
	public class BattleFoundationTests : Trusted
	{
		/// <summary>
		/// The player's client id, used to build the topology and to find the player's role in it.
		/// </summary>
		static readonly IDLong<IClient> PlayerId = IDLong<IClient>.DeserializeFrom(7);

		/// <summary>
		/// Lets a provider be built straight from a byte array read from disk by calling the base's
		/// Init.
		/// </summary>
		class BlobProvider : BlobDataProvider
		{
			public BlobProvider(byte[] data) { Init(data); }
		}

		/// <summary>
		/// One client, not sharing the battle's data, whose messages are kept in the order sent.
		/// </summary>
		class Transport : ITrustedSideTransport
		{
			/// <summary>
			/// SendEvent does not check its receiver, so events for any role are kept along with
			/// broadcasts.
			/// </summary>
			public readonly List<LogicMessage> Events = new List<LogicMessage>();
			public BattleTopology.PlayerRole Client;

			public event Action<BattleTopology.PlayerRole> OnConnect = delegate { };
			public event Action<BattleTopology.PlayerRole> OnDisconnect = delegate { };
			public bool IsSharedTransport { get { return false; } }
			public IEnumerable<IClientInfo> EnumerateClientInfo(IWorld provider) { yield break; }
			public IEnumerable<BattleTopology.PlayerRole> EnumerateClients() { yield return Client; }
			public void SendTickData() { }
			public void SendEvent(BattleTopology.PlayerRole receiver, LogicMessage msg) { Events.Add(msg); }
			public void BroadcastEvent(LogicMessage msg) { Events.Add(msg); }
			public void Close() { }
			public TImplementation QueryImplementator<TImplementation>() where TImplementation : class { return this as TImplementation; }
			/// <summary>
			/// Raises OnConnect for Client, so Client must be set first, as RunBattle does.
			/// </summary>
			public void Connect() { OnConnect(Client); }
		}

		class Server : SyncServer
		{
			public Server(BattleScript battleScript, ITrustedSideTransport transport, MapData mapData, Descriptions descriptions, IEnumerable<AiTemplateDescData> templateDescriptions,
				PlayerDataSet playersData, SummonersPowerDescriptions summonersPower)
				: base(battleScript, transport, mapData, descriptions, templateDescriptions, playersData, summonersPower, new Profiler())
			{
			}

			/// <summary>
			/// The base's world, seen as a server world.
			/// </summary>
			public IServerWorld World { get { return (IServerWorld)mWorld; } }
		}

		class Profiler : IGlobalProfiler
		{
			public void Inc(string section, double dTimeMs) { }
		}

		/// <summary>
		/// Both helpers cast IUnitData to UnitData, so any other implementation throws
		/// InvalidCastException.
		/// </summary>
		class Probe : EntityDomain
		{
			public static void Apply(IUnitData data, byte[] chunk)
			{
				var unit = (UnitData)data;
				// Deserializing one chunk and then processing the changed components applies one
				// update; since positions travel as deltas, updates must be applied in the order
				// they were sent.
				unit.ChangeableComponents.DeserializeChunk(chunk);
				unit.ChangeableComponents.ProcessChangedComponents();
			}

			public static Vector Position(IUnitData data)
			{
				return ((UnitData)data).PositionComponent.Position;
			}
		}

		static string Asset(string path)
		{
			// Mission paths are asset paths ("Assets/..."), relative to the Client's folder.
			return Path.Combine(Path.GetDirectoryName(UnityEngine.Application.dataPath), path);
		}

		/// <summary>
		/// Reads the missions file again on each call.
		/// </summary>
		static MissionsData Missions()
		{
			return MissionsData.CreateFromBytes(File.ReadAllBytes(Asset(MissionsData.PathToMissionsData)));
		}

		static Descriptions LoadDescriptions(string path)
		{
			var descriptions = new Descriptions();
			// Heroes first, then the mission's units, as the program loads them.
			Assert.True(descriptions.SetDescriptionsData(UnitDescriptionConstants.HERO_DESCRIPTION_BLOB_PATH, File.ReadAllBytes(Asset(UnitDescriptionConstants.HERO_DESCRIPTION_BLOB_PATH))));
			// SetDescriptionsData reports success; a false from either load fails the calling test
			// at once.
			Assert.True(descriptions.SetDescriptionsData(path, File.ReadAllBytes(Asset(path))));
			return descriptions;
		}

		/// <summary>
		/// A server battle of the PvP mission with the player and the async opponent, connected,
		/// ticked the given times by 50 ms.
		/// </summary>
		static IServerWorld RunBattle(MapData map, Transport transport, int ticks)
		{
			// Always arena 1, the PvP mission; the map comes in as an argument so a test can
			// change it first.
			var mission = Missions().GetMissionInfoByArenaID(1);
			const string blobs = "Assets/LogicResources/Runtime/Logic/Blobs/";
			SetResorcesBlobData(File.ReadAllBytes(Asset(blobs + RESOURCES_BLOB_NAME)));
			SetAlgorythmsBlobData(new BlobProvider(File.ReadAllBytes(Asset(blobs + ALGORITHMS_BLOB_NAME))));
			var summonersPower = SummonersPowerDescriptions.Create(File.ReadAllBytes(Asset("Assets/LogicResources/Runtime/Data/SummonersPower.bytes")));
			var templates = AiTemplateDescData.CreateFromXDoc(XDocument.Load(Asset(AiTemplateDescData.RESOURCES_PATH + "/AiTemplates.xml")));

			var topology = BattleTopology.AsyncPVPTopology(PlayerId);
			var players = new PlayerDataSet();
			players.Add(topology.GetPlayerRole(PlayerId), new PlayerData(1, 1, 1, 0, null, "Player", 1, null, 0, "", "", 0, 0, 0, 0));
			players.Add(topology.GetPlayerRole(BattleTopology.ASYNC_OPPONENT_ID), new PlayerData(1, 1, 2, 0, null, "Bot", 1, AiConfiguration.PracticeBotsConfig(), 0, "", "", 0, 0, 0, 0));
			transport.Client = topology.GetPlayerRole(PlayerId);

			var server = new Server((BattleScript)ConstructBasicBattleScript(topology), transport, map, LoadDescriptions(mission.PathToUnitDescription),
				templates, players, summonersPower);
			transport.Connect();
			// Each tick is 50 ms, so 260 ticks are 13 s of battle, past the minions' 10 s start.
			for (int i = 0; i < ticks; i++)
				server.Tick(DeltaTime.FromMiliseconds(50));
			return server.World;
		}

		static MapData LoadMap(string path)
		{
			return MapData.CreateFromXDoc(XDocument.Load(Asset(path)));
		}

		[Fact]
		public void ShippedMissionsLoadTheirMapsAndDescriptions()
		{
			var missions = Missions();
			var pvp = missions.GetMissionInfoByArenaID(1);
			// Arena 1 is the 3x3 battle scene.
			Assert.Equal("BattleScene_3x3", pvp.SceneName);

			var map = LoadMap(pvp.PathToMapData);
			foreach (int team in new[] { 1, 2 })
				Assert.Equal(3, map.SpawnPoints.Count(p => p.SpawnPointType == SpawnPointType.Hero && p.Team == team));
			Assert.NotEmpty(map.NavMeshes.Graphs);
			// A destroyed base of either team ends the battle.
			Assert.Equal(2, map.TriggersData.Items.Count);

			// The heroes the abilities of the code are written for.
			var descriptions = LoadDescriptions(pvp.PathToUnitDescription);
			// Every one of the six listed names must be among the hero descriptions.
			var heroes = descriptions.UnitDescriptions.Values.Where(d => d.ClassType == UnitClassType.Hero).Select(d => d.Name);
			Assert.Subset(new HashSet<string>(heroes), new HashSet<string> { "Avenger", "Captain", "Demolisher", "Gunsmith", "Mercenary", "Psycho" });

			// Exactly one PvE mission ships, and its map must carry triggers data.
			var pve = Assert.Single(missions.GetAllMissionsByBattleType(Shared.Meta.BattleType.PvE));
			Assert.NotNull(LoadMap(pve.PathToMapData).TriggersData);
		}

		[Theory]
		[InlineData("<folder name=\"Map\"><int name=\"FogOfWar\" value=\"0\"/></folder>")]
		[InlineData("<int name=\"MapData\" value=\"0\"/>")]
		[InlineData("<folder name=\"MapData\"><int name=\"FogOfWar\" value=\"none\"/></folder>")]
		[InlineData("<folder name=\"MapData\"><int value=\"0\"/></folder>")]
		public void MalformedMapIsRefused(string xml)
		{
			// Each input differs from a valid map in one way (folder name, MapData not a folder, a
			// non-numeric value, a value with no name) and must give null rather than throw.
			Assert.Null(MapData.CreateFromXDoc(XDocument.Parse(xml)));
		}

		[Fact]
		public void BattleSpawnsUnitsAtTheMapsSpawnPoints()
		{
			var map = LoadMap(Missions().GetMissionInfoByArenaID(1).PathToMapData);
			// One tick, so the spawned units exist.
			var world = RunBattle(map, new Transport(), 1);
			var units = world.UnitRepository.All;

			// Each single-unit point's unit, found by its preset's tag, stands exactly at the
			// point.
			foreach (var point in map.SpawnPoints.Where(p => p.SpawnPointType == SpawnPointType.SingleUnit))
			{
				var tag = point.SpawnData[0].UnitPreset.Tag;
				Assert.Equal(point.Position, units.Single(u => u.Tag == tag).Position);
			}
			// One hero for each of the two players, at the first hero point of its team (its AI has
			// taken one step in the tick at most).
			foreach (int team in new[] { 1, 2 })
			{
				var point = map.SpawnPoints.First(p => p.SpawnPointType == SpawnPointType.Hero && p.Team == team);
				var hero = units.Single(u => u.ClassType.Matches(UnitClassType.Hero) && u.Role.TeamId == team);
				// Up to one tick's walk plus 0.001 for rounding, e.g. speed 5 allows 5 * 0.05 +
				// 0.001 = 0.251 from the point plus its preset's offset.
				Assert.InRange(Vector.Distance(point.Position + point.SpawnData[0].UnitPreset.PositionOffset, hero.Position), 0, hero.Speed * 0.05f + 0.001f);
			}
		}

		[Fact]
		public void WalkingMinionIsReplicatedFromItsLogicMessages()
		{
			// Minions of the shipped map start after 10 s and walk the lane.
			var map = LoadMap(Missions().GetMissionInfoByArenaID(1).PathToMapData);
			var transport = new Transport();
			var world = RunBattle(map, transport, 260);
			// Proto models must be registered before the messages are serialized below.
			RegistrateProtoModels();
			var minion = world.UnitRepository.All.First(u => u.ClassType.Matches(UnitClassType.Minion));

			var create = transport.Events.OfType<UnitCreateMessage>().Single(m => m.Id == minion.Id);
			// Round-trips the creation message through the protocol serializer, so the copy is
			// built from what a client would receive.
			create = ProtocolSerializer.fromArray<UnitCreateMessage>(ProtocolSerializer.toArray(ref create));
			// A fresh repository holds only the copy, apart from the server's own units.
			var copies = EntityDomain.ConstructUnitRepositorySource();
			copies.Construct(create.Id, create, create.CreationTime, (IWorld)world);
			var copy = copies.FindData(minion.Id);

			int chunks = 0;
			// Each update is round-tripped too; its chunk length must survive, and only updates
			// carrying raw data are applied.
			foreach (var update in transport.Events.OfType<EntityUpdateMessage>().Where(m => m.Id == minion.Id).ToList())
			{
				var sent = update;
				var received = ProtocolSerializer.fromArray<EntityUpdateMessage>(ProtocolSerializer.toArray(ref sent));
				Assert.Equal(sent.ChunkLength, received.ChunkLength);
				if (received.RawData != null)
				{
					Probe.Apply(copy, received.RawData);
					chunks++;
				}
			}
			// More than one chunk must have been applied, so the copy followed several changes.
			Assert.True(chunks > 1);
			// The minion is no longer at the first regular spawn point.
			Assert.NotEqual(map.SpawnPoints.First(p => p.SpawnPointType == SpawnPointType.Regular).Position, minion.Position);
			// Positions travel as deltas, so the copy is where the minion is up to their rounding.
			Assert.InRange(Vector.Distance(minion.Position, Probe.Position(copy)), 0f, 0.01f);
		}

		[Fact]
		public void MinionsComeOutAfterAnEmptyGroupOfTheirWave()
		{
			// Each lane's wave starts with a group of no units, then its minions (after 10 s).
			var map = LoadMap(Missions().GetMissionInfoByArenaID(1).PathToMapData);
			// Puts an empty group, reusing the first group's preset, at the head of each regular
			// point's wave; minions must still appear by 13 s.
			foreach (var point in map.SpawnPoints.Where(p => p.SpawnPointType == SpawnPointType.Regular))
				point.SpawnData.Insert(0, new UnitSpawnData { UnitPreset = point.SpawnData[0].UnitPreset, UnitsCount = 0 });
			var world = RunBattle(map, new Transport(), 260);

			Assert.Contains(world.UnitRepository.All, u => u.ClassType.Matches(UnitClassType.Minion));
		}

		[Fact]
		public void CirclesMeetWhenTheirRadiiReach()
		{
			// Radius 2: a radius-1 circle 3 away just touches it (2 + 1 = 3), at 3.1 it does not;
			// a rim point counts, while (1.5, 1.5) is about 2.12 away.
			var circle = new Circle(new Vector(0, 0), 2);
			Assert.True(circle.Intersect(new Circle(new Vector(3, 0), 1)));
			Assert.False(circle.Intersect(new Circle(new Vector(3.1f, 0), 1)));
			Assert.True(circle.Intersect(new Vector(0, -2)));
			Assert.False(circle.Intersect(new Vector(1.5f, 1.5f)));
			// A 3-4-5 triangle: dx 3, dy 4.
			Assert.Equal(5f, Vector.Distance(new Vector(1, 1), new Vector(4, 5)), 4);
		}

		[Fact]
		public void SectorHitsWithinItsAngleAndWhereATargetTouchesItsSide()
		{
			// 90 degrees looking along +y, radius 5.
			var sector = new CircleSector(Vector.Zero, 5, new Vector(0, 3), (float)Math.PI / 2);
			// (1, 3) is about 18.4 degrees off +y, inside the 45 degree half-angle, and about 3.16
			// from the apex, within 5.
			Assert.True(sector.Intersect(new Circle(new Vector(1, 3), 0.1f)));
			// Behind the apex: this circle reaches only up to y = -2.
			Assert.False(sector.Intersect(new Circle(new Vector(0, -3), 1)));
			// (3, 0.5) is about 80.5 degrees off +y, and its distance to the side line y = x,
			// about 1.77, is more than its radius 0.5.
			Assert.False(sector.Intersect(new Circle(new Vector(3, 0.5f), 0.5f)));
			// Outside the angle, but its body reaches over the side line.
			Assert.True(sector.Intersect(new Circle(new Vector(3, 1.5f), 1.2f)));
			// Straight ahead, but the circle reaches only to 6, past the radius 5.
			Assert.False(sector.Intersect(new Circle(new Vector(0, 7), 1)));
		}

		[Fact]
		public void RotatedBoxHitsAlongItsDirection()
		{
			// 6 long and 2 wide, from (1, 1) towards +y.
			var box = Quad.RectWithOffset(new Vector(1, 1), 6, 2, new Vector(0, 1), Vector.Zero);
			Assert.True(box.Contains(new Vector(1.5f, 6)));
			// (4, 2) lies 3 to the side of the box's axis, beyond its half width of 1.
			Assert.False(box.Contains(new Vector(4, 2)));
			Assert.True(box.Intersect(new Circle(new Vector(2.5f, 3), 0.6f)));
			// Its nearest point is 6.5 along the axis, past the box's length of 6.
			Assert.False(box.Intersect(new Circle(new Vector(1, 8), 0.5f)));
		}

		[Fact]
		public void RotationTurnsTheShortWayRound()
		{
			// Directions just above and below -x: the short way round passes through -x, so
			// halfway is (-1, 0) and not (1, 0).
			var from = new Rotation(new Vector(-1, 0.1f));
			var to = new Rotation(new Vector(-1, -0.1f));
			var half = Rotation.Lerp(from, to, 0.5f).Direction;
			Assert.Equal(-1f, half.x, 4);
			Assert.Equal(0f, half.y, 4);
			// Rotating +x by 90 degrees gives y = 1, so positive angles turn counterclockwise.
			Assert.Equal(1f, new Vector(1, 0).RotateDegrees(90).y, 4);
		}
	}
}
