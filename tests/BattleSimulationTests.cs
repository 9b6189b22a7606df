using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Geom2d;
using Shared;
using Shared.Battle;
using Xunit;
using TimeSpan = Shared.TimeSpan;

namespace Tests
{
	/// <summary>
	/// Battles of the shipped missions, built as the client's Mixed.AsyncBattle builds them: the
	/// trusted logic over one SharedData and Predictor, linked to the player by an in-process
	/// transport. The player's side is the program's own server-side stand-in for the untrusted
	/// logic (UntrustedLogicRemote), which here sends the commands a test gives it.
	/// </summary>
	public class BattleHarness : Trusted
	{
		public static readonly IDLong<IClient> PlayerId = IDLong<IClient>.DeserializeFrom(7);
		public static readonly DeltaTime Step = DeltaTime.FromMiliseconds(50);

		class BlobProvider : BlobDataProvider
		{
			public BlobProvider(byte[] data) { Init(data); }
		}

		/// <summary>As the client's VoidTransport: the player is the one client, sharing the battle's data.</summary>
		class Transport : ITrustedSideTransport
		{
			readonly BattleTopology.PlayerRole mRole;
			Action<BattleTopology.PlayerRole> mOnConnect = delegate { };
			public Transport(BattleTopology.PlayerRole role) { mRole = role; }
			public event Action<BattleTopology.PlayerRole> OnConnect { add { mOnConnect += value; } remove { mOnConnect -= value; } }
			public event Action<BattleTopology.PlayerRole> OnDisconnect { add { } remove { } }
			public bool IsSharedTransport { get { return true; } }
			public IEnumerable<IClientInfo> EnumerateClientInfo(IWorld provider) { yield break; }
			public IEnumerable<BattleTopology.PlayerRole> EnumerateClients() { yield return mRole; }
			public void SendTickData() { }
			public readonly List<bool> CastResults = new List<bool>();
			public readonly List<Shared.Battle.Blueprints.CheatResponce.CHEAT_EXECUTION_STATUS> CheatResults = new List<Shared.Battle.Blueprints.CheatResponce.CHEAT_EXECUTION_STATUS>();
			public readonly List<ID<IEntity>> TowerPings = new List<ID<IEntity>>();
			public void SendEvent(BattleTopology.PlayerRole receiver, LogicMessage msg) { if (receiver == mRole) BroadcastEvent(msg); }
			public void BroadcastEvent(LogicMessage msg)
			{
				// Messages come from pools: what is tested is read as they are sent.
				var cast = msg as Shared.Battle.Blueprints.TryCastResult;
				if (cast != null)
					CastResults.Add(cast.Succeed);
				var cheat = msg as Shared.Battle.Blueprints.CheatResponce;
				if (cheat != null)
					CheatResults.Add(cheat.Status);
				var towerPing = msg as Shared.Battle.Blueprints.TowerPing;
				if (towerPing != null)
					TowerPings.Add(towerPing.Target);
			}
			public void Close() { }
			public TImplementation QueryImplementator<TImplementation>() where TImplementation : class { return this as TImplementation; }
			public void FakeConnect() { mOnConnect(mRole); }
		}

		/// <summary>
		/// The player's side: pushes the commands given to it in the tick's span, and keeps every
		/// command the tick carries to the trusted side (its own and the AI's).
		/// </summary>
		protected class PlayerSide : UntrustedLogicRemote
		{
			readonly Predictor mCommands;
			readonly List<Func<TimeSpan, ICommand>> mPending = new List<Func<TimeSpan, ICommand>>();
			public readonly List<KeyValuePair<Command.CommandType, ID<IEntity>>> Sent = new List<KeyValuePair<Command.CommandType, ID<IEntity>>>();
			public readonly List<KeyValuePair<ID<IEntity>, UniversalTarget>> Casts = new List<KeyValuePair<ID<IEntity>, UniversalTarget>>();
			public Func<TimeSpan> Tick;

			public PlayerSide(Predictor commands) { mCommands = commands; }

			public void Move(ID<IEntity> unit, Vector delta)
			{
				mPending.Add(span => new UntrustedSideCommands.MoveTo(unit, span, delta));
			}

			public void Cast(ID<IEntity> caster, IAbilitySlotInfo slot, ID<IEntity> target)
			{
				Cast(caster, slot, UniversalTarget.CreateEntity(target));
			}

