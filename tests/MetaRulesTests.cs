/*
 * Checks the shared meta rules with no client running: resource arithmetic and its sign tests, a
 * box's round trip through the protocol serializer, purchase request validation, reading rewards
 * from nested XML folders, and turning battle statistics into per-player results. xUnit creates a
 * new instance for each test, so the constructor registers the proto models before every test. The
 * two battle tests share the Summary helper and the static Topology, whose teams match the
 * summary's roles.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Shared;
using Shared.Battle;
using Common.MetaGame;
using Shared.Meta;
using Shared.Protocol;
using Xunit;
using static Shared.Meta.Purchases;

namespace Tests
{
	public class MetaRulesTests
	{
		public MetaRulesTests()
		{
			Shared.Battle.Common.RegistrateProtoModels();
		}

		[Fact]
		public void PlayerResourcesAreZeroPositiveOrNegativeAndScale()
		{
			// Scaling multiplies each of the four values: 3 * (1, 10, 0, 2) gives (3, 30, 0, 6),
			// read as gems, coins, uncom and rare; a zero value still leaves the whole positive.
			var resources = 3 * new PlayerResources(1, 10, 0, 2);

			Assert.Equal(new[] { 3, 30, 0, 6 }, new[] { resources.GemsValue, resources.CoinsValue, resources.UncomValue, resources.RareValue });
			Assert.True(resources.IsPositive());
			Assert.False(resources.IsNegative());

			// One value above zero and one below: the test expects the whole to count as negative
			// and not as positive.
			var mixed = new PlayerResources(1, -1, 0, 0);
			Assert.False(mixed.IsPositive());
			Assert.True(mixed.IsNegative());

			// Once zeroed, the resources are neither positive nor negative.
			mixed.SetZero();
			Assert.True(mixed.IsZero());
			Assert.False(mixed.IsPositive());
			Assert.False(mixed.IsNegative());
		}

		[Fact]
		public void BoxesWithTheirItemAndPricesTravelToTheClient()
		{
			// The hero id is stored as a Long param and read back below as an int.
			var hero = new Item(5, Item.Type.PurchaseHero, new[] { new ItemParam { Name = PurchaseHeroItemDescription.HERO_ID, ParamType = ItemParam.Type.Long, LongValue = 42 } });
			var box = new Box(7, "Hero", "A hero", "hero.png", hero, new[] { new Price(1, 0, 500, 0, 0), new Price(2, 20, 0, 0, 0) });
			var request = new MetaMessageResponse(new AllBoxes(new[] { box }), MetaCommand.PURCHASES, 1, Error.NoError);

			// Serializes to bytes and parses back, so every asserted field must survive the wire
			// format.
			var read = ProtocolSerializer.fromArray<MetaMessageResponse>(ProtocolSerializer.toArray(ref request));

			var readBox = Assert.Single(((AllBoxes)read.Data).Boxes);
			Assert.Equal(7, readBox.Id);
			Assert.Equal(Item.Type.PurchaseHero, readBox.Item.ItemType);
			Assert.Equal(42, readBox.Item.ParamAs<int>(PurchaseHeroItemDescription.HERO_ID));
			// A param the item does not carry reads as 0.
			Assert.Equal(0, readBox.Item.ParamAs<int>(PurchaseRuneItemDescription.RUNE_ID));
			Assert.Equal(new long[] { 1, 2 }, Array.ConvertAll(readBox.Prices, p => p.Id));
			Assert.Equal(500, readBox.Prices[0].CoinsValue);
			Assert.Equal(20, readBox.Prices[1].GemsValue);
		}

		[Fact]
		public void PurchaseRequestNeedsABox()
		{
			Assert.True(new PlayerPurchaseRequest(7, 1).Validate());
			// A box id of 0 fails validation.
			Assert.False(new PlayerPurchaseRequest(0, 1).Validate());
		}

		/// <summary>
		/// PvP defaults give 100 coins, 10 account experience and 5 gems on a win; the 3x3 topology
		/// adds 50 experience for hero 3 and box 7; Facebook registration gives 2 rare.
		/// </summary>
		const string RewardsXml = @"<folder name=""Rewards"">
  <folder name=""PvP"">
    <folder name=""BaseReward"">
      <folder name=""Resources""><int name=""Coins"" value=""100""/></folder>
      <int name=""AccountExperience"" value=""10""/>
    </folder>
    <folder name=""WinReward""><folder name=""Resources""><int name=""Gems"" value=""5""/></folder></folder>
    <folder name=""3x3"">
      <folder name=""BaseReward"">
        <folder name=""HeroExperience""><int name=""3"" value=""50""/></folder>
        <int name=""PurchaseBoxId"" value=""7""/>
      </folder>
    </folder>
  </folder>
  <folder name=""Registration""><folder name=""Facebook""><folder name=""Resources""><int name=""Rare"" value=""2""/></folder></folder></folder>
</folder>";

		[Fact]
		public void RewardsOfATopologyTakeWhatTheyLackFromThePvPDefaults()
		{
			var rewards = new Rewards.XmlReader(XDocument.Parse(RewardsXml)).Read();

			// 3x3 has no Resources folder, so its 100 coins come from the PvP BaseReward; the test
			// expects its account experience as 0.
			var battle = rewards.Pvp.Topology_3x3.BaseReward;
			Assert.Equal(100, battle.Resources.CoinsValue);
			var experience = Assert.Single(battle.Experiences);
			Assert.Equal((short)3, experience.Id);
			Assert.Equal(50, experience.Value);
			Assert.Equal(0, battle.AccountExperience.Value);
			Assert.Equal(7, battle.PurchaseBoxId);
			// WinReward is set only at the PvP level, yet it is read through the 3x3 topology.
			Assert.Equal(5, rewards.Pvp.Topology_3x3.WinReward.Resources.GemsValue);
			// A topology or section absent from the XML stays null.
			Assert.Null(rewards.Pvp.Topology_1x1);
			Assert.Null(rewards.Pve);
			Assert.Equal(2, rewards.Registration.Facebook.RareValue);
		}

		[Fact]
		public void RewardsWithAValueThatDoesNotParseAreNotRead()
		{
			// A single int that fails to parse makes Read return null for the whole document.
			var xml = RewardsXml.Replace(@"value=""100""", @"value=""a hundred""");

			Assert.Null(new Rewards.XmlReader(XDocument.Parse(xml)).Read());
		}

		/// <summary>
		/// Team 1 slot 0 is active with 2 hero frags and hero 3; team 2 slot 0 is active; team 2
		/// slot 1 is never set active.
		/// </summary>
		static Shared.Battle.Common.StatisticsSummary Summary(int winnerTeamId)
		{
			var summary = new Shared.Battle.Common.StatisticsSummary();
			var winner = summary.ConstructHeroStatictics(new BattleTopology.PlayerRole(1, 0), ID<IEntity>.DeserializeFrom(11), 3, 0, "A", 0, null, null);
			winner.IsActive = true;
			winner.FragsHero = 2;
			summary.ConstructHeroStatictics(new BattleTopology.PlayerRole(2, 0), ID<IEntity>.DeserializeFrom(12), 4, 0, "B", 0, null, null).IsActive = true;
			summary.ConstructHeroStatictics(new BattleTopology.PlayerRole(2, 1), ID<IEntity>.DeserializeFrom(13), 5, 0, "C", 0, null, null);
			summary.FinishBattle(winnerTeamId);
			return summary;
		}

		/// <summary>
		/// Team 0 is the environment, team 1 is client 101, and team 2 is clients 102 and 103, in
		/// the slot order of the roles in Summary.
		/// </summary>
		static readonly BattleTopology Topology = new BattleTopology(new List<IDLong<IClient>[]> {
			new[] { BattleTopology.ENVIRONMENT_ID },
			new[] { IDLong<IClient>.DeserializeFrom(101) },
			new[] { IDLong<IClient>.DeserializeFrom(102), IDLong<IClient>.DeserializeFrom(103) } });

		[Fact]
		public void BattleStatisticsGiveTheWinnersTheLosersAndWhoLeft()
		{
			var result = BattleStatisticsParser.PrepareBattleResult(77, BattleType.SyncPVP, Topology, Summary(1), 600);

			Assert.Equal(77, result.BattleId);
			Assert.Equal(1, result.WinnerTeamId);
			var players = result.PlayerResults;
			Assert.Equal(new long[] { 101, 102, 103 }, Array.ConvertAll(players, p => p.PlayerId));
			// 101 is on the winning team; 102 is active on the losing team and gets Defeat; 103
			// was never active and gets Leave.
			Assert.Equal(new[] { BattleResultType.Win, BattleResultType.Defeat, BattleResultType.Leave }, Array.ConvertAll(players, p => p.ResultType));
			Assert.Equal(2, players[0].FragsHero);
			Assert.Equal((short)3, players[0].HeroDescriptionId);
		}

		[Fact]
		public void BattleStatisticsWithoutAWinnerAreUnknownForEveryone()
		{
			// Winner team 0 is the environment team, so no player team won.
			var result = BattleStatisticsParser.PrepareBattleResult(78, BattleType.SyncPVP, Topology, Summary(0), 600);

			Assert.All(result.PlayerResults, p => Assert.Equal(BattleResultType.Unknown, p.ResultType));
		}
	}
}
