// Stand-in for the game's meta server: answers each meta request (Shared's MetaMessageRequest) with a
// MetaMessageResponse of the same command and sub-command, per player state kept in memory, and pushes
// the player context after the acknowledge and on each change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common.MetaGame;
using Shared.BinarySerializer;
using Shared.Meta;
using Shared.Meta.Quests.Common;
using Shared.Protocol;
using Shared.Protocol.PlayerContext;
using Shared.Protocol.PromoCodes;
using Shared.Protocol.Quests;
using Shared.Protocol.Rewards;
using static Shared.Meta.Purchases;

namespace GameServer
{
	public partial class Meta
	{
		// Sub-commands the callers send as numbers.
		const byte ConfigMeta = 18, ConfigPushId = 7;
		const byte AuthContext = 5, AuthClientInfo = 8, AuthStatisticId = 7;
		const byte PurchasesBuy = 17;
		const byte HeroesUpdateRuneSet = 1;
		const byte PromoActivate = 1;
		const byte ServicePushId = 4;
		const byte CheatRun = 1;
		/// <summary>
		/// The summoner's power a hero takes when the player chose none (the client's own fallback).
		/// </summary>
		const short DefaultPower = 1;

		readonly Server mServer;
		readonly Rewards.IDescriptions mRewards;

		public Meta(Server server, string dataDir)
		{
			mServer = server;
			mRewards = new Rewards.XmlReader(dataDir).Read();
		}

		Players Players
		{
			get { return mServer.Players; }
		}

		Catalog Catalog
		{
			get { return mServer.Catalog; }
		}

		/// <summary>
		/// One GAME_DATA payload of an acknowledged connection.
		/// </summary>
		public void Handle(MetaSession session, byte[] data)
		{
			var request = data == null ? null : ProtocolSerializer.fromArray<MetaMessageRequest>(data);
			if (request == null)
			{
				Console.Error.WriteLine("Meta: player {0} sent a message that does not read", session.Player.Id);
				return;
			}
			lock (Players.Sync)
			{
				IDataStruct answer = null;
				Error state;
				try
				{
					state = Dispatch(session.Player, request, ref answer);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("Meta: {0}.{1} of player {2}: {3}", request.Command, request.SubCommand, session.Player.Id, e);
					state = Error.SERVER_ERROR;
				}
				session.Send(request.Command, request.SubCommand, state, answer);
			}
		}

		Error Dispatch(Player p, MetaMessageRequest request, ref IDataStruct answer)
		{
			byte sub = request.SubCommand;
			switch (request.Command)
			{
				case MetaCommand.COMMAND_CONFIG:
					return sub == ConfigMeta || sub == ConfigPushId ? Error.OK : Error.BAD_REQUEST;
				case MetaCommand.COMMAND_AUTHENTICATION:
					return Authentication(p, sub, request.Data);
				case MetaCommand.PLAYER_OPERATION:
					return PlayerOperation(p, (PlayerSubCommand)sub, request.Data, ref answer);
				case MetaCommand.COMMON:
					return CommonCommand(p, sub, request.Data, ref answer);
				case MetaCommand.ADMIN:
					return sub == (byte)AdminSubCommand.BAN ? Ban(p, request.Data as BanRequest) : Error.BAD_REQUEST;
				case MetaCommand.PURCHASES:
					return sub == PurchasesBuy ? Buy(p, request.Data as PlayerPurchaseRequest) : Error.BAD_REQUEST;
				case MetaCommand.HEROES:
					return sub == HeroesUpdateRuneSet ? UpdateRuneSet(p, request.Data as UpdateRuneSetRequest) : Error.BAD_REQUEST;
				case MetaCommand.QUESTS:
					return Quests(p, sub, request.Data, ref answer);
				case MetaCommand.QUERY:
					return sub == (byte)QueryID.QI_BATTLE_INFO ? BattleInfo(p, ref answer) : Error.BAD_REQUEST;
				case MetaCommand.BATTLE:
					return Battle(p, sub, request.Data, ref answer);
				case MetaCommand.GAME_OPERATION:
					return Game(p, sub, request.Data, ref answer);
				case MetaCommand.Meta:
					return sub == (byte)ServerAction.FacebokSetAccount ? SetFacebookAccount(p, request.Data as SetFacebookAccountRequest) : Error.BAD_REQUEST;
				case MetaCommand.Service:
					// Push ids and geo pings are taken and not kept (the stand-in sends no push notification).
					if (sub == ServicePushId)
					{
						var pushId = request.Data as ObjectValueString;
						answer = new ObjectValueBoolean(pushId != null && !string.IsNullOrEmpty(pushId.value));
					}
					return Error.OK;
				case MetaCommand.PROMO_CODES:
					// The stand-in holds no promo code.
					var promo = request.Data as ActivatePromoCodeRequest;
					return sub == PromoActivate && promo != null && promo.Validate() ? Error.InvalidPromocode : Error.BAD_REQUEST;
				case MetaCommand.Cheat:
					var cheat = request.Data as CheatData;
					return sub == CheatRun && cheat != null && cheat.validate() ? Cheat(p, cheat.command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)) : Error.BAD_REQUEST;
				case MetaCommand.UpdateNetworkStat:
					// The matchmaking window's figures: players on, players in battle, the queue (its wait is not timed).
					answer = new OnlineStatisticsResponse(Players.All().Count(x => x.Session != null), Players.All().Count(x => x.Lobby != null && x.Lobby.State == JoinBattleState.State.ProcessBattle),
						new MatchmakerStatData.MatchmakerHoarder(MatchMakerBasketType.Common, mQueue.Count, 0));
					return Error.OK;
				default:
					return Error.BAD_REQUEST;
			}
		}

