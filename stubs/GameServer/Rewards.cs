// Stand-in for the game's meta server: battle results and their rewards, per Shared.Meta.Rewards read from
// the client's Rewards.xml; the GAME_OPERATION requests of the client's async and PvE battles.
using System;
using System.Collections.Generic;
using System.Linq;
using Common.MetaGame;
using Shared.BinarySerializer;
using Shared.Meta;
using Shared.Protocol;
using Shared.Protocol.PlayerContext;
using Shared.Protocol.Rewards;
using static Shared.Meta.Purchases;

namespace GameServer
{
	public partial class Meta
	{
		// GAME_OPERATION sub-commands the client sends as numbers.
		const byte GameSummonersPower = 13, GameBattleRewards = 17, GameNewBattleId = 19;

		Error Game(Player p, byte sub, IDataStruct data, ref IDataStruct answer)
		{
			switch (sub)
			{
				// The menu's game search: the team flow of BATTLE under its own numbers.
				case (byte)GameSubCommand.joinBattle:
					return Battle(p, (byte)BattleSubCommand.JOIN, data, ref answer, MetaCommand.GAME_OPERATION);
				case (byte)GameSubCommand.joinBattleWithGroup:
					return JoinWithGroup(p, data, ref answer);
				case (byte)GameSubCommand.leaveBattle:
					return Battle(p, (byte)BattleSubCommand.DROP, data, ref answer);
				case (byte)GameSubCommand.acceptBattle:
					return Battle(p, (byte)BattleSubCommand.ACCEPT_TEAM, data, ref answer);
				case (byte)GameSubCommand.waitBattleState:
				case (byte)GameSubCommand.checkFinishBattleLobby:
					return Battle(p, (byte)BattleSubCommand.STATE, data, ref answer);
				case GameNewBattleId:
					answer = new ObjectValueLong(++mLastBattleId);
					return Error.OK;
				case GameSummonersPower:
					var power = data as SetSummonersPowerRequest;
					if (power == null || !power.validate())
						return Error.BAD_REQUEST;
					if (power.heroDescriptionId != 0 && !p.Heroes.ContainsKey(power.heroDescriptionId))
						return Error.HeroNotExist;
					p.Powers[(power.heroDescriptionId, power.battleType)] = power.powerDescriptionId;
					p.Session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HEROSPELLS,
						new HeroSpells(new[] { new HeroSpell(power.heroDescriptionId, power.battleType, power.powerDescriptionId) }));
					return Error.OK;
				case (byte)ArenaMessages.SAVE_ASYNC_BATTLE_RESULT:
					var save = data as SaveAsyncBattleResultRequest;
					if (save == null || !save.Validate())
						return Error.BAD_REQUEST;
					// The results are the sender's own; the first says how it went.
					var result = save.Results[0];
					if (save.BattleType == BattleType.AsyncPVP && result.ResultType == BattleResultType.Win)
						p.AsyncPvpWins++;
					else if (save.BattleType == BattleType.AsyncPVP && result.ResultType == BattleResultType.Defeat)
						p.AsyncPvpDefeats++;
					var rewards = Reward(p, save.BattleType == BattleType.AsyncPVE ? mRewards.Pve : mRewards.Pvp.Topology_3x3,
						result.ResultType == BattleResultType.Win, result.HeroDescriptionId);
					answer = new SaveAsyncBattleResultResponse(++mLastBattleId, rewards);
					return Error.OK;
				case GameBattleRewards:
					if (p.LastRewards == null)
						return Error.noBattle;
					answer = p.LastRewards;
					p.LastRewards = null;
					return Error.OK;
			}
			return Error.BAD_REQUEST;
		}

		/// <summary>
		/// Ends a synchronous battle of a lobby: each player is rewarded by the battle's size (1x1 or 3x3)
		/// and its own result, and is out of the lobby.
		/// </summary>
		public void FinishBattle(Lobby lobby, BattlePlayerResult[] results)
		{
			lock (Players.Sync)
			{
				var full = TeamSize(lobby.Type) == 1 ? mRewards.Pvp.Topology_1x1 : mRewards.Pvp.Topology_3x3;
				foreach (var p in lobby.Players)
				{
					var result = results.FirstOrDefault(r => r.PlayerId == p.Id);
					var type = result == null ? BattleResultType.Leave : result.ResultType;
					if (type == BattleResultType.Win)
						p.SyncPvpWins++;
					else if (type == BattleResultType.Defeat)
						p.SyncPvpDefeats++;
					else if (type == BattleResultType.Leave)
						p.SyncPvpLeaves++;
					short hero;
					lobby.Selected.TryGetValue(p.Id, out hero);
					p.LastRewards = Reward(p, full, type == BattleResultType.Win, hero);
					if (p.Lobby == lobby)
						p.Lobby = null;
					PushCommon(p);
				}
			}
		}

