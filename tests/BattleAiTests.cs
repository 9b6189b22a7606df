using System;
using System.Collections.Generic;
using System.Linq;
using Geom2d;
using Pathfinding;
using Shared;
using Shared.Battle;
using Xunit;

namespace Tests
{
	public class BattleAiTests : BattleHarness
	{
		protected class Probe : AiTrusted
		{
			public static Vector[] FindPath(NavMeshGraph graph, Vector from, Vector to)
			{
				Ai.Map map = new WorldMapBuilder(0.5f, graph).Build();
				var path = map.FindPath(new Ai.Vector2D(from.x, from.y), new Ai.Vector2D(to.x, to.y));
				return path == null ? null : Array.ConvertAll(path, p => new Vector(p.x, p.y));
			}

			/// <summary>One AI tick of a unit at <paramref name="at"/> patrolling a looped path of its one waypoint there.</summary>
			public static bool PatrolTick(IUnit unitImpl, Vector at)
			{
				Ai.Map map = new WorldMapBuilder(0.5f, new NavMeshGraph(new[] { Square(0, 0, 10) })).Build();
				var team = new Ai.Team(0, new Ai.Spawner[0]);
				var unit = new Ai.Unit("Creep", team, null, map, unitImpl, unitImpl.Id, Ai.UnitDesc.Captain, Ai.UnitType.Creep, null);
				var world = new Ai.World(true, new[] { team }, new Ai.Glyph[0], new[] { unit }, new[] { 0, 0, 1, 1, 1, 1, 1 });
				var self = new Ai.StateUnit(0);
				self.Position = new Ai.Vector2D(at.x, at.y);
				var state = new Ai.StateWorld(new Ai.StateTeem[0], new[] { self }, new bool[0], new Ai.IDispatch[0], new Ai.EventInterraction[0]);
				var strategy = new Ai.StrategyMoveByWayPoints(new Ai.StrategyMoveTo.DataSource(), new Ai.AiStrategyContext(world));
				strategy.SetWayPoints(new[] { self.Position }, true, 0);
				return strategy.Tick(new Ai.CommandQueue(1), 0, world, state, 50);
			}

			/// <summary>One tick of the AI's emulator of the first tower, holding the enemy's first tower, put beside it, as its target.</summary>
			public static bool TowerEmulatorShootsItsTowerTarget(IServerWorld iWorld)
			{
				var data = ((Resources)((Shared.Battle.Common.IWorld)iWorld).AiResources).GetData();
				var state = new Ai.PoolManager(1).Copy(data.state);
				var units = Enumerable.Range(0, data.world.GetUnitsCount()).ToList();
				int self = units.Single(i => data.world.GetUnit(i).tag == "Tower_1");
				int target = units.Single(i => data.world.GetUnit(i).tag == "Tower_2");
				var targetState = state.GetUnit(target);
				targetState.Position = state.GetUnit(self).Position;
				targetState.Visibility = byte.MaxValue;
				var commands = new Ai.CommandQueue(1);
				new Ai.StrategyTowerEmulator(self, target, 0).Tick(commands, data.world, state, 50);
				return !commands.IsEmpty();
			}

			/// <summary>The AI's model of Demolisher's charge by <paramref name="caster"/> along x, <paramref name="enemy"/> made untargetable just in front of it: whether it is left where it stood, unhurt.</summary>
			public static bool ChargeLeavesAnUntargetableHeroAlone(IServerWorld iWorld, IUnitImpl caster, IUnitImpl enemy)
			{
				var data = ((Resources)((Shared.Battle.Common.IWorld)iWorld).AiResources).GetData();
				var state = new Ai.PoolManager(1).Copy(data.state);
				int self = data.idMap[caster.Id];
				var enemyState = state.GetUnit(data.idMap[enemy.Id]);
				enemyState.Position = state.GetUnit(self).Position + new Ai.Vector2D(0.5f, 0);
				enemyState.Untargetable = true;
				var position = enemyState.Position;
				int health = enemyState.Helth;
				var charge = new Ai.DispatchDemolisher2(self, new Ai.Vector2D(1, 0), 0);
				while (charge.Tick(state, data.world, 50)) { }
				return enemyState.Position == position && enemyState.Helth == health;
			}
		}

		static ConvexPolygonNode Square(float x, float y, float size)
		{
			return new ConvexPolygonNode(new[] { new Vector(x, y), new Vector(x + size, y), new Vector(x + size, y + size), new Vector(x, y + size) }, -1, NodeType.Normal, -1);
		}

		[Fact]
		public void AiPathGoesAroundTheCorner()
		{
			// An L: bottom-left, bottom-right and top-right squares; the top-left one is a wall.
			var graph = new NavMeshGraph(new[] { Square(0, 0, 10), Square(10, 0, 10), Square(10, 10, 10) });
			var path = Probe.FindPath(graph, new Vector(2, 8), new Vector(18, 18));
			Assert.Equal(new[] { new Vector(2, 8), new Vector(10, 10), new Vector(18, 18) }, path);
		}

