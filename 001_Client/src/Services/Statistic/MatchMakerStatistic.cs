/*
 * Tracks one matchmaking round as three events: begin, end, and the player's accept of the found
 * match. BeginMatchmaking stores the basket type and average time and starts a timer.
 * EndMatchmaking reports them with the elapsed time, starts the accept timer and resets the state.
 * AcceptMatch reports the time since the end event, so the timers chain in that order.
 */
using System.Collections.Generic;
using Shared.Meta;
using Shared.Protocol;

namespace Services.Statistic
{
	internal class MatchMakerStatistic : BaseStatisticImpl, IMatchMakerStatistic
	{
		private const string EVT_BEGIN = "beginMatchmaking";
		private const string EVT_END = "endMatchmaking";
		private const string EVT_ACCEPT = "acceptMatch";

		private MatchMakerBasketType mBasketType;
		private long mAvgTime;
		/// <summary>
		/// Keeps a second begin from restarting an open round; only EndMatchmaking or AcceptMatch
		/// clear it.
		/// </summary>
		private bool mIsBegin;

		public MatchMakerStatistic(ICommonStatistic statistic)
			: base(statistic)
		{
			Reset();
		}

		#region IMatchMakerStatistic

		void IMatchMakerStatistic.BeginMatchmaking(BattleType battleType, MatchMakerBasketType basketType, long avgTime)
		{
			if (mIsBegin)
				return;

			mBasketType = basketType;
			mAvgTime = avgTime;
			mStatistic.PushTimeTracking(EVT_END);
			var param = new Dictionary<string, object>
			{
				{"battleType", $"{battleType}"},
				{"basketType", $"{mBasketType}"},
				{"avgTime", mAvgTime }

			};

			// The sync battles counter is appended whatever battleType is given.
			const StatisticExtraDataFlags flags =
				StatisticExtraDataFlags.PlayerId |
				StatisticExtraDataFlags.PlayerName |
				StatisticExtraDataFlags.SyncPvPBattles |
				StatisticExtraDataFlags.SessionOrderId;


			mStatistic.SendEvent(EVT_BEGIN, param, flags);

			mIsBegin = true;
		}

		void IMatchMakerStatistic.EndMatchmaking(BattleType battleType)
		{
			// Basket type and average time are read here before Reset wipes them; if no begin came
			// first, they go out as Unknown and 0, and the duration as -1.
			var durationMs = mStatistic.PopTimeTracking(EVT_END);
			var param = new Dictionary<string, object>
			{
				{"battleType", $"{battleType}"},
				{"basketType", $"{mBasketType}"},
				{"durationMs", durationMs },
				{"avgTime", mAvgTime }
			};

			const StatisticExtraDataFlags flags =
				StatisticExtraDataFlags.PlayerId |
				StatisticExtraDataFlags.PlayerName |
				StatisticExtraDataFlags.SyncPvPBattles |
				StatisticExtraDataFlags.SessionOrderId;

			mStatistic.SendEvent(EVT_END, param, flags);

			// Starting the accept timer at the end of matchmaking makes AcceptMatch report how
			// long the player took to respond.
			mStatistic.PushTimeTracking(EVT_ACCEPT);

			Reset();
		}

		void IMatchMakerStatistic.AcceptMatch(BattleType battleType, bool status, long battleId)
		{
			var durationMs = mStatistic.PopTimeTracking(EVT_ACCEPT);
			var param = new Dictionary<string, object>
			{
				{"battleType", $"{battleType}"},
				{"durationMs", durationMs},
				{"status", status},
				{ "battleId", battleId }
			};

			const StatisticExtraDataFlags flags =
				StatisticExtraDataFlags.PlayerId |
				StatisticExtraDataFlags.PlayerName |
				StatisticExtraDataFlags.SyncPvPBattles |
				StatisticExtraDataFlags.SessionOrderId;


			mStatistic.SendEvent(EVT_ACCEPT, param, flags);
			Reset();
		}

		#endregion

		private void Reset()
		{
			mIsBegin = false;
			mAvgTime = 0L;
			mBasketType = MatchMakerBasketType.Unknown;
		}
	}
}