			public void Cast(ID<IEntity> caster, IAbilitySlotInfo slot, UniversalTarget target)
			{
				mPending.Add(span => new UntrustedSideCommands.TryCastAbility(caster, span.Start, slot.SlotType, slot.SlotTypeId, target, slot.AbilityId));
			}

			public void Cheat(ID<IEntity> caster, BattleTopology.PlayerRole role, string line)
			{
				mPending.Add(span => new UntrustedSideCommands.Cheat(caster, span.Start, role, caster, line, 1));
			}

			public override void ProcessStrategies()
			{
				foreach (var command in mPending)
					((ICommandSet)mCommands).Push(command(Tick()));
				mPending.Clear();
			}

			public override void SendCommands()
			{
				foreach (var command in ((ICommandQueueReader)mCommands).ShowAll())
				{
					Sent.Add(new KeyValuePair<Command.CommandType, ID<IEntity>>(command.Type, command.Target));
					var cast = command.GetCore<TryCastAbilityCommand>();
					if (cast != null)
						Casts.Add(new KeyValuePair<ID<IEntity>, UniversalTarget>(cast.Caster, cast.AbilityTarget));
				}
			}
		}

		protected class TrustedBattle : AnyBattle
		{
			public readonly BattleTopology.PlayerRole Role;
			public readonly PlayerSide Player;
			public readonly List<bool> CastResults;
			public readonly List<Shared.Battle.Blueprints.CheatResponce.CHEAT_EXECUTION_STATUS> CheatResults;
			public readonly List<ID<IEntity>> TowerPings;

			public TrustedBattle(IBattleScript battleScript, BattleTopology.PlayerRole role, MapData mapData, Descriptions descriptions,
				IEnumerable<AiTemplateDescData> templates, PlayerDataSet players, SummonersPowerDescriptions summonersPower)
			{
				Role = role;
				var transport = new Transport(role);
				CastResults = transport.CastResults;
				CheatResults = transport.CheatResults;
				TowerPings = transport.TowerPings;
				var commandSet = new SizelessCommandSet();
				commandSet.Init(new IDSourceImpl<ICommand>());
				var predictor = new Predictor(commandSet);
				mSharedData = new SharedData(battleScript.Topology, mapData, predictor);
				// The world's Random is seeded from the clock (crits, spawn picks, wandering): a
				// fixed seed makes every run of a test the same battle.
				mSharedData.mRandom = new Random(1);
				mTrustedLogic = ConstructTrustedLogic(battleScript, mSharedData, transport, mapData, descriptions, true,
					BattleMonitor.Manager.AssumeServerRole(), templates, players, summonersPower, null);
				Player = new PlayerSide(predictor) { Tick = () => mSharedData.mTickTime };
				mUntrustedLogic = Player;
				SetWorld(mTrustedLogic.World);
				transport.FakeConnect();
			}

			public IServerWorld World { get { return (IServerWorld)mWorld; } }
			public int Winner { get { return mSharedData.mStatSummary.WinnerTeamId; } }

			public void Run(DeltaTime time)
			{
				for (int ms = 0; ms < time.MilliSeconds && !IsFinished; ms += Step.MilliSeconds)
					Tick(Step);
			}

			protected override void OnProfiled(string canonicalName, double dTime) { }
		}

		static string Asset(string path)
		{
			return Path.Combine(Path.GetDirectoryName(UnityEngine.Application.dataPath), path);
		}

