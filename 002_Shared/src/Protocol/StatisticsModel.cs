/*
 * Holds per-player and per-team summaries and the winner id, serialized in that order.
 */
using Shared.Battle;
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class StatisticsModel : IDataStruct
	{
		// Handles statictics stuff
		public SummaryHeroStatisticsModel[] summaryPlayers;
		public SummaryTeamStatisticsModel[] summaryTeams;

		public int mWinnerId;


		public StatisticsModel()
		{
		}

		/// <summary>
		/// Exposes the stored mWinnerId value unchanged.
		/// </summary>
		public int WinnerTeam { 
			get { 
				return mWinnerId;
			}	
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref summaryPlayers);
			saver.Add(ref summaryTeams);
			saver.Add(ref mWinnerId);

			return true;
		}
	}
}
