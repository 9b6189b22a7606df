/*
 * Times a connection to the meta host and reports its begin and end, adding the player name and
 * level only when the connection succeeded.
 */
using System.Collections.Generic;

namespace Services.Statistic
{
	internal class MetaStatistic : BaseStatisticImpl, IMetaStatistic
	{
		private const string EVT_BEGIN = "beginConnectMeta";
		private const string EVT_END = "endConnectMeta";

		public MetaStatistic(ICommonStatistic statistic)
			: base(statistic)
		{
			
		}

		#region IMetaStatistic

		void IMetaStatistic.BeginConnectMeta(string host)
		{
			// Keyed by the end event's name; without this push, EndConnectMeta reads -1.
			mStatistic.PushTimeTracking(EVT_END);
			var param = new Dictionary<string, object>
			{
				{"name",host}
			};
			mStatistic.SendEvent(EVT_BEGIN, param, StatisticExtraDataFlags.PlayerId);
		}

		void IMetaStatistic.EndConnectMeta(string host, bool status)
		{
			var durationMs = mStatistic.PopTimeTracking(EVT_END);
			var param = new Dictionary<string, object>
			{
				{"status", status},
				{"name", host},
				{"durationMs", durationMs}
			};

			var flags = StatisticExtraDataFlags.PlayerId;
			// On failure only the player id is attached.
			if(status)
				flags |= StatisticExtraDataFlags.PlayerName | StatisticExtraDataFlags.PlayerLevel;

			mStatistic.SendEvent(EVT_END, param, flags);
		}

		#endregion
	}
}
