/*
 * Runs whole server battles in-process from the shipped assets and checks what the server sends
 * and how a battle ends, plus one flow of the client's hero screens. StartBattle reads missions,
 * blobs, descriptions, AI templates and the map from the folder above Application.dataPath, builds
 * the topology and players, and wires a Server to a Transport that records hit-point changes and
 * cast results as they go out. Tests tick the server in 50 ms steps, inject commands through
 * Server.EachTick, and assert on the recorded messages and the world. The last test instead steps
 * the client's core loop to the hero info screen and compares its ability texts with the hero
 * descriptions blob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Geom2d;
using Shared;
using Shared.Battle;
using Shared.Battle.Blueprints;
using Shared.Battle.LogicMessages;
using Xunit;

namespace Tests
{
	public class BattleDataTests : Trusted
	{
		/// <summary>
		/// The player's client id; StartBattle uses it both to build the topology and to look up
		/// the player's role in it.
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
		/// Transport with a single client role: events addressed to that role and broadcasts are
		/// inspected as they are sent, and tick data is not sent anywhere.
		/// </summary>
		class Transport : ITrustedSideTransport
		{
			/// <summary>
			/// One entry per HPChange message seen: caster, target and signed delta; the first test
			/// expects a hit to give a negative delta.
			/// </summary>
			public readonly List<(ID<IEntity> Caster, ID<IEntity> Target, int Delta)> HpChanges = new List<(ID<IEntity>, ID<IEntity>, int)>();
			public readonly List<bool> CastResults = new List<bool>();
			public BattleTopology.PlayerRole Client;

			public event Action<BattleTopology.PlayerRole> OnConnect = delegate { };
			public event Action<BattleTopology.PlayerRole> OnDisconnect = delegate { };
			public bool IsSharedTransport { get { return false; } }
			public IEnumerable<IClientInfo> EnumerateClientInfo(IWorld provider) { yield break; }
			public IEnumerable<BattleTopology.PlayerRole> EnumerateClients() { yield return Client; }
			public void SendTickData() { }
			/// <summary>
			/// Events addressed to any other role are ignored.
			/// </summary>
			public void SendEvent(BattleTopology.PlayerRole receiver, LogicMessage msg) { if (receiver == Client) Keep(msg); }
			public void BroadcastEvent(LogicMessage msg) { Keep(msg); }
			public void Close() { }
			public TImplementation QueryImplementator<TImplementation>() where TImplementation : class { return this as TImplementation; }
			/// <summary>
			/// Raises OnConnect for Client, so Client must be set first, as StartBattle does.
			/// </summary>
			public void Connect() { OnConnect(Client); }

			// Messages come from pools, so what is tested is read as they are sent.
			void Keep(LogicMessage msg)
			{
				var change = msg as HPChange;
				if (change != null)
					HpChanges.Add((change.Caster, change.Target, change.HPDelta));
				var cast = msg as TryCastResult;
				if (cast != null)
					CastResults.Add(cast.Succeed);
			}
		}

		/// <summary>
		/// Server whose tick can push one extra command, produced by EachTick.
		/// </summary>
		class Server : SyncServer
		{
			/// <summary>
			/// Called once per tick while set; it may set itself to null to send a single command,
			/// as the designer polygon test does.
			/// </summary>
			public Func<ICommand> EachTick;

			public Server(BattleScript battleScript, ITrustedSideTransport transport, MapData mapData, Descriptions descriptions, IEnumerable<AiTemplateDescData> templateDescriptions,
				PlayerDataSet playersData, SummonersPowerDescriptions summonersPower)
				: base(battleScript, transport, mapData, descriptions, templateDescriptions, playersData, summonersPower, new Profiler())
			{
			}

			public IServerWorld World { get { return (IServerWorld)mWorld; } }
			public int Winner { get { return mSharedData.mStatSummary.WinnerTeamId; } }

			protected override void OnTick()
			{
				base.OnTick();
				// The command is pushed after base.OnTick has returned.
				if (EachTick != null)
					mSharedData.mCommandQueue.Push(EachTick());
			}
		}

		/// <summary>
		/// Profiler that discards every timing the server reports.
		/// </summary>
		class Profiler : IGlobalProfiler
		{
			public void Inc(string section, double dTimeMs) { }
		}

		/// <summary>
		/// Asset paths such as "Assets/..." resolve against the parent of Application.dataPath.
		/// </summary>
		static string Asset(string path)
		{
			return Path.Combine(Path.GetDirectoryName(UnityEngine.Application.dataPath), path);
		}

		/// <summary>
		/// PvE script extension that ignores its script and every event it is sent.
		/// </summary>
		class NoPve : IPVEBattleScriptExtension
		{
			public void Init(IPVEBattleScript pveBattleScript) { }
			public void Send(PVEBattleScriptEvent evt) { }
		}

		/// <summary>
		/// The battle of the mission, the 3x3's by default: against the async opponent's bot, or, a campaign
		/// mission's, the player alone with the PvE script, as the client's battle nests load them.
		/// </summary>
		static Server StartBattle(Transport transport, MissionInfo mission = null)
		{
			// No mission means the PvP battle of arena 1 against the bot; a given mission runs as
			// PvE with the player alone.
			bool pvp = mission == null;
			mission = mission ?? MissionsData.CreateFromBytes(File.ReadAllBytes(Asset(MissionsData.PathToMissionsData))).GetMissionInfoByArenaID(1);
			const string blobs = "Assets/LogicResources/Runtime/Logic/Blobs/";
			SetResorcesBlobData(File.ReadAllBytes(Asset(blobs + RESOURCES_BLOB_NAME)));
			SetAlgorythmsBlobData(new BlobProvider(File.ReadAllBytes(Asset(blobs + ALGORITHMS_BLOB_NAME))));
			var summonersPower = SummonersPowerDescriptions.Create(File.ReadAllBytes(Asset("Assets/LogicResources/Runtime/Data/SummonersPower.bytes")));
			var templates = AiTemplateDescData.CreateFromXDoc(XDocument.Load(Asset(AiTemplateDescData.RESOURCES_PATH + "/AiTemplates.xml")));
			var descriptions = new Descriptions();
			// Hero descriptions are loaded first, then the mission's own unit descriptions.
			descriptions.SetDescriptionsData(UnitDescriptionConstants.HERO_DESCRIPTION_BLOB_PATH, File.ReadAllBytes(Asset(UnitDescriptionConstants.HERO_DESCRIPTION_BLOB_PATH)));
			descriptions.SetDescriptionsData(mission.PathToUnitDescription, File.ReadAllBytes(Asset(mission.PathToUnitDescription)));

			var topology = pvp ? BattleTopology.AsyncPVPTopology(PlayerId) : BattleTopology.AsyncPVETopology(PlayerId);
			var players = new PlayerDataSet();
			players.Add(topology.GetPlayerRole(PlayerId), new PlayerData(1, 1, 1, 0, null, "Player", 1, null, 0, "", "", 0, 0, 0, 0));
			// Only the PvP battle adds the async opponent, given the practice bots' AI
			// configuration.
			if (pvp)
				players.Add(topology.GetPlayerRole(BattleTopology.ASYNC_OPPONENT_ID), new PlayerData(1, 1, 2, 0, null, "Bot", 1, AiConfiguration.PracticeBotsConfig(), 0, "", "", 0, 0, 0, 0));
			// Only the player's events and broadcasts are kept by the transport.
			transport.Client = topology.GetPlayerRole(PlayerId);

			var script = pvp ? ConstructBasicBattleScript(topology) : ConstructPVEBattleScript(topology, new NoPve());
			var server = new Server((BattleScript)script, transport, MapData.CreateFromXDoc(XDocument.Load(Asset(mission.PathToMapData))),
				descriptions, templates, players, summonersPower);
			transport.Connect();
			return server;
		}

		[Fact]
		public void HerosCastOnAnEnemyInRangeDealsDamage()
		{
			var transport = new Transport();
			var server = StartBattle(transport);
			// One tick first, so the world holds its units before the hero is looked up.
			server.Tick(DeltaTime.FromMiliseconds(50));
			var world = server.World;
			var hero = world.UnitRepository.All.Single(u => u.ClassType.Matches(UnitClassType.Hero) && u.Role == transport.Client);
			var slot = hero.AbilitySet.GetSlotInfo(AbilitySlotType.Active, 0);
			// Attack range of the first active slot; the driving loop casts only once an enemy is
			// within it.
			float range = slot.TargetSelector.GeomData.AttackRange;

			// The player walks the hero towards the nearest enemy it sees (the minions come after
			// 10 s) and strikes it with the first attack once it is in reach.
			IUnitImpl target = null;
			// At most 600 ticks of 50 ms, 30 s of battle; the loop ends on the tick a cast is
			// sent, since EachTick sets target then.
			for (int i = 0; i < 600 && target == null; i++)
			{
				// Each tick either casts at the nearest targetable enemy if it is in range and the
				// hero may attack now, or moves towards that enemy.
				server.EachTick = () =>
				{
					var enemy = world.UnitRepository.All.Where(u => u.IsAlive && world.Topology.IsEnemy(hero.Role, u.Role) && u.CanBeTargetFor(hero.Role))
						.OrderBy(u => Vector.Distance(u.Position, hero.Position)).FirstOrDefault();
					if (enemy != null && Vector.Distance(enemy.Position, hero.Position) <= range && hero.UnitParams.CanAttackByTime(world.TickStart))
					{
						target = enemy;
						return new ServerSideCommands.TryCastAbility(new TryCastAbilityCommand(hero.Id, world.TickStart, AbilitySlotType.Active, 0,
							UniversalTarget.CreateEntity(enemy.Id), slot.AbilityId), false);
					}
					// With no enemy seen the hero heads for the origin; the step is capped at one
					// tick of walking, e.g. speed 6 and 10 units away gives min(10, 6 * 0.05) =
					// 0.3.
					var way = (enemy != null ? enemy.Position : Vector.Zero) - hero.Position;
					return new ServerSideCommands.MoveTo(new MoveToCommand(hero.Id, world.TickSpan, way.Normalized() * Math.Min(way.Magnitude(), hero.TrustedUnitSpeed.Speed * 0.05f)));
				};
				server.Tick(DeltaTime.FromMiliseconds(50));
			}
			Assert.NotNull(target);
			// No more commands; 20 further ticks, 1 s, let the cast resolve.
			server.EachTick = null;
			var health = target.TrustedUnitDefense.Health;
			for (int i = 0; i < 20; i++)
				server.Tick(DeltaTime.FromMiliseconds(50));

			// Exactly one cast result was sent, and it succeeded.
			Assert.Equal(new[] { true }, transport.CastResults);
			// Exactly one HP change from the hero to that target.
			var hit = Assert.Single(transport.HpChanges, c => c.Caster == hero.Id && c.Target == target.Id);
			Assert.True(hit.Delta < 0);
			Assert.True(target.TrustedUnitDefense.Health < health);
		}

		/// <summary>
		/// The developers' home screen asks for the designer polygon by its scene, as a campaign battle: the
		/// client's missions hold it, on the arena they give that scene, and its battle loads as a PvE battle:
		/// the player's hero alone on the lane, won when the enemy's base falls.
		/// </summary>
		[Fact]
		public void DesignerPolygonIsFoundForItsSceneAndItsBattleIsWonWhenTheEnemysBaseFalls()
		{
			var missions = MissionsData.CreateFromBytes(File.ReadAllBytes(Asset(MissionsData.PathToMissionsData)));
			var mission = missions.GetMissionInfoBySceneName("BattleScene_BalancePolygon");
			// The scene name and arena 5 must give the very same MissionInfo instance.
			Assert.Same(missions.GetMissionInfoByArenaID(5), mission);

			var transport = new Transport();
			var server = StartBattle(transport, mission);
			server.Tick(DeltaTime.FromMiliseconds(50));
			var world = server.World;
			var hero = Assert.Single(world.UnitRepository.All, u => u.ClassType.Matches(UnitClassType.Hero));
			Assert.Equal(transport.Client, hero.Role);
			// Sends the finishbattle cheat once: the delegate clears itself before returning its
			// command.
			server.EachTick = () =>
			{
				server.EachTick = null;
				return new ServerSideCommands.TryExecuteCheat(new CheatCommand(hero.Id, world.TickStart, hero.Role, hero.Id, "/cmd finishbattle self", 1));
			};
			// Up to 200 ticks, 10 s, for the battle to finish.
			for (int i = 0; i < 200 && !server.IsFinished; i++)
				server.Tick(DeltaTime.FromMiliseconds(50));
			Assert.True(server.IsFinished);
			// Team 1 must win.
			Assert.Equal(1, server.Winner);
		}

		/// <summary>
		/// Hero info's abilities tab shows, a tab each, the name and the line of the hero's three abilities as
		/// the data gives them.
		/// </summary>
		[Fact]
		public void HeroInfosAbilitiesTabShowsEachAbilitysNameAndLine()
		{
			// Loaded apart from the client, to know the texts the UI should show.
			var descriptions = new Descriptions();
			descriptions.SetDescriptionsData(UnitDescriptionConstants.HERO_DESCRIPTION_BLOB_PATH, File.ReadAllBytes(Asset(UnitDescriptionConstants.HERO_DESCRIPTION_BLOB_PATH)));
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(Client.CoreLoop.CoreLoopState.MainMenu);
				UiViews.Click(UnityEngine.Object.FindObjectOfType<Client.UI.GUIMainMenuScreenView>().GetButtonForType(Client.UI.MainMenuButtonType.Heroes));
				Client.UI.HeroRosterSlot hero = null;
				// Waits for any active roster slot; the first one found is the hero then opened.
				run.StepUntil(() => (hero = UnityEngine.Object.FindObjectsOfType<Client.UI.HeroRosterSlot>().FirstOrDefault(c => c.gameObject.activeInHierarchy)) != null);
				string name = UiViews.Field<TMPro.TextMeshProUGUI>(hero, "_lblHeroName").text;
				UiViews.Click(UiViews.Field<UISystem.UIButtonView>(hero, "_btnSelectHero"));
				GUIHeroInfoSummaryPanelView summary = null;
				run.StepUntil(() => (summary = UnityEngine.Object.FindObjectsOfType<GUIHeroInfoSummaryPanelView>().FirstOrDefault(v => v.gameObject.activeInHierarchy)) != null);
				// Waits until the summary has filled its ability title label.
				run.StepUntil(() => UiViews.Field<TMPro.TextMeshProUGUI>(summary, "_lblAbilitySectionTitle").text != null);

				// The description is matched by the display name the slot showed; slot 0 is
				// skipped, so tabs 0 to 2 show slots 1 to 3.
				var slots = ((AbilitySetData)descriptions.UnitDescriptions.Values.Single(d => d.DisplayName == name).Abilities).Slots;
				var tabs = UiViews.Field<TabPanelView>(summary, "_abilitiesPanel")._tabButtons;
				for (int i = 0; i < 3; i++)
				{
					UiViews.Click(tabs[i]);
					Assert.NotEmpty(slots[i + 1].OverviewHeader);
					Assert.NotEmpty(slots[i + 1].Overview);
					// After each tab click, the title and description labels must equal that
					// slot's header and overview.
					Assert.Equal(new[] { slots[i + 1].OverviewHeader, slots[i + 1].Overview },
						new[] { UiViews.Field<TMPro.TextMeshProUGUI>(summary, "_lblAbilitySectionTitle").text, UiViews.Field<TMPro.TextMeshProUGUI>(summary, "_lblAbilityDescription").text });
				}
			}
		}
	}
}