		/// <summary>
		/// A battle of the mission with the player's hero, loaded as the client's AsyncBattleNest
		/// loads it; in PvP the async opponent brings a bot hero.
		/// </summary>
		protected static TrustedBattle Battle(Shared.Meta.BattleType type, short playerHero, short botHero, short summonersPower = 1, PveListener pve = null)
		{
			var missions = MissionsData.CreateFromBytes(File.ReadAllBytes(Asset(MissionsData.PathToMissionsData)));
			bool pvp = type == Shared.Meta.BattleType.PVP;
			var mission = pvp ? missions.GetMissionInfoByArenaID(1) : missions.GetAllMissionsByBattleType(type).Single();
			const string blobs = "Assets/LogicResources/Runtime/Logic/Blobs/";
			SetResorcesBlobData(File.ReadAllBytes(Asset(blobs + RESOURCES_BLOB_NAME)));
			SetAlgorythmsBlobData(new BlobProvider(File.ReadAllBytes(Asset(blobs + ALGORITHMS_BLOB_NAME))));
			var descriptions = new Descriptions();
			descriptions.SetDescriptionsData(UnitDescriptionConstants.HERO_DESCRIPTION_BLOB_PATH, File.ReadAllBytes(Asset(UnitDescriptionConstants.HERO_DESCRIPTION_BLOB_PATH)));
			descriptions.SetDescriptionsData(mission.PathToUnitDescription, File.ReadAllBytes(Asset(mission.PathToUnitDescription)));
			var map = MapData.CreateFromXDoc(XDocument.Load(Asset(mission.PathToMapData)));
			var powers = SummonersPowerDescriptions.Create(File.ReadAllBytes(Asset(SummonersPowerConstants.SUMMONERS_POWER_BLOB_PATH)));
			var templates = AiTemplateDescData.CreateFromXDoc(XDocument.Load(Asset(AiTemplateDescData.RESOURCES_PATH + "/AiTemplates.xml")));

			var topology = pvp ? BattleTopology.AsyncPVPTopology(PlayerId) : BattleTopology.AsyncPVETopology(PlayerId);
			var role = topology.GetPlayerRole(PlayerId);
			var players = new PlayerDataSet();
			players.Add(role, new PlayerData(1, 1, playerHero, 0, null, "Player", summonersPower, AiConfiguration.PracticePlayerConfig(), 0, "", "", 0, 0, 0, 0));
			if (pvp)
				players.Add(topology.GetPlayerRole(BattleTopology.ASYNC_OPPONENT_ID), new PlayerData(1, 1, botHero, 0, null, "Bot", 1, AiConfiguration.PracticeBotsConfig(), 0, "", "", 0, 0, 0, 0));
			var script = pvp ? ConstructBasicBattleScript(topology) : ConstructPVEBattleScript(topology, pve ?? new PveListener());
			return new TrustedBattle(script, role, map, descriptions, templates, players, powers);
		}

		/// <summary>As the client's PVEExtension: the scenario's events as it sends them, and its script for the player's commands.</summary>
		protected class PveListener : IPVEBattleScriptExtension
		{
			public IPVEBattleScript Script;
			public readonly List<PVEBattleScriptEvent> Events = new List<PVEBattleScriptEvent>();
			public void Init(IPVEBattleScript pveBattleScript) { Script = pveBattleScript; }
			public void Send(PVEBattleScriptEvent evt) { Events.Add(evt); }
		}

		protected static IUnitImpl Unit(TrustedBattle battle, Func<IUnitImpl, bool> match)
		{
			return battle.World.UnitRepository.All.Single(u => match(u));
		}

	}

	public class BattleSimulationTests : BattleHarness
	{
		[Fact]
		public void AsyncPvpBattleRunsTickByTickToItsEnd()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var hero = Unit(battle, u => u.Role == battle.Role && u.ClassType.Matches(UnitClassType.Hero));
			var spawn = hero.Position;
			Assert.True(hero.ClassType.Matches(UnitClassType.Hero));
			Assert.Single(battle.World.UnitRepository.All, u => u.ClassType.Matches(UnitClassType.Hero) && u.Role != battle.Role);

			// Ordered to move along x, 0.2 a tick: 20 ticks take it 4 further.
			for (int i = 0; i < 20; i++)
			{
				battle.Player.Move(hero.Id, new Vector(0.2f, 0));
				battle.Tick(Step);
			}
			Assert.Equal(spawn.x + 4, hero.Position.x, 3);

			// Minions of both teams come out of their spawn points.
			battle.Run(DeltaTime.FromSeconds(10));
			foreach (int team in new[] { 1, 2 })
				Assert.Contains(battle.World.UnitRepository.All, u => u.ClassType.Matches(UnitClassType.Minion) && u.Role.TeamId == team);

