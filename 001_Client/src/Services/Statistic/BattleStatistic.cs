/*
 * Turns battle start and end into analytics events, one per hero, each carrying battle, hero,
 * summoner's power and rune fields. BeginBattle sends one "beginBattle" event for each hero of the
 * local player and, for sync battles, remembers the host name. EndSyncBattle sends a single
 * "endBattle" event for the local player's hero with that host attached, then clears it.
 * EndAsyncBattle sends "endBattle" for every result entry on the local player's team. Each path
 * builds a fresh parameter dictionary and lets ModifyFlags choose which battle counter the common
 * sender appends.
 */
using System.Collections.Generic;
using Shared;
using static Shared.Battle.Common;
using Shared.Meta;

namespace Services.Statistic
{
	internal class BattleStatistic : BattleQualityStatisticCollector, IBattleStatistic
	{
		/// <summary>
		/// Host of the current sync battle, set by BeginBattle and read, then cleared, by
		/// EndSyncBattle; if no sync battle was begun it stays null, and the end event then carries
		/// a null host.
		/// </summary>
		private string mSyncModeServerName;

		public BattleStatistic(ICommonStatistic statistic)
			: base(statistic)
		{
		}

		#region IBattleStatistic

		private const string EVT_BEGIN = "beginBattle";
		private const string EVT_END = "endBattle";

		void IBattleStatistic.BeginBattle(Shared.Battle.PlayerData player, BattleType battleType, long battleId, int teamId,
			Shared.Battle.Common.Descriptions AllDescriptions, Shared.Battle.Common.SummonersPowerDescriptions summonersPower,
			global::Network.Client.INetworkStatDataProvider statData)
		{
			// Only sync battles record the host; an async BeginBattle leaves any earlier value in
			// place.
			if (battleType == BattleType.Sync)
				mSyncModeServerName = statData.HostName;

			var flags = StatisticExtraDataFlags.PlayerId |
			            StatisticExtraDataFlags.PlayerName |
			            StatisticExtraDataFlags.SessionOrderId;

			flags = ModifyFlags(flags, battleType);

			foreach(var hero in player.Heroes)
			{
				var sp = summonersPower.GetSummonersPower(hero.SummonersPowerId);
				// A new dictionary is needed for each hero because the common sender appends
				// player fields with Dictionary.Add, which throws on a key that a reused
				// dictionary would already hold.
				var param = new Dictionary<string, object>
				{
					{"battleType", $"{battleType}"},
					{"battleId", battleId},
					{"heroId", hero.HeroId},
					{"heroLevel", hero.HeroLevel},
					{"teamId", teamId}, 
					{"summonersPower", sp != null ? $"{sp.Tag}:{sp.Name}" : string.Empty},
				};

				if (battleType == BattleType.Sync)
					param["host"] = statData.HostName;

				var heroDescription = AllDescriptions.UnitDescriptions[hero.HeroId];
				if (hero.Runes != null)
				{
					// Each rune is keyed by its level, so runes of levels 1 and 3 give rune1 and
					// rune3; two runes of the same level log an error and the later one overwrites
					// the earlier.
					for (var i = 0; i < hero.Runes.Length; ++i)
					{
						var heroRune = heroDescription.UnitRunes.Runes[hero.Runes[i]];
						var tag = $"rune{heroRune.Level}";
						if (param.ContainsKey(tag))
							Log.e("Error while prepare runes usage statistics. tag={0}, value={1}", tag, param[tag]);

						param[tag] = $"{heroRune.Tag}:{heroRune.Name}";
					}
				}


				mStatistic.SendEvent(EVT_BEGIN, param, flags);
			}
		}