		#region Context
		/// <summary>
		/// Sent once the connection is acknowledged: everything the client keeps of the player.
		/// </summary>
		public void PushContext(Player p)
		{
			p.SessionOrderId++;
			var session = p.Session;
			session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.STARTUPDATA,
				new StartupData(CommonData(p), HeroesData(p, p.Heroes.Values), Catalog.RequiredHeroLevelsPerRuneLevel));
			foreach (var hero in p.Heroes.Values)
				session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HERORUNE, new HeroActiveRunes(hero.Id, Catalog.ToRunes(hero.Runes).Items));
			session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HERORUNESETS, new HeroRuneSets(p.Heroes.Values.SelectMany(h => h.RuneSets).ToArray()));
			foreach (var hero in p.Heroes.Values)
				PushRunesData(p, hero);
			PushQuests(p);
			session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HEROSPELLS,
				new HeroSpells(p.Powers.Select(x => new HeroSpell(x.Key.Hero, x.Key.Type, x.Value)).ToArray()));
			// The PvE progress is not kept (a saved PvE result names no mission): each mission is at none.
			session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.PVEMISSIONS,
				new PveMissions(Catalog.PveMissions.Select(m => new PveMission { MissionId = m }).ToArray()));
			session.Push(MetaCommand.PLAYER_OPERATION, (byte)PlayerSubCommand.GETALLPURCHASEBOXES, new AllBoxes(Catalog.Boxes));
			// The player's friends now see him online.
			PushFriendsStatistic(ConfirmedFriends(p).Append(p));
		}

		/// <summary>
		/// A hero's runes and rune sets, latest.
		/// </summary>
		void PushRunesData(Player p, HeroState hero)
		{
			p.Session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HERORUNESDATA, new HeroRunesData
			{
				HeroRunes = new HeroActiveRunes(hero.Id, Catalog.ToRunes(hero.Runes).Items),
				HeroRuneSets = new HeroRuneSets(hero.RuneSets.ToArray()),
			});
		}

		/// <summary>
		/// The summoner's power the player's hero takes into a synchronous battle.
		/// </summary>
		public static short SyncPower(Player p, short hero)
		{
			short power;
			return p.Powers.TryGetValue((hero, BattleType.SyncPVP), out power) ? power : DefaultPower;
		}

		void PushCommon(Player p)
		{
			if (p.Session != null)
				p.Session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.COMMON, CommonData(p));
		}

		Shared.Protocol.PlayerContext.Common CommonData(Player p)
		{
			var c = new Shared.Protocol.PlayerContext.Common();
			c.PlayerName = p.Name;
			c.BattleId = p.Lobby != null && p.Lobby.BattleId != 0 ? p.Lobby.BattleId : 0;
			c.WaitMakeTeam = p.Lobby != null && p.Lobby.BattleId == 0;
			c.SessionOrderId = p.SessionOrderId;
			c.Conversions = p.Conversions;
			c.GemsBalance = p.Balance.GemsValue;
			c.CoinsBalance = p.Balance.CoinsValue;
			c.UncomBalance = p.Balance.UncomValue;
			c.RareBalance = p.Balance.RareValue;
			c.FacebookId = p.FacebookId ?? string.Empty;
			c.SyncPvpWins = p.SyncPvpWins;
			c.SyncPvpDefeats = p.SyncPvpDefeats;
			c.SyncPvpLeaves = p.SyncPvpLeaves;
			c.AsyncPvpWins = p.AsyncPvpWins;
			c.AsyncPvpDefeats = p.AsyncPvpDefeats;
			c.Level = p.Level;
			c.Experience = p.Experience;
			c.ExperienceStartLevel = (p.Level - 1) * 1000;
			c.ExperienceEndLevel = p.Level * 1000;
			return c;
		}

		Heroes HeroesData(Player p, IEnumerable<HeroState> heroes)
		{
			return new Heroes(heroes.Select(h => new Hero(h.Id, h.Level, Catalog.RunesLevel(h), h.Experience, (h.Level - 1) * 500, h.Level * 500)).ToArray());
		}
		#endregion

		Error Authentication(Player p, byte sub, IDataStruct data)
		{
			switch (sub)
			{
				case AuthContext:
					return Error.OK;
				case AuthClientInfo:
					var info = data as ClientInfoRequest;
					if (info == null || !info.Validate())
						return Error.BAD_REQUEST;
					p.Platform = info.Platform;
					return Error.OK;
				case AuthStatisticId:
					var statistic = data as StatisticIdRequest;
					if (statistic == null || !statistic.Validate())
						return Error.BAD_REQUEST;
					p.Statistic = statistic;
					return Error.OK;
			}
			return Error.BAD_REQUEST;
		}

		Error CommonCommand(Player p, byte sub, IDataStruct data, ref IDataStruct answer)
		{
			switch (sub)
			{
				case (byte)CommonSubCommand.STATISTICS:
					// Players on the meta, battles running, the queue and its average wait in seconds.
					var all = Players.All();
					answer = new OnlineStatisticsResponse(all.Count(x => x.Session != null), all.Select(x => x.Lobby).Where(l => l != null && l.State == JoinBattleState.State.ProcessBattle).Distinct().Count(),
						new MatchmakerStatData.MatchmakerHoarder(MatchMakerBasketType.Common, mQueue.Count, mQueue.Count == 0 ? 0 : (long)mQueue.Average(x => Now - x.Lobby.Queued)));
					return Error.OK;
				case (byte)CommonSubCommand.GETTIME:
					answer = new ObjectValueLong(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
					return Error.OK;
				case (byte)MetaMethod.UPDATE_PLAYER_NAME:
					return Rename(p, data as PlayerNameRequest);
			}
			return Error.BAD_REQUEST;
		}

		Error Rename(Player p, PlayerNameRequest request)
		{
			if (request == null || !request.Validate())
				return Error.PlayerIncorrectName;
			Player other = Players.ByName(request.playerName);
			if (other != null && other != p)
				return Error.PlayerAlreadyExists;
			Players.Rename(p, request.playerName);
			p.Conversions |= 1;
			PushCommon(p);
			return Error.OK;
		}

		/// <summary>
		/// Binds the player to a Facebook account; the first binding gets the registration reward.
		/// </summary>
		Error SetFacebookAccount(Player p, SetFacebookAccountRequest request)
		{
			if (request == null || !request.Validate())
				return Error.BAD_REQUEST;
			if (string.IsNullOrEmpty(p.FacebookId) && mRewards.Registration != null && mRewards.Registration.Facebook != null)
			{
				var r = mRewards.Registration.Facebook;
				p.Balance = new PlayerResources(p.Balance.GemsValue + r.GemsValue, p.Balance.CoinsValue + r.CoinsValue,
					p.Balance.UncomValue + r.UncomValue, p.Balance.RareValue + r.RareValue);
			}
			p.FacebookId = request.UserId;
			PushCommon(p);
			return Error.OK;
		}

		/// <summary>
		/// Bars the named players from login for unbanTime seconds; with one of them unknown, none is barred. The stand-in
		/// keeps no admins: any player may ban another, for a reason of any length.
		/// </summary>
		Error Ban(Player p, BanRequest request)
		{
			if (request == null || !request.validate(p.Id, int.MaxValue))
				return Error.BAD_REQUEST;
			var targets = request.targetIds.Select(Players.ById).ToList();
			if (targets.Contains(null))
				return Error.action_không_thành_công_user_not_found;
			foreach (var x in targets)
				x.BannedUntil = DateTime.UtcNow.AddSeconds(request.unbanTime);
			return Error.OK;
		}

		#region Cheats
		/// <summary>
		/// A developers' build's meta cheat (the commands of MetaCheatsView): "addgems N", "addcoins N", "adduncom N" and
		/// "addrare N" add to the balance, "addexp HERO N" gives the hero experience, "runesetclean HERO" empties the hero's
		/// rune sets, "addbattles sync|async win|defeat|leave N" adds to the battle counts (an async battle counts no leave).
		/// What changed is pushed; a hero the player does not own is refused, another command, or one whose values do not
		/// read, is a bad request.
		/// </summary>
		Error Cheat(Player p, string[] w)
		{
			int n;
			if (w.Length < 2 || !int.TryParse(w[w.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out n))
				return Error.BAD_REQUEST;
			HeroState hero = null;
			short heroId;
			if ((w[0] == "addexp" || w[0] == "runesetclean") && short.TryParse(w[1], NumberStyles.None, CultureInfo.InvariantCulture, out heroId) && !p.Heroes.TryGetValue(heroId, out hero))
				return Error.HeroNotExist;
			switch (w[0])
			{
				case "addgems":
				case "addcoins":
				case "adduncom":
				case "addrare":
					if (w.Length != 2)
						return Error.BAD_REQUEST;
					Give(p, null, new Rewards.Reward { resources = new PlayerResources(w[0] == "addgems" ? n : 0, w[0] == "addcoins" ? n : 0, w[0] == "adduncom" ? n : 0, w[0] == "addrare" ? n : 0) });
					break;
				case "addexp":
					if (w.Length != 3 || hero == null)
						return Error.BAD_REQUEST;
					Give(p, hero, new Rewards.Reward { experiences = new[] { new Rewards.HeroExperience { id = hero.Id, value = n } } });
					p.Session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HEROES, HeroesData(p, new[] { hero }));
					return Error.OK;
				case "runesetclean":
					if (w.Length != 2 || hero == null)
						return Error.BAD_REQUEST;
					foreach (var set in hero.RuneSets)
						set.Runes = Catalog.ToRunes(new byte[0]);
					p.Session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HERORUNESETS, new HeroRuneSets(hero.RuneSets.ToArray()));
					PushRunesData(p, hero);
					return Error.OK;
				case "addbattles":
					if (w.Length != 4)
						return Error.BAD_REQUEST;
					switch (w[1] + " " + w[2])
					{
						case "sync win": p.SyncPvpWins += n; break;
						case "sync defeat": p.SyncPvpDefeats += n; break;
						case "sync leave": p.SyncPvpLeaves += n; break;
						case "async win": p.AsyncPvpWins += n; break;
						case "async defeat": p.AsyncPvpDefeats += n; break;
						default: return Error.BAD_REQUEST;
					}
					break;
				default:
					return Error.BAD_REQUEST;
			}
			PushCommon(p);
			return Error.OK;
		}
		#endregion

		#region Purchases
		/// <summary>
		/// Buys a box at one of its prices with the player's in-game currencies.
		/// </summary>
		Error Buy(Player p, PlayerPurchaseRequest request)
		{
			if (request == null || !request.Validate())
				return Error.BAD_REQUEST;
			Box box = Catalog.FindBox(request.purchaseBoxId);
			Price price = box == null ? null : box.Prices.FirstOrDefault(x => x.Id == request.priceId);
			if (price == null)
				return Error.BAD_REQUEST;

			short heroId = box.Item.ParamAs<short>(PurchaseHeroItemDescription.HERO_ID);
			HeroState hero;
			p.Heroes.TryGetValue(heroId, out hero);
			byte runeId = 0;
			switch (box.Item.ItemType)
			{
				case Item.Type.PurchaseHero:
					if (hero != null)
						return Error.HasPurchased;
					break;
				case Item.Type.PurchaseRune:
					if (hero == null)
						return Error.HeroNotExist;
					runeId = box.Item.ParamAs<byte>(PurchaseRuneItemDescription.RUNE_ID);
					if (hero.Runes.Contains(runeId))
						return Error.HasPurchased;
					if (!CanBuyRune(hero, runeId))
						return Error.NotAvailableItems;
					break;
				case Item.Type.PurchaseRuneSet:
					if (hero == null)
						return Error.HeroNotExist;
					if (hero.RuneSets.Count >= Catalog.MaxRuneSets)
						return Error.NotAvailableItems;
					break;
				default:
					return Error.BAD_REQUEST;
			}

			var balance = new PlayerResources(p.Balance.GemsValue - price.GemsValue, p.Balance.CoinsValue - price.CoinsValue,
				p.Balance.UncomValue - price.UncomValue, p.Balance.RareValue - price.RareValue);
			if (balance.IsNegative())
				return Error.NotAvailableItems;
			p.Balance = balance;

			var session = p.Session;
			switch (box.Item.ItemType)
			{
				case Item.Type.PurchaseHero:
					hero = Catalog.GiveHero(p, heroId);
					session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HEROES, HeroesData(p, new[] { hero }));
					session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HERORUNE, new HeroActiveRunes(heroId, Catalog.ToRunes(hero.Runes).Items));
					session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HERORUNESETS, new HeroRuneSets(hero.RuneSets.ToArray()));
					break;
				case Item.Type.PurchaseRune:
					hero.Runes.Add(runeId);
					session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HERORUNE, new HeroActiveRunes(heroId, new[] { new Rune(runeId) }));
					session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HEROES, HeroesData(p, new[] { hero }));
					break;
				case Item.Type.PurchaseRuneSet:
					var set = new HeroRuneSet(heroId, (short)hero.RuneSets.Count, "Set " + (hero.RuneSets.Count + 1), false, Catalog.ToRunes(new byte[0]));
					hero.RuneSets.Add(set);
					session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HERORUNESETS, new HeroRuneSets(new[] { set }));
					break;
			}
			PushRunesData(p, hero);
			PushCommon(p);
			return Error.OK;
		}

		/// <summary>
		/// A rune is bought level by level: every rune of the lower levels first, and the hero at the
		/// level its rune level asks for.
		/// </summary>
		bool CanBuyRune(HeroState hero, byte runeId)
		{
			var runes = Catalog.Runes(hero.Id);
			if (runeId >= runes.Count || !runes[runeId].Enabled)
				return false;
			int level = runes[runeId].Level;
			if (level > Catalog.RequiredHeroLevelsPerRuneLevel.Length || hero.Level < Catalog.RequiredHeroLevelsPerRuneLevel[level - 1])
				return false;
			return Catalog.RunesLevel(hero) >= level - 1;
		}
		#endregion

		/// <summary>
		/// Saves a rune set of an owned hero: owned runes only, one per rune level; a default set makes
		/// the others not default.
		/// </summary>
		Error UpdateRuneSet(Player p, UpdateRuneSetRequest request)
		{
			if (request == null || !request.validate())
				return Error.BAD_REQUEST;
			HeroState hero;
			if (!p.Heroes.TryGetValue(request.heroId, out hero))
				return Error.HeroNotExist;
			if (request.runeSetId >= hero.RuneSets.Count)
				return Error.NotAvailableItems;
			var runes = Catalog.Runes(hero.Id);
			byte[] ids = request.runes ?? new byte[0];
			if (ids.Any(r => !hero.Runes.Contains(r)) || ids.Select(r => runes[r].Level).Distinct().Count() != ids.Length)
				return Error.BAD_REQUEST;

			var changed = new List<HeroRuneSet>();
			if (request.isDefault)
			{
				foreach (var other in hero.RuneSets.Where(s => s.IsDefault && s.Id != request.runeSetId))
				{
					other.IsDefault = false;
					changed.Add(other);
				}
			}
			var set = hero.RuneSets[request.runeSetId];
			set.Name = request.name;
			set.IsDefault = request.isDefault;
			set.Runes = Catalog.ToRunes(ids);
			changed.Add(set);
			p.Session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.HERORUNESETS, new HeroRuneSets(changed.ToArray()));
			PushRunesData(p, hero);
			return Error.OK;
		}

		/// <summary>
		/// Each player holds a daily slot (id: the quest's place in the shipped quest data, from 1) for each
		/// quest he has not collected since midnight UTC, at the quest's counter; the slot is complete once
		/// the counter reaches the quest's CounterMax. Checking complete slots gives their quests' rewards
		/// and takes the slots out until the daily slots revive at midnight UTC; checking another is refused.
		/// </summary>
		Error Quests(Player p, byte sub, IDataStruct data, ref IDataStruct answer)
		{
			switch (sub)
			{
				case (byte)MetaMethod.GET_SLOTS:
					answer = new GetSlotsInfoResponse { Slots = Slots(p) };
					return Error.OK;
				case (byte)MetaMethod.CHECK_SLOTS:
					var request = data as CheckSlotsRequest;
					var held = HeldQuests(p);
					if (request == null || !request.Validate() || request.slotIds.Any(id => !held.Any(q => SlotId(q) == id && Complete(p, q))))
						return Error.BAD_REQUEST;
					var given = new List<RewardInfo>();
					foreach (var q in held.Where(q => request.slotIds.Contains(SlotId(q))))
					{
						given.AddRange(GiveQuest(p, q));
						p.QuestCounters.Remove(q.Id);
						p.QuestsCollected.Add(q.Id);
					}
					answer = new CheckSlotsResponse
					{
						Slots = Slots(p),
						Rewards = new RewardsResponse { BaseRewards = given.ToArray(), WinRewards = new RewardInfo[0], PlayerLevelUpRewards = new RewardInfo[0] },
					};
					PushQuests(p);
					PushCommon(p);
					return Error.OK;
			}
			return Error.BAD_REQUEST;
		}

		SlotsInfo Slots(Player p)
		{
			return new SlotsInfo
			{
				DailySlotsReviveTime = (int)new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1)).ToUnixTimeSeconds(),
				DailySlotInfos = HeldQuests(p).Select(q => new SlotInfo { typeId = SlotId(q), questTypeId = q.Id, counterValue = Counter(p, q), complete = Complete(p, q) }).ToArray(),
				DailySlotsReviveCount = p.QuestsCollected.Count,
				SlotInfos = new SlotInfo[0],
			};
		}

		/// <summary>
		/// The quests whose daily slots the player holds today; at midnight UTC the collected ones are back.
		/// </summary>
		List<Quest> HeldQuests(Player p)
		{
			if (p.QuestsDay != DateTime.UtcNow.Date)
			{
				p.QuestsDay = DateTime.UtcNow.Date;
				p.QuestsCollected.Clear();
			}
			return Catalog.Quests.Where(q => !p.QuestsCollected.Contains(q.Id)).ToList();
		}

		int SlotId(Quest q)
		{
			return Catalog.Quests.IndexOf(q) + 1;
		}

		static short Counter(Player p, Quest q)
		{
			short counter;
			p.QuestCounters.TryGetValue(q.Id, out counter);
			return counter;
		}

		static bool Complete(Player p, Quest q)
		{
			return Counter(p, q) >= q.CounterMax;
		}

		/// <summary>
		/// A won battle counts one for each quest held (a hero's quest only when played as that hero); a
		/// quest completed so is told to the client.
		/// </summary>
		void CountWin(Player p, short heroId)
		{
			var counted = HeldQuests(p).Where(q => !Complete(p, q) && (q.HeroId == 0 || q.HeroId == heroId)).ToList();
			foreach (var q in counted)
				p.QuestCounters[q.Id] = (short)(Counter(p, q) + 1);
			if (counted.Any(q => Complete(p, q)))
				PushQuests(p);
		}

		/// <summary>
		/// The count of complete slots the player holds, which the menu bar's quests button shows as a badge.
		/// </summary>
		void PushQuests(Player p)
		{
			if (p.Session != null)
				p.Session.Push(MetaCommand.PLAYER_CONTEXT, (byte)PlayerContextSubCommand.PLAYERQUESTS,
					new Shared.Protocol.PlayerContext.Quests { CompletedQuestsCount = HeldQuests(p).Count(q => Complete(p, q)) });
		}
	}
}