			// Walked up to the nearest enemy, the hero strikes it with its attack: the enemy loses
			// health. Struck again at once, the attack is still cooling down: refused.
			var attack = hero.AbilitySet.GetSlotInfo(AbilitySlotType.Active, 0);
			var enemy = battle.World.UnitRepository.All.Where(u => u.IsAlive && battle.World.Topology.IsEnemy(hero.Role, u.Role))
				.OrderBy(u => Vector.Distance(u.Position, hero.Position)).First();
			for (int i = 0; i < 400 && Vector.Distance(enemy.Position, hero.Position) > attack.TargetSelector.GeomData.AttackRange; i++)
			{
				var way = enemy.Position - hero.Position;
				battle.Player.Move(hero.Id, way.Normalized() * Math.Min(way.Magnitude(), hero.Speed * Step.Seconds));
				battle.Tick(Step);
			}
			int health = enemy.Health;
			battle.Player.Cast(hero.Id, attack, enemy.Id);
			battle.Tick(Step);
			Assert.False(attack.CanCast(battle.World.TickEnd));
			battle.Player.Cast(hero.Id, attack, enemy.Id);
			battle.Run(DeltaTime.FromSeconds(1));
			Assert.Equal(new[] { true, false }, battle.CastResults);
			Assert.True(enemy.Health < health);

			// Killed, the hero lies as a corpse, then comes back alive at its spawn point.
			battle.Player.Cheat(hero.Id, battle.Role, "/cmd killentity self");
			battle.Tick(Step);
			battle.Tick(Step);
			Assert.False(hero.IsAlive);
			Assert.True(hero.ClassType.Matches(UnitClassType.Corpse));
			battle.Run(DeltaTime.FromSeconds(30));
			Assert.True(hero.IsAlive);
			Assert.Same(hero, battle.World.FindUnit(hero.Id));
			Assert.Equal(spawn, hero.Position);

			// The player's console destroys the enemy's base: the map's end trigger finishes the
			// battle a few seconds later, the player's team won.
			var enemyBase = Unit(battle, u => u.Tag == "Base_2");
			battle.Player.Cheat(hero.Id, battle.Role, "/cmd finishbattle self");
			battle.Run(DeltaTime.FromSeconds(4));
			Assert.False(enemyBase.IsAlive);
			Assert.False(battle.IsFinished);
			battle.Run(DeltaTime.FromSeconds(1));
			Assert.True(battle.IsFinished);
			Assert.Equal(battle.Role.TeamId, battle.Winner);
		}