		void IBattleStatistic.EndSyncBattle(Shared.Battle.PlayerData player, long playerId, BattleResult result, BattleType battleType,
			Shared.Battle.Common.Descriptions AllDescriptions, Shared.Battle.Common.SummonersPowerDescriptions summonersPower)
		{
			short descId = 0;
			bool status = false;
			byte teamId = 0;

			// Finds the local player's entry. A win stops the search at once; otherwise the last
			// matching entry is kept, so entries (lose, win) give status true with the second
			// entry's team and hero. With no match, descId stays 0 and that value goes to
			// GetPlayerHero.
			for(int i = 0; i < result.PlayerResults.Length; ++i)
			{
				if (result.PlayerResults[i].PlayerId == playerId)
				{
					status = result.PlayerResults[i].ResultType == BattleResultType.Win;
					teamId = result.PlayerResults[i].TeamId;
					descId = result.PlayerResults[i].HeroDescriptionId;
					if (status)
						break;
				}
			}

			var playerHero = player.GetPlayerHero(descId);
			var sp = summonersPower.GetSummonersPower(playerHero.SummonersPowerId);
			var param = new Dictionary<string, object>
				{
					{"battleType", $"{battleType}"},
					{"battleId", result.BattleId},
					{"heroId", playerHero.HeroId},
					{"heroLevel", playerHero.HeroLevel},
					{"teamId", teamId }, 
					{"durationMs", result.Duration},
					{"summonersPower", sp != null ? $"{sp.Tag}:{sp.Name}" : string.Empty},
					{"status", status},
					{"host", mSyncModeServerName }
				};

			var heroDescription = AllDescriptions.UnitDescriptions[playerHero.HeroId];
			for (var i = 0; playerHero.Runes != null && i < playerHero.Runes.Length; ++i)
			{
				var heroRune = heroDescription.UnitRunes.Runes[playerHero.Runes[i]];
				var tag = $"rune{heroRune.Level}";
				if (param.ContainsKey(tag))
					Log.e("Error while prepare runes usage statistics. tag={0}, value={1}", tag, param[tag]);

				param[tag] = $"{heroRune.Tag}:{heroRune.Name}";
			}

			var flags = StatisticExtraDataFlags.PlayerId |
			        StatisticExtraDataFlags.PlayerName |
			        StatisticExtraDataFlags.SessionOrderId;

			flags = ModifyFlags(flags, battleType);

			mStatistic.SendEvent(EVT_END, param, flags);
			// Cleared after sending so the next sync battle cannot report a stale host.
			mSyncModeServerName = null;
		}

		void IBattleStatistic.EndAsyncBattle(Shared.Battle.PlayerData player, long playerId, BattleResult result, BattleType battleType,
			Shared.Battle.Common.Descriptions AllDescriptions, Shared.Battle.Common.SummonersPowerDescriptions summonersPower)
		{
			bool status = false;
			byte teamId = 0;

			// Same lookup as in EndSyncBattle, but only status and team are kept; with no match,
			// teamId stays 0 and status false.
			for (int i = 0; i < result.PlayerResults.Length; ++i)
			{
				if (result.PlayerResults[i].PlayerId == playerId)
				{
					status = result.PlayerResults[i].ResultType == BattleResultType.Win;
					teamId = result.PlayerResults[i].TeamId;
					if (status)
						break;
				}
			}

			var flags = StatisticExtraDataFlags.PlayerId |
						StatisticExtraDataFlags.PlayerName |
						StatisticExtraDataFlags.SessionOrderId;

			flags = ModifyFlags(flags, battleType);

			// Reports every result entry on the player's team, each resolved to one of the local
			// player's heroes by its hero description id and each with the player's own status, so
			// a team of three yields three events.
			for (int i = 0; i < result.PlayerResults.Length; ++i)
			{
				if (result.PlayerResults[i].TeamId != teamId)
					continue;

				var playerHero = player.GetPlayerHero(result.PlayerResults[i].HeroDescriptionId);
				var sp = summonersPower.GetSummonersPower(playerHero.SummonersPowerId);
				var param = new Dictionary<string, object>
				{
					{"battleType", $"{battleType}"},
					{"battleId", result.BattleId},
					{"heroId", playerHero.HeroId},
					{"heroLevel", playerHero.HeroLevel},
					{"teamId", teamId},
					{"durationMs", result.Duration},
					{"summonersPower", sp != null ? $"{sp.Tag}:{sp.Name}" : string.Empty},
					{"status", status},
				};

				var heroDescription = AllDescriptions.UnitDescriptions[playerHero.HeroId];
				for (var j = 0; playerHero.Runes != null && j < playerHero.Runes.Length; ++j)
				{
					var heroRune = heroDescription.UnitRunes.Runes[playerHero.Runes[j]];
					var tag = $"rune{heroRune.Level}";
					if (param.ContainsKey(tag))
						Log.e("Error while prepare runes usage statistics. tag={0}, value={1}", tag, param[tag]);

					param[tag] = $"{heroRune.Tag}:{heroRune.Name}";
				}

				mStatistic.SendEvent(EVT_END, param, flags);
			}
		}

		/// <summary>
		/// Adds the battles counter that matches the battle type; any other type keeps the flags as
		/// given, and no battlesCount is sent. Only one of the two counters is ever set here, and
		/// this matters because the common sender adds both under the same battlesCount key.
		/// </summary>
		private StatisticExtraDataFlags ModifyFlags(StatisticExtraDataFlags flags, BattleType battleType)
		{
			switch (battleType)
			{
				case BattleType.Async:
					flags |= StatisticExtraDataFlags.ASyncPvPBattles;
					break;
				case BattleType.Sync:
					flags |= StatisticExtraDataFlags.SyncPvPBattles;
					break;
			}
			return flags;
		}

		#endregion
	}
}
