/*
 * Per-team battle totals: experience, hero kills and Roshan kills.
 */
using Shared.BinarySerializer;

namespace Shared.Protocol
{
	public class SummaryTeamStatisticsModel : IDataStruct
	{
		/// <summary>
		/// Starts at -1 until a team id is set.
		/// </summary>
		public sbyte TeamId = -1; 

		public int Experience;
		public byte FragsHero;
		public byte FragsRoshan;

		public SummaryTeamStatisticsModel()
		{
		}

		public bool Serialize(IBinarySerializer saver)
		{
			saver.Add(ref TeamId);
			saver.Add(ref Experience);
			saver.Add(ref FragsHero);
			saver.Add(ref FragsRoshan);

			return true;
		}
	}
}