		/// <summary>The in-game settings' ForceDefeat: the caller's own base falls and the other team wins.</summary>
		[Fact]
		public void FinishBattleEnemyCheatEndsTheBattleInTheCallersDefeat()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var hero = Unit(battle, u => u.Role == battle.Role && u.ClassType.Matches(UnitClassType.Hero));
			var ownBase = Unit(battle, u => u.Tag == "Base_" + battle.Role.TeamId);
			battle.Player.Cheat(hero.Id, battle.Role, "/cmd finishbattle enemy");
			battle.Run(DeltaTime.FromSeconds(5));
			Assert.False(ownBase.IsAlive);
			Assert.True(battle.IsFinished);
			Assert.Equal(3 - battle.Role.TeamId, battle.Winner);
		}

		[Fact]
		public void PveMissionRunsItsScenarioToItsEnd()
		{
			var pve = new PveListener();
			var battle = Battle(Shared.Meta.BattleType.PvE, 1, 0, pve: pve);
			battle.Tick(Step);
			// The side quest is announced at the start.
			var quest = Assert.IsType<PVEBattleScriptEvents.QuestInfo>(Assert.Single(pve.Events));
			Assert.Equal(new object[] { 1, PVEQuestState.InProgress, "Slay creeps with your hero", 0, 3 }, new object[] { quest.ID, quest.State, quest.ProgressInfo, quest.CurrValue, quest.MaxValue });
			// A second in, the dialogue opens; the player reads it and closes it.
			battle.Run(DeltaTime.FromSeconds(1.5));
			var dialog = Assert.IsType<PVEBattleScriptEvents.ShowDialog>(pve.Events.Last()).Dialog;
			Assert.Equal("Intro", dialog.ID);
			Assert.Equal(new[] { "They are coming. Hold the line for a minute.", "Let them come." }, dialog.Items.Select(i => i.Text));
			Assert.True(dialog.Items[1].ControlledUnit);
			pve.Script.SendCommand(new PVEBattleScriptCommands.CloseDialog(dialog.ID));
			// The hero goes for the enemy's creeps with his attack: the first he slays, the quest counts.
			var hero = Unit(battle, u => u.Role == battle.Role && u.ClassType.Matches(UnitClassType.Hero));
			var attack = hero.AbilitySet.GetSlotInfo(AbilitySlotType.Active, 0);
			for (int i = 0; i < 1000 && pve.Events.Last() is PVEBattleScriptEvents.ShowDialog; i++)
			{
				var creep = battle.World.UnitRepository.All.Where(u => u.IsAlive && u.Tag == "Creep" && u.Role.TeamId == 2)
					.OrderBy(u => Vector.Distance(u.Position, hero.Position)).FirstOrDefault();
				var way = creep == null ? Vector.Zero : creep.Position - hero.Position;
				if (way.Magnitude() > attack.TargetSelector.GeomData.AttackRange)
					battle.Player.Move(hero.Id, way.Normalized() * Math.Min(way.Magnitude(), hero.Speed * Step.Seconds));
				else if (creep != null && attack.CanCast(battle.World.TickEnd))
					battle.Player.Cast(hero.Id, attack, creep.Id);
				battle.Tick(Step);
			}
			quest = Assert.IsType<PVEBattleScriptEvents.QuestInfo>(pve.Events.Last());
			Assert.Equal(new object[] { PVEQuestState.InProgress, 1 }, new object[] { quest.State, quest.CurrValue });
			while (battle.World.TickEnd.Seconds < 59)
				battle.Tick(Step);
			Assert.False(battle.IsFinished);
			// The mission's timer trigger fires at 60 s: its actions log and end the battle, won.
			battle.Run(DeltaTime.FromSeconds(2));
			Assert.True(battle.IsFinished);
			Assert.Equal(1, battle.Winner);
		}

		[Fact]
		public void TeamProgressIsThePercentOfTheMaximumTeamExperienceAndGrowsTheTeamsTower()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var hero = Unit(battle, u => u.Role == battle.Role && u.ClassType.Matches(UnitClassType.Hero));
			var tower = Unit(battle, u => u.Tag == "Tower_" + battle.Role.TeamId);
			int maxHealth = tower.MaxHealth;
			// Without its value the command is refused.
			battle.Player.Cheat(hero.Id, battle.Role, "/cmd progress self");
			battle.Run(DeltaTime.FromSeconds(1));
			Assert.Equal(new[] { Shared.Battle.Blueprints.CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_FAILED }, battle.CheatResults);
			// Half the maximum team experience is the start of a level: the team's progress is 50,
			// not the 0 percent done of that level, and its tower grows by it.
			battle.Player.Cheat(hero.Id, battle.Role, "/cmd progress self 50");
			battle.Run(DeltaTime.FromSeconds(1));
			Assert.Equal(50, ((Shared.Battle.Common.IWorld)battle.World).StatSummary.GetSummaryTeam(battle.Role.TeamId).TeamProgress);
			Assert.Equal(Shared.Battle.Blueprints.CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_OK, battle.CheatResults.Last());
			Assert.True(tower.MaxHealth > maxHealth);
		}

		[Fact]
		public void FearedUnitFleesItsSourceWhileTheStatusLasts()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			// The player's hero waits at his spawn point, feared by his team's base behind him.
			var hero = Unit(battle, u => u.Role == battle.Role && u.ClassType.Matches(UnitClassType.Hero));
			var source = Unit(battle, u => u.Tag == "Base_" + battle.Role.TeamId);
			var impact = hero.LogicSet.TryApplyImpact(BehaviourImpact.Construct(ImpactType.Fear, source.Id, hero, new FearStrategy(hero.Role, source), 0));
			// He runs away from it at his full speed.
			float distance = Vector.Distance(hero.Position, source.Position);
			battle.Run(DeltaTime.FromSeconds(1));
			Assert.InRange(Vector.Distance(hero.Position, source.Position) - distance, hero.Speed * 0.9f, hero.Speed * 1.1f);
			// When it ends, he stands where the fear took him.
			hero.LogicSet.RemoveImpact(impact);
			var position = hero.Position;
			battle.Run(DeltaTime.FromSeconds(1));
			Assert.Equal(position, hero.Position);
		}

		[Fact]
		public void FlashBlinksTheHeroItsRangeAlongTheDirectionItIsCast()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2, summonersPower: 2);
			battle.Tick(Step);
			var hero = Unit(battle, u => u.Role == battle.Role && u.ClassType.Matches(UnitClassType.Hero));
			var spawn = hero.Position;
			var flash = hero.AbilitySet.GetSlotInfo(AbilitySlotType.SummonersPower, 0);
			battle.Player.Cast(hero.Id, flash, UniversalTarget.CreateEntityDirection(hero.Id, new Vector(1, 0)));
			battle.Run(DeltaTime.FromSeconds(1));
			Assert.Equal(new[] { true }, battle.CastResults);
			Assert.Equal(spawn.x + 6, hero.Position.x, 2);
			Assert.Equal(spawn.y, hero.Position.y, 2);
		}

		[Fact]
		public void MoveForAUnitThatCannotMoveItselfIsRefused()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var tower = Unit(battle, u => u.Tag == "Tower_2");
			var position = tower.Position;
			for (int i = 0; i < 10; i++)
			{
				battle.Player.Move(tower.Id, new Vector(-0.2f, 0));
				battle.Tick(Step);
			}
			Assert.Equal(position, tower.Position);
		}

		[Fact]
		public void FlatCooldownCutLargerThanWhatIsLeftMakesTheSlotReady()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2, summonersPower: 2);
			battle.Tick(Step);
			var hero = Unit(battle, u => u.Role == battle.Role && u.ClassType.Matches(UnitClassType.Hero));
			var flash = hero.AbilitySet.GetSlotInfo(AbilitySlotType.SummonersPower, 0);
			battle.Player.Cast(hero.Id, flash, UniversalTarget.CreateEntityDirection(hero.Id, new Vector(1, 0)));
			battle.Run(DeltaTime.FromSeconds(1));
			Assert.False(flash.CanCast(battle.World.TickStart));
			hero.TrustedAbilitySet.ReduceCooldown(AbilitySlotType.SummonersPower, new System.Collections.ObjectModel.ReadOnlyCollection<int>(new[] { flash.SlotTypeId }), 1000, false);
			Assert.True(flash.CanCast(battle.World.TickStart));
		}

		[Fact]
		public void StunRejectedByAnImmunityLeavesTheDashItWouldHaveEnded()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var hero = Unit(battle, u => u.Role == battle.Role && u.ClassType.Matches(UnitClassType.Hero));
			var now = battle.World.TickEnd;
			// A dashing hero, immune to stuns, is hit by a stun: a stun would end the dash, but it is rejected.
			var dash = hero.LogicSet.TryApplyImpact(TotalRestrictionImpact.Construct(ImpactType.DashPushPull, hero.Id, hero, now, DeltaTime.FromSeconds(1), 0, true));
			hero.LogicSet.TryApplyImpact(ImmunityImpact.Construct(hero.Id, hero, new[] { (int)ImpactType.Stun }, false));
			var stun = hero.LogicSet.TryApplyImpact(TotalRestrictionImpact.Construct(ImpactType.Stun, hero.Id, hero, now, DeltaTime.FromSeconds(1), 4, false));
			Assert.False(stun.IsValid);
			Assert.True(hero.LogicSet.RemoveImpact(dash));
		}

		[Fact]
		public void TowerUnderAttackIsPingedAgainOnceItsCooldownHasPassed()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var tower = Unit(battle, u => u.Tag == "Tower_" + battle.Role.TeamId);
			// The enemy's minions reach the team's tower in its first quarter minute and keep
			// striking it: pinged then, it is pinged again 20 s on.
			battle.Run(DeltaTime.FromSeconds(40));
			Assert.Equal(new[] { tower.Id, tower.Id }, battle.TowerPings);
		}

		[Fact]
		public void CheatsNamingNoTargetAreRefused()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var hero = Unit(battle, u => u.Role == battle.Role && u.ClassType.Matches(UnitClassType.Hero));
			foreach (var line in new[] { "/cmd killentity", "/cmd respawn", "/cmd finishbattle" })
				battle.Player.Cheat(hero.Id, battle.Role, line);
			battle.Run(DeltaTime.FromSeconds(1));
			Assert.Equal(Enumerable.Repeat(Shared.Battle.Blueprints.CheatResponce.CHEAT_EXECUTION_STATUS.STATUS_FAILED, 3), battle.CheatResults);
			Assert.True(hero.IsAlive);
		}

		[Fact]
		public void HeroImmuneToBlindsStillTakesAShield()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var hero = Unit(battle, u => u.Role == battle.Role && u.ClassType.Matches(UnitClassType.Hero));
			hero.LogicSet.TryApplyImpact(ImmunityImpact.Construct(hero.Id, hero, new[] { (int)ImpactType.Blind }, false));
			hero.LogicSet.TryApplyImpact(ShieldImpact.Construct(hero.Id, hero, 100));
			Assert.Equal(100, hero.TrustedUnitDefense.Shield);
		}
	}
}