		/// <summary>
		/// Gives the base reward, and the win reward on a win; the hero experience is the played hero's.
		/// </summary>
		RewardsResponse Reward(Player p, Rewards.IFullReward full, bool win, short heroId)
		{
			HeroState hero;
			p.Heroes.TryGetValue(heroId, out hero);
			var oldPlayer = new LevelData(p.Level, p.Experience, (p.Level - 1) * 1000, p.Level * 1000);
			var oldHero = hero == null ? null : new LevelData(hero.Level, hero.Experience, (hero.Level - 1) * 500, hero.Level * 500);

			var response = new RewardsResponse();
			response.BaseRewards = Give(p, hero, full == null ? null : full.BaseReward);
			response.WinRewards = win ? Give(p, hero, full == null ? null : full.WinReward) : new RewardInfo[0];
			if (win)
				CountWin(p, heroId);
			response.PlayerLevelUpRewards = new RewardInfo[0];
			response.RewardedPlayer = new Shared.Protocol.PlayerContext.Player(p.Level, p.Experience, (p.Level - 1) * 1000, p.Level * 1000) { OldLevelData = oldPlayer };
			response.RewardedHeroes = new Hero[0];
			if (hero != null)
			{
				var rewarded = HeroesData(p, new[] { hero }).Items[0];
				rewarded.OldLevelData = oldHero;
				response.RewardedHeroes = new[] { rewarded };
				if (p.Session != null)
					p.Session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HEROES, HeroesData(p, new[] { hero }));
			}
			PushCommon(p);
			return response;
		}

		/// <summary>
		/// A quest's rewards, given as a battle's: resources to the balance, hero experience to the hero it names.
		/// </summary>
		RewardInfo[] GiveQuest(Player p, Shared.Meta.Quests.Common.Quest quest)
		{
			Func<RewardType, RewardResourcesSubtype, int> sum = (type, subtype) => quest.Rewards.Where(r => r.Type == type && r.Subtype == (short)subtype).Sum(r => r.Value);
			var reward = new Rewards.Reward
			{
				resources = new PlayerResources(sum(RewardType.Resources, RewardResourcesSubtype.Hard), sum(RewardType.Resources, RewardResourcesSubtype.Soft),
					sum(RewardType.Resources, RewardResourcesSubtype.Uncom), sum(RewardType.Resources, RewardResourcesSubtype.Rare)),
				experiences = quest.Rewards.Where(r => r.Type == RewardType.HeroExperience).Select(r => new Rewards.HeroExperience { id = r.Subtype, value = r.Value }).ToArray(),
			};
			HeroState hero = p.Heroes.Values.FirstOrDefault(h => reward.experiences.Any(e => e.id == h.Id));
			var given = Give(p, hero, reward);
			if (hero != null && p.Session != null)
				p.Session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HEROES, HeroesData(p, new[] { hero }));
			return given;
		}

		RewardInfo[] Give(Player p, HeroState hero, Rewards.IReward reward)
		{
			var given = new List<RewardInfo>();
			if (reward == null)
				return given.ToArray();
			var r = reward.Resources;
			if (r != null)
			{
				p.Balance = new PlayerResources(p.Balance.GemsValue + r.GemsValue, p.Balance.CoinsValue + r.CoinsValue,
					p.Balance.UncomValue + r.UncomValue, p.Balance.RareValue + r.RareValue);
				AddInfo(given, RewardType.Resources, (short)RewardResourcesSubtype.Hard, r.GemsValue);
				AddInfo(given, RewardType.Resources, (short)RewardResourcesSubtype.Soft, r.CoinsValue);
				AddInfo(given, RewardType.Resources, (short)RewardResourcesSubtype.Uncom, r.UncomValue);
				AddInfo(given, RewardType.Resources, (short)RewardResourcesSubtype.Rare, r.RareValue);
			}
			var experience = hero == null || reward.Experiences == null ? null : reward.Experiences.FirstOrDefault(e => e.Id == hero.Id);
			if (experience != null)
			{
				hero.Experience += experience.Value;
				while (hero.Experience >= hero.Level * 500)
					hero.Level++;
				AddInfo(given, RewardType.HeroExperience, hero.Id, experience.Value);
			}
			// The account's experience is told by the rewarded player's level data; the client's reward lists take hero
			// experience and resources only.
			if (reward.AccountExperience != null)
			{
				p.Experience += reward.AccountExperience.Value;
				while (p.Experience >= p.Level * 1000)
					p.Level++;
			}
			Box box = reward.PurchaseBoxId == 0 ? null : Catalog.FindBox(reward.PurchaseBoxId);
			if (box != null && box.Item.ItemType == Item.Type.PurchaseHero)
			{
				short heroId = box.Item.ParamAs<short>(PurchaseHeroItemDescription.HERO_ID);
				if (!p.Heroes.ContainsKey(heroId))
				{
					Catalog.GiveHero(p, heroId);
					AddInfo(given, RewardType.Hero, heroId, 1);
				}
			}
			return given.ToArray();
		}

		static void AddInfo(List<RewardInfo> given, RewardType type, short subtype, int value)
		{
			if (value != 0)
				given.Add(new RewardInfo { Type = type, Subtype = subtype, Value = value });
		}
	}
}
