/*
 * Converts an end-of-battle statistics summary into a BattleResult. Each hero summary becomes a
 * player result with a win, defeat, leave or unknown outcome, and each team summary becomes a team
 * result. Player ids come from the topology, looked up by the hero's role. Both lists are copied
 * into arrays on the returned result.
 */
using System.Collections.Generic;
using Shared.Battle;
using static Shared.Battle.Common;

namespace Shared.Meta
{
	public static class BattleStatisticsParser
	{
		public static BattleResult PrepareBattleResult(long battleId, BattleType battleType, BattleTopology topology, IStatisticsSummary summary, long duration)
		{
			var playerResults = new List<BattlePlayerResult>();
			var teamResults = new List<BattleTeamResult>();

			foreach(var hero in summary.EnumHeroesSummary())
			{
				var playerId = topology.GetPlayerID(hero.Role);
				var teamId = hero.Role.TeamId;

				var playerResult = new BattlePlayerResult
				{
					TeamId = (byte)teamId,
					PlayerId = playerId.SerializeTo(),
					PlayerName = hero.PlayerName,
					FragsHero = hero.FragsHero,
					FragsHeroAssist = hero.FragsAssistHero,
					FragsMinion = hero.FragsMinion,
					FragsBuilding = hero.FragsBuilding,
					FragsNeutral = hero.FragsNeutral,
					KilledByHero = hero.KilledByHero,
					KilledByCreep = hero.KilledByCreep,
					KilledByBuilding = hero.KilledByBuilding,
					KilledByNeutral = hero.KilledByNeutral,
					HeroDescriptionId = hero.HeroDescriptionId,
					GroupId = hero.GroupId,
					FacebookId = hero.FacebookId,
					FacebookEmail = hero.FacebookEmail,
					SummonersPowerDescriptionId = hero.SummonersPowerDescriptionId
				};

				// A winner team id of zero means no winner was recorded, so every player gets
				// Unknown, including players who left.
				if (summary.WinnerTeamId == 0)
				{
					playerResult.ResultType = BattleResultType.Unknown;
				}
				else
					if (!hero.IsActive)
					{
						playerResult.ResultType = BattleResultType.Leave;
					}
					else
					{
						// Example: with WinnerTeamId 2, an active hero on team 2 gets Win and an
						// active hero on team 1 gets Defeat.
						playerResult.ResultType = (teamId == summary.WinnerTeamId) ? BattleResultType.Win : BattleResultType.Defeat;
					}

				playerResults.Add(playerResult);
			}

			foreach(var team in summary.EnumTeamsSummary())
			{
				var teamResult = new BattleTeamResult
				{
					TeamId = (byte)team.TeamId,
					Experience = team.Experience,
					FragsHero = team.FragsHero
				};
				teamResults.Add(teamResult);
			}

			// StartTime is stamped with the current UTC time at the moment this method runs, while
			// Duration is whatever the caller passes in.
			var battleResult = new BattleResult
			{
				BattleId = battleId,
				BattleType = battleType,
				WinnerTeamId = summary.WinnerTeamId,
				PlayerResults = playerResults.ToArray(),
				TeamResults = teamResults.ToArray(),
				StartTime = System.DateTime.UtcNow,
				Duration = duration
			};

			return battleResult;
		}
	}
}