		static IUnitImpl[] Heroes(TrustedBattle battle)
		{
			var heroes = battle.World.UnitRepository.All.Where(u => u.ClassType.Matches(UnitClassType.Hero)).ToList();
			return new[] { heroes.Single(u => u.Role == battle.Role), heroes.Single(u => u.Role != battle.Role) };
		}

		static IEnumerable<IUnitImpl> Targets(TrustedBattle battle, IUnitImpl caster, int from = 0)
		{
			return battle.Player.Casts.Skip(from).Where(c => c.Key == caster.Id).Select(c => battle.World.FindUnit(c.Value.TargetAsEntity)).Distinct();
		}

		[Fact]
		public void AUnitStandingOnItsOnlyLoopedWaypointDoesNotHangTheAiTick()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var unit = Heroes(battle)[1];
			var tick = System.Threading.Tasks.Task.Run(() => Probe.PatrolTick(unit, new Vector(5, 5)));
			Assert.True(tick.Wait(10000), "the tick never ends");
		}

		[Fact]
		public void AiHeroWalksTheLaneAndGoesForItsEnemies()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var heroes = Heroes(battle);
			var playerSpawn = heroes[0].Position;
			var botSpawn = heroes[1].Position;

			battle.Run(DeltaTime.FromSeconds(25));
			// The bot's hero has walked the lane from its base past the middle, casting only at
			// the player's team on the way; the player's own hero waits for the player.
			Assert.InRange(heroes[1].Position.x, -25f, 0f);
			Assert.True(botSpawn.x > 40);
			var targets = Targets(battle, heroes[1]).ToList();
			Assert.NotEmpty(targets);
			Assert.All(targets.Where(t => t != heroes[1]), t => Assert.Equal(1, t.Role.TeamId));
			Assert.Equal(playerSpawn, heroes[0].Position);
		}

		[Fact]
		public void MinionsAndTowersGoForTheirEnemies()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Run(DeltaTime.FromSeconds(25));
			var minions = battle.World.UnitRepository.All.Where(u => u.ClassType.Matches(UnitClassType.Minion)).ToList();
			Assert.NotEmpty(minions);
			foreach (var minion in minions)
				Assert.All(Targets(battle, minion), t => Assert.NotEqual(minion.Role.TeamId, t.Role.TeamId));
			Assert.Contains(minions, m => Targets(battle, m).Any());
			// Their casts land: minions of both teams have been hurt or killed by now.
			foreach (int team in new[] { 1, 2 })
				Assert.Contains(minions, m => m.Role.TeamId == team && (!m.IsAlive || m.Health < m.MaxHealth));
			// The first tower of the player's team shoots at the bot's hero come into its range.
			var tower = battle.World.UnitRepository.All.Single(u => u.Tag == "Tower_1");
			Assert.Contains(Heroes(battle)[1], Targets(battle, tower));
		}

		[Fact]
		public void TauntMakesTheAiHeroGoForTheTaunterWhileItLasts()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Run(DeltaTime.FromSeconds(21));
			int from = battle.Player.Casts.Count;
			battle.Run(DeltaTime.FromSeconds(1));
			var bot = Heroes(battle)[1];
			var taunter = battle.World.UnitRepository.All.Where(u => u.ClassType.Matches(UnitClassType.Minion) && u.Role.TeamId == 1 && u.IsAlive)
				.OrderByDescending(u => u.Position.x).First();
			Assert.DoesNotContain(taunter, Targets(battle, bot, from));

			// The impact a taunt status applies hands the hero to a strategy led by the taunter.
			from = battle.Player.Casts.Count;
			float distance = Vector.Distance(bot.Position, taunter.Position);
			var impact = bot.LogicSet.TryApplyImpact(BehaviourImpact.Construct(ImpactType.Taunt, taunter.Id, bot, new TauntStrategy(bot.Role, taunter), 0));
			battle.Run(DeltaTime.FromSeconds(3));
			Assert.True(Vector.Distance(bot.Position, taunter.Position) < distance - 5);
			Assert.Equal(new[] { taunter }, Targets(battle, bot, from));

			// When it ends, the hero's own AI picks its targets again.
			from = battle.Player.Casts.Count;
			bot.LogicSet.RemoveImpact(impact);
			battle.Run(DeltaTime.FromSeconds(3));
			Assert.Contains(Targets(battle, bot, from), t => t != taunter);
		}

		[Fact]
		public void TowerEmulatorShootsATargetThatIsNoHero()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			Assert.True(Probe.TowerEmulatorShootsItsTowerTarget(battle.World));
		}

		[Fact]
		public void AiChargeModelPassesAnUntargetableHeroBy()
		{
			var battle = Battle(Shared.Meta.BattleType.PVP, 1, 2);
			battle.Tick(Step);
			var heroes = Heroes(battle);
			Assert.True(Probe.ChargeLeavesAnUntargetableHeroAlone(battle.World, heroes[0], heroes[1]));
		}
	}
}
