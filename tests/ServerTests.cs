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
using Network;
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
			// The client's bundles manager some tests load keeps what it loaded: the next test gets a new one.
			typeof(AssetBundles.AssetBundlesManager).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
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
		/// Keeps what a meta network's global handler of a command is given.
		/// </summary>
		class Kept : AbstractHandler
		{
			public readonly List<MetaMessageResponse> Messages = new List<MetaMessageResponse>();

			public Kept(MetaNetwork net) : base(net)
			{
			}

			public override bool Handle(MetaCommand command, int subCommand, IDataStruct response)
			{
				Messages.Add(new MetaMessageResponse(response, command, (byte)subCommand, Error.OK));
				return true;
			}

			public override bool HandleFail(MetaCommand command, int subCommand, Error code, IDataStruct response)
			{
				Messages.Add(new MetaMessageResponse(response, command, (byte)subCommand, code));
				return true;
			}
		}

		/// <summary>
		/// A guest created by the bot's CreateGuest, logged in through the client's HttpClient, on the
		/// client's MetaNetwork connected as the bot's Login connects it.
		/// </summary>
		class MetaClient : INetworkResponseListener, IDisposable
		{
			public long PlayerId;
			public readonly MetaNetwork Meta;
			readonly Kept mKept;

			public MetaClient()
			{
				string sessionId = null;
				new CreateGuest((id, session, sender) => { PlayerId = id; sessionId = session; }, (error, sender) => Assert.Fail(error));
				StepUntil(() => sessionId != null);

				Dictionary<string, object> login = null;
				var request = new Dictionary<string, object> { { "sessionId", sessionId }, { "protocol", ProtocolVersion.PROTOCOL_HASH }, { "resource", "" }, { "client", "0.0.1" } };
				MonoSingleton<HttpClient.HttpClient>.Instance.sendPOST("login", Json.Serialize(request), r => login = (Dictionary<string, object>)Json.Deserialize(r.getContent()));
				StepUntil(() => login != null);

				Meta = MonoSingleton<NetworkLayer>.Instance.CreateMetaNetwork(PlayerId);
				mKept = new Kept(Meta);
				Meta.CommandHandler.RegisterGlobalHandler(MetaCommand.PLAYER_CONTEXT, mKept);
				Meta.CommandHandler.RegisterGlobalHandler(MetaCommand.BATTLE, mKept);
				Meta.CommandHandler.RegisterGlobalHandler(MetaCommand.PLAYER_OPERATION, mKept);
				Meta.CommandHandler.RegisterGlobalHandler(MetaCommand.GAME_OPERATION, mKept);
				bool acknowledged = false;
				Meta.OnConnectionAcknowledge = () => acknowledged = true;
				string error;
				Assert.True(Meta.ConnectToFrontServer(login["host"] + ":" + login["port"], login["srv"].ToString(), login["key"].ToString(), out error), error);
				StepUntil(() => { Meta.Service(); return acknowledged; });
			}

			/// <summary>
			/// The pushes kept of that command and sub-command.
			/// </summary>
			public List<IDataStruct> Pushed(MetaCommand command, byte subCommand)
			{
				return mKept.Messages.Where(m => m.Command == command && m.SubCommand == subCommand).Select(m => m.Data).ToList();
			}

			/// <summary>
			/// The first push of that command and sub-command, waited for and taken.
			/// </summary>
			public IDataStruct Take(MetaCommand command, byte subCommand)
			{
				MetaMessageResponse pushed = null;
				StepUntil(() =>
				{
					Meta.Service();
					pushed = mKept.Messages.Find(m => m.Command == command && m.SubCommand == subCommand);
					return pushed != null;
				});
				mKept.Messages.Remove(pushed);
				return pushed.Data;
			}

			public ClientMessage Query(MetaCommand command, byte subCommand, IDataStruct data)
			{
				ClientMessage answer = null;
				Meta.SendQuery(command, subCommand, data, this).ResponseHandler(m => answer = m);
				StepUntil(() => { Meta.Service(); return answer != null; });
				return answer;
			}

			public void Dispose()
			{
				Meta.Stop();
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
				var startup = (Shared.Protocol.PlayerContext.StartupData)client.Take(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.STARTUPDATA);
				Assert.Equal("Guest" + client.PlayerId, startup.CommonData.PlayerName);
				int uncom = startup.CommonData.UncomBalance;

				Assert.Equal(Error.OK, client.Query(MetaCommand.COMMON, (byte)MetaMethod.UPDATE_PLAYER_NAME, new PlayerNameRequest("Hero" + client.PlayerId)).ResponseState);
				Assert.Equal(Error.PlayerIncorrectName, client.Query(MetaCommand.COMMON, (byte)MetaMethod.UPDATE_PLAYER_NAME, new PlayerNameRequest(" x")).ResponseState);

				var boxes = ((AllBoxes)client.Query(MetaCommand.PLAYER, (byte)PlayerSubCommand.GETALLPURCHASEBOXES, null).ResponseData).Boxes;
				var heroBoxes = Array.FindAll(boxes, b => b.Item.ItemType == Item.Type.PurchaseHero && !Array.Exists(startup.HeroesData.Items, h => h.Id == b.Item.ParamAs<short>(PurchaseHeroItemDescription.HERO_ID)));
				Price price = heroBoxes[0].Prices[0];
				Assert.Equal(Error.OK, client.Query(MetaCommand.PURCHASES, 17, new PlayerPurchaseRequest(heroBoxes[0].Id, price.Id)).ResponseState);
				var common = (Shared.Protocol.PlayerContext.Common)client.Pushed(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.COMMON).Last();
				Assert.Equal("Hero" + client.PlayerId, common.PlayerName);
				Assert.Equal(0, startup.CommonData.Conversions & 1);
				Assert.Equal(1, common.Conversions & 1);
				Assert.Equal(uncom - price.UncomValue, common.UncomBalance);
				Assert.True(common.UncomBalance < heroBoxes[1].Prices[0].UncomValue);

				Assert.Equal(Error.NotAvailableItems, client.Query(MetaCommand.PURCHASES, 17, new PlayerPurchaseRequest(heroBoxes[1].Id, heroBoxes[1].Prices[0].Id)).ResponseState);
				Assert.Equal(Error.HasPurchased, client.Query(MetaCommand.PURCHASES, 17, new PlayerPurchaseRequest(heroBoxes[0].Id, price.Id)).ResponseState);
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
				Assert.Equal(Error.OK, a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join).ResponseState);
				Assert.Equal(Error.noBattle, a.Query(MetaCommand.BATTLE, (byte)MetaQueries.CHECK_TEAM, null).ResponseState);
				Assert.Equal(Error.OK, b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join).ResponseState);
				var team = (CreateTeamInfo)a.Take(MetaCommand.BATTLE, (byte)MetaQueries.CREATE_TEAM);
				Assert.Equal(team.battleId, ((CreateTeamInfo)b.Take(MetaCommand.BATTLE, (byte)MetaQueries.CREATE_TEAM)).battleId);

				var accepted = a.Query(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_TEAM, null);
				Assert.Equal(JoinBattleState.State.WaitAcceptTeam, ((JoinBattleState)accepted.ResponseData).state);
				Assert.Equal(JoinBattleState.State.WaitAcceptHeroes, ((JoinBattleState)b.Query(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_TEAM, null).ResponseData).state);
				Assert.Equal(Error.BATTLE_NOT_READY, a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPTBATTLEREQ, null).ResponseState);

				short owned = mServer.Players.ById(a.PlayerId).Heroes.Keys.First();
				short notOwned = mServer.Catalog.Heroes.Keys.First(h => !mServer.Players.ById(a.PlayerId).Heroes.ContainsKey(h));
				Assert.Equal(Error.HeroNotExist, a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.VIEW_HERO, new SetHeroRequest { heroId = notOwned }).ResponseState);
				Assert.Equal(Error.OK, a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.CHOOSE_HERO, new SetHeroRequest { heroId = owned }).ResponseState);
				var picked = b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.CHOOSE_HERO, new SetHeroRequest { heroId = owned });
				Assert.Equal(JoinBattleState.State.ProcessBattle, ((JoinBattleState)picked.ResponseData).state);

				var nodeA = (AcceptBattleResponse)a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPTBATTLEREQ, null).ResponseData;
				var nodeB = (AcceptBattleResponse)b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPTBATTLEREQ, null).ResponseData;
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
			mServer.TeamAcceptTime = TimeSpan.FromSeconds(1);
			using (var a = new MetaClient())
			using (var b = new MetaClient())
			{
				var join = new JoinBattleRequest(BattleScriptType.Duel, false);
				a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join);
				b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join);
				a.Query(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_TEAM, null);

				Assert.True(((ObjectValueBoolean)a.Take(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_STATE_FAILED)).value);
				Assert.False(((ObjectValueBoolean)b.Take(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_STATE_FAILED)).value);
				Assert.Equal(Error.OK, b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join).ResponseState);
				Assert.NotNull(b.Take(MetaCommand.BATTLE, (byte)MetaQueries.CREATE_TEAM));
			}
		}

		/// <summary>
		/// Two players become friends and a group; the group searched for by its leader from the menu
		/// plays in one team, placed by the group before the solo players queued after it.
		/// </summary>
		[Fact]
		public void AFriendGroupSearchingTogetherPlaysInOneTeam()
		{
			var all = new List<MetaClient>();
			try
			{
				for (int i = 0; i < 6; i++)
					all.Add(new MetaClient());
				MetaClient c = all[0], d = all[1], a = all[2], b = all[3];
				Assert.Equal(Error.FRIEND_GROUP_INVITE_NOT_A_FRIEND, a.Query(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIEND_GROUP_INVITE, new ObjectValueLong(b.PlayerId)).ResponseState);
				Assert.Equal(Error.OK, a.Query(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIENDSHIP_ADD, new ObjectValueLong(b.PlayerId)).ResponseState);
				Assert.Equal(Error.OK, b.Query(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIENDSHIP_CONFIRM, new ObjectValueLong(a.PlayerId)).ResponseState);
				Assert.Equal(Error.OK, a.Query(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIEND_GROUP_INVITE, new ObjectValueLong(b.PlayerId)).ResponseState);
				Assert.Equal(a.PlayerId, ((FriendGroupInviteData)b.Take(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.GROUPINVITEREQ)).playerId);
				Assert.Equal(Error.OK, b.Query(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIEND_GROUP_CONFIRM_INVITE, new ObjectValueLong(a.PlayerId)).ResponseState);
				Assert.Equal(b.PlayerId, ((ObjectValueLong)a.Take(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIEND_GROUP_CONFIRM_INVITE)).value);

				var join = new JoinBattleRequest(BattleScriptType.pvp, false);
				c.Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.joinBattle, join);
				d.Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.joinBattle, join);
				Assert.Equal(Error.OK, a.Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.joinBattleWithGroup, join).ResponseState);
				b.Take(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.FIND_GAME);
				all[4].Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.joinBattle, join);
				all[5].Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.joinBattle, join);

				var teams = ((CreateTeamInfo)a.Take(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.createTeam)).teams;
				var groupTeam = Array.Find(teams, t => t.players.Any(x => x.id == a.PlayerId));
				Assert.Contains(groupTeam.players, x => x.id == b.PlayerId && x.inGroup);
				Assert.Equal(a.PlayerId, groupTeam.friendGroupLeaderId);
				Assert.Equal(6, teams.Sum(t => t.getPlayerCount()));
			}
			finally
			{
				foreach (var client in all)
					client.Dispose();
			}
		}

		/// <summary>
		/// The leader of a searching party cancels: the party is out of the queue, the leader is answered with
		/// the party and its member is told so; a member's own cancel is answered with the party too.
		/// </summary>
		[Fact]
		public void APartysLeaderCancellingTakesThePartyOutOfTheQueue()
		{
			using (var a = new MetaClient())
			using (var b = new MetaClient())
			{
				a.Query(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIENDSHIP_ADD, new ObjectValueLong(b.PlayerId));
				b.Query(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIENDSHIP_CONFIRM, new ObjectValueLong(a.PlayerId));
				a.Query(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIEND_GROUP_INVITE, new ObjectValueLong(b.PlayerId));
				b.Query(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.FRIEND_GROUP_CONFIRM_INVITE, new ObjectValueLong(a.PlayerId));
				var join = new JoinBattleRequest(BattleScriptType.pvp, false);
				Assert.Equal(Error.OK, a.Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.joinBattleWithGroup, join).ResponseState);
				b.Take(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.FIND_GAME);

				var left = a.Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.leaveBattle, null);
				Assert.Equal(new[] { a.PlayerId, b.PlayerId }, ((FriendsGroupInfo)left.ResponseData).group);
				Assert.Equal(new[] { a.PlayerId, b.PlayerId }, ((FriendsGroupInfo)b.Take(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.leaveBattle)).group);
				Assert.Null(mServer.Players.ById(a.PlayerId).Lobby);
				Assert.Null(mServer.Players.ById(b.PlayerId).Lobby);

				a.Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.joinBattleWithGroup, join);
				Assert.IsType<FriendsGroupInfo>(b.Query(MetaCommand.GAME_OPERATION, (byte)GameSubCommand.leaveBattle, null).ResponseData);
				Assert.Null(mServer.Players.ById(b.PlayerId).Lobby);
			}
		}

		/// <summary>
		/// The quest slots are the player's daily slots of the shipped quest data, a new player's each at none;
		/// checking a slot that is not complete is refused, as is checking one the player does not hold.
		/// </summary>
		[Fact]
		public void QuestSlotsHoldTheShippedQuests()
		{
			BattleNodeTests.LoadClient();
			var shipped = Client.ResourceSystem.Instance.LoadQuestDescriptions(Client.ResourceSystem.LoadUnitsDescriptions(null)).Quests.Keys;
			using (var client = new MetaClient())
			{
				var slots = ((Shared.Protocol.Quests.GetSlotsInfoResponse)client.Query(MetaCommand.QUESTS, (byte)MetaMethod.GET_SLOTS, null).ResponseData).Slots;
				Assert.Equal(shipped, slots.DailySlotInfos.Select(s => s.questTypeId));
				Assert.All(slots.DailySlotInfos, s => Assert.False(s.complete || s.counterValue != 0));

				var check = new Shared.Protocol.Quests.CheckSlotsRequest { slotIds = new[] { slots.DailySlotInfos[0].typeId } };
				Assert.Equal(Error.BAD_REQUEST, client.Query(MetaCommand.QUESTS, (byte)MetaMethod.CHECK_SLOTS, check).ResponseState);
				check.slotIds = new[] { slots.DailySlotInfos.Max(s => s.typeId) + 1 };
				Assert.Equal(Error.BAD_REQUEST, client.Query(MetaCommand.QUESTS, (byte)MetaMethod.CHECK_SLOTS, check).ResponseState);
			}
		}

		/// <summary>
		/// The summoner's power a player chooses for his hero in the lobby is in the lobby's state, and his
		/// battle's client gets his hero with it.
		/// </summary>
		[Fact]
		public void TheChosenSummonersPowerReachesTheBattle()
		{
			BattleNodeTests.LoadClient();
			using (var a = new MetaClient())
			using (var b = new MetaClient())
			{
				var join = new JoinBattleRequest(BattleScriptType.Duel, false);
				a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join);
				b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, join);
				a.Query(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_TEAM, null);
				b.Query(MetaCommand.BATTLE, (byte)MetaQueries.ACCEPT_TEAM, null);
				short hero = mServer.Players.ById(a.PlayerId).Heroes.Keys.First();
				short power = Client.ResourceSystem.LoadSummonersPowerData().Descriptions.Select(d => d.Id).First(id => id != 1);
				a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.CHOOSE_HERO, new SetHeroRequest { heroId = hero });
				Assert.Equal(Error.OK, a.Query(MetaCommand.GAME_OPERATION, 13, new SetSummonersPowerRequest(BattleType.SyncPVP, hero, power)).ResponseState);
				var state = (JoinBattleState)b.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.CHOOSE_HERO, new SetHeroRequest { heroId = hero }).ResponseData;
				Assert.Equal(JoinBattleState.State.ProcessBattle, state.state);
				var mine = (JoinBattleState)a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.STATE, null).ResponseData;
				Assert.Equal(power, mine.summonersPowers.Single(x => x.playerId == a.PlayerId).spellId);

				var node = (AcceptBattleResponse)a.Query(MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPTBATTLEREQ, null).ResponseData;
				PlayerDataSet heroes = null;
				BattleTopology.PlayerRole role = BattleTopology.PlayerRole.InvalidRole;
				var nest = Client.Battle.Untrusted.CreateSyncBattleNest(Shared.IDLong<Shared.IClient>.DeserializeFrom(a.PlayerId), node.battleHost, node.battleNode, node.token, new Client.Battle.VoidBattleEventListener(), null);
				nest.PreparedForBattle += (topology, r, mission, map, descriptions, set, powers) => { role = r; heroes = set; };
				string error;
				Assert.True(nest.Connect(out error), error);
				StepUntil(() => { nest.Service(); return heroes != null; });
				Assert.Equal(power, heroes.GetPlayerRoleHeroes(role).GetPlayerHero(hero).SummonersPowerId);
				nest.Destroy();
			}
		}

		/// <summary>
		/// An async battle's result is rewarded from the shipped Rewards.xml: the base reward always, the
		/// win reward only on a win (in uncommon and rare, the currencies the client shows), the hero
		/// experience to the hero played; the common data counts the async win and defeat.
		/// </summary>
		[Fact]
		public void AnAsyncBattleResultGetsTheWinRewardOnlyOnAWin()
		{
			using (var client = new MetaClient())
			{
				var player = mServer.Players.ById(client.PlayerId);
				short hero = player.Heroes.Keys.First();
				int uncom = player.Balance.UncomValue;
				var win = new BattlePlayerResult { PlayerId = client.PlayerId, ResultType = BattleResultType.Win, HeroDescriptionId = hero };
				var won = (SaveAsyncBattleResultResponse)client.Query(MetaCommand.GAME_OPERATION, (byte)ArenaMessages.SAVE_ASYNC_BATTLE_RESULT, new SaveAsyncBattleResultRequest(BattleType.AsyncPVP, new[] { win })).ResponseData;
				var defeat = new BattlePlayerResult { PlayerId = client.PlayerId, ResultType = BattleResultType.Defeat, HeroDescriptionId = hero };
				var lost = (SaveAsyncBattleResultResponse)client.Query(MetaCommand.GAME_OPERATION, (byte)ArenaMessages.SAVE_ASYNC_BATTLE_RESULT, new SaveAsyncBattleResultRequest(BattleType.AsyncPVP, new[] { defeat })).ResponseData;

				Assert.NotEmpty(won.Rewards.WinRewards);
				Assert.Empty(lost.Rewards.WinRewards);
				Func<Shared.Protocol.Rewards.RewardInfo[], RewardResourcesSubtype, int> sum = (r, subtype) => r.Where(x => x.Type == RewardType.Resources && x.Subtype == (short)subtype).Sum(x => x.Value);
				Assert.Equal(uncom + 2 * sum(won.Rewards.BaseRewards, RewardResourcesSubtype.Uncom) + sum(won.Rewards.WinRewards, RewardResourcesSubtype.Uncom), player.Balance.UncomValue);
				Assert.True(sum(won.Rewards.WinRewards, RewardResourcesSubtype.Rare) > 0);
				Assert.Contains(won.Rewards.BaseRewards, x => x.Type == RewardType.HeroExperience && x.Subtype == hero);
				Assert.NotEqual(won.BattleId, lost.BattleId);
				var common = (Shared.Protocol.PlayerContext.Common)client.Pushed(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.COMMON).Last();
				Assert.Equal((1, 1), (common.AsyncPvpWins, common.AsyncPvpDefeats));
			}
		}

		/// <summary>
		/// Each preset of the settings' meta cheat panel, sent as the settings send it (its hero placeholder
		/// filled in), changes the balance, count or hero it names and pushes it; an unknown or unfilled cheat
		/// and an async leave, which no count holds, are bad requests.
		/// </summary>
		[Fact]
		public void MetaCheatPresetsChangeWhatTheyName()
		{
			using (var client = new MetaClient())
			{
				short hero = mServer.Players.ById(client.PlayerId).Heroes.Keys.First();
				Func<string, string> preset = id => ((string)typeof(MetaCheatsView).GetMethod("fastCheatIDToCheat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
					.Invoke(null, new object[] { id })).Replace("<heroid>", hero.ToString());
				Func<string, Error> cheat = text => client.Query(MetaCommand.Cheat, 1, new CheatData(text)).ResponseState;
				var named = new Dictionary<string, Func<Shared.Protocol.PlayerContext.Common, int>>
				{
					{ "Gems", c => c.GemsBalance }, { "Coins", c => c.CoinsBalance }, { "Rare", c => c.RareBalance }, { "Uncom", c => c.UncomBalance },
					{ "SyncPVPWins", c => c.SyncPvpWins }, { "SyncPVPDefeats", c => c.SyncPvpDefeats }, { "SyncPVPLeaves", c => c.SyncPvpLeaves },
					{ "AsyncPVPWins", c => c.AsyncPvpWins }, { "AsyncPVPDefeats", c => c.AsyncPvpDefeats },
				};
				var before = ((Shared.Protocol.PlayerContext.StartupData)client.Take(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.STARTUPDATA)).CommonData;
				foreach (string id in named.Keys)
				{
					string text = preset(id);
					Assert.Equal(Error.OK, cheat(text));
					var after = (Shared.Protocol.PlayerContext.Common)client.Take(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.COMMON);
					Assert.All(named, x => Assert.Equal(x.Value(before) + (x.Key == id ? int.Parse(text.Split(' ').Last()) : 0), x.Value(after)));
					before = after;
				}

				Assert.Equal(Error.OK, cheat(preset("Exp")));
				var heroes = (Shared.Protocol.PlayerContext.Heroes)client.Take(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HEROES);
				Assert.Equal(100, ((Shared.Protocol.PlayerContext.LevelData)heroes.Items.Single(h => h.Id == hero)).Experience);
				Assert.Equal(Error.OK, cheat(preset("Clear Runes")));
				var sets = (Shared.Protocol.PlayerContext.HeroRuneSets)client.Pushed(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HERORUNESETS).Last();
				Assert.All(sets.Items, set => Assert.True(set.HeroId == hero && set.Runes.Items.Length == 0));

				Assert.Equal(Error.BAD_REQUEST, cheat(preset("ResetAll")));
				Assert.Equal(Error.BAD_REQUEST, cheat("addexp <heroid> 100"));
				Assert.Equal(Error.BAD_REQUEST, cheat("addbattles async leave 1"));
			}
		}

		/// <summary>
		/// The developers' HttpTest screen reads the create-guest answer's session and player ids out of its
		/// text; a login with a wrong protocol hash is refused.
		/// </summary>
		[Fact]
		public void AWrongProtocolHashIsRefusedAtLogin()
		{
			var test = new GameObject("HttpTest").AddComponent<HttpTest>();
			IResponse guest = null;
			MonoSingleton<HttpClient.HttpClient>.Instance.sendGET("/create_guest/", null, r => guest = r);
			StepUntil(() => guest != null);
			typeof(HttpTest).GetMethod("OnResponse", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(test, new object[] { guest });
			Func<string, object> read = name => typeof(HttpTest).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(test);
			GameServer.Player player = mServer.Players.All().Single();
			Assert.Equal((int)player.Id, read("pid"));
			string sessionId = (string)read("sesionId");
			Assert.Equal(player.SessionId, sessionId);

			IResponse response = null;
			var request = new Dictionary<string, object> { { "sessionId", sessionId }, { "protocol", "0" }, { "resource", "" }, { "client", "0.0.1" } };
			MonoSingleton<HttpClient.HttpClient>.Instance.sendPOST("login", Json.Serialize(request), r => response = r);
			StepUntil(() => response != null);
			Assert.False(string.IsNullOrEmpty(response.getError()));
			var body = (Dictionary<string, object>)Json.Deserialize(response.getContent());
			Assert.Equal(-6L, body["code"]);
		}

		/// <summary>
		/// The lines the game logs while it is kept.
		/// </summary>
		sealed class Logged : Log.ILogConsumer, IDisposable
		{
			public readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines = new System.Collections.Concurrent.ConcurrentQueue<string>();

			public Logged()
			{
				Log.AddConsumer(this, false);
			}

			public void Write(Log.Severity severity, string message, string stackTrace)
			{
				Lines.Enqueue(message);
			}

			public void Dispose()
			{
				Log.RemoveConsumer(this);
			}
		}

		/// <summary>
		/// HttpTest by its buttons: "Create guest", then "Login" with the project's protocol id is taken and connects the
		/// meta, whose "Get Statistic" logs the server's figures (battles, queue, players on the meta, average wait).
		/// </summary>
		[Fact]
		public void HttpTestLogsInAndItsMetaAnswersItsButtons()
		{
			using (var logged = new Logged())
			{
				new GameObject("HttpTest").AddComponent<HttpTest>();
				foreach (var (button, line) in new[] { ("Create guest", "sessionId: "), ("Login", "++++ connect"), ("Get Statistic", "Response - b:0 m:0 c:1 t:0") })
				{
					StepUntil(() => EngineLoop.PressGuiButton(button));
					StepUntil(() => logged.Lines.Any(x => x.StartsWith(line)));
				}
			}
		}

		/// <summary>
		/// A ban bars its players from login until its time has passed, and none with one of them unknown; a name no
		/// player holds is not found.
		/// </summary>
		[Fact]
		public void ABanBarsLoginUntilItsTimeAndUnknownPlayersAreNotFound()
		{
			using (var admin = new MetaClient())
			{
				GameServer.Player target = mServer.Players.CreateGuest("", mServer.Catalog);
				Func<long[], Error> ban = ids => admin.Query(MetaCommand.ADMIN, (byte)AdminSubCommand.BAN, new BanRequest { targetIds = ids, unbanTime = 2, reason = "test" }).ResponseState;
				Func<object> login = () =>
				{
					IResponse response = null;
					var request = new Dictionary<string, object> { { "sessionId", target.SessionId }, { "protocol", ProtocolVersion.PROTOCOL_HASH }, { "resource", "" }, { "client", "0.0.1" } };
					MonoSingleton<HttpClient.HttpClient>.Instance.sendPOST("login", Json.Serialize(request), r => response = r);
					StepUntil(() => response != null);
					return ((Dictionary<string, object>)Json.Deserialize(response.getContent())).GetValueOrDefault("code");
				};

				Assert.Equal(Error.action_không_thành_công_user_not_found, ban(new[] { target.Id, 999 }));
				Assert.Null(login());
				Assert.Equal(Error.OK, ban(new[] { target.Id }));
				Assert.Equal(-1L, login());
				StepUntil(() => login() == null);

				Func<string, Error> find = name => admin.Query(MetaCommand.PLAYER, (byte)PlayerSubCommand.GET_BY_NAME, new PlayerNameRequest(name)).ResponseState;
				Assert.Equal(Error.OK, find(target.Name));
				Assert.Equal(Error.action_không_thành_công_user_not_found, find("Guest 60"));
			}
		}
	}
}
