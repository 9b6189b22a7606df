/*
 * Reports Facebook connect and friend-invite attempts as begin/end event pairs, timing each pair
 * through the common statistic's time tracker. Each Begin method starts a timer keyed by its end
 * event's name and sends the begin event. The matching End method reads the elapsed milliseconds
 * under the same key and sends them with the outcome.
 */
using System.Collections.Generic;

namespace Services.Statistic
{
	internal class FacebookStatistic : BaseStatisticImpl, IFacebookStatistic
	{
		private const string EVT_BEGIN_CONNECT = "beginFacebookConnect";
		private const string EVT_END_CONNECT = "endFacebookConnect";
		private const string EVT_BEGIN_INVITE = "beginFacebookInvite";
		private const string EVT_END_INVITE = "endFacebookInvite";

		public FacebookStatistic(ICommonStatistic statistic)
			: base(statistic)
		{
		}

		#region IFacebookStatistic

		void IFacebookStatistic.BeginConnect(int countNumber)
		{
			// The timer is keyed by the end event's name; without this push, EndConnect reads a
			// duration of -1.
			mStatistic.PushTimeTracking(EVT_END_CONNECT);

			// The begin event leaves out the session order id that the end event carries.
			const StatisticExtraDataFlags flags =
				StatisticExtraDataFlags.PlayerId |
				StatisticExtraDataFlags.PlayerName;

			var param = new Dictionary<string, object> {{"count", countNumber}};
			mStatistic.SendEvent(EVT_BEGIN_CONNECT, param, flags);
		}

		void IFacebookStatistic.EndConnect(bool status, string email, string fbId)
		{
			// Reading the duration does not remove the timer, so a second EndConnect without a new
			// BeginConnect measures from the same start.
			var durationMs = mStatistic.PopTimeTracking(EVT_END_CONNECT);
			var param = new Dictionary<string, object>
			                  	{
			                  		{"durationMs", durationMs},
			                  		{"email", email},
			                  		{"status", status},
			                  		{"facebookId", fbId}
			                  	};

			
			const StatisticExtraDataFlags flags =
				StatisticExtraDataFlags.PlayerId |
				StatisticExtraDataFlags.PlayerName |
				StatisticExtraDataFlags.SessionOrderId;


			mStatistic.SendEvent(EVT_END_CONNECT, param, flags);
		}

		void IFacebookStatistic.BeginFriendsInvite()
		{
			var flags = StatisticExtraDataFlags.PlayerId |
			            StatisticExtraDataFlags.PlayerName |
						StatisticExtraDataFlags.FBid |
			            StatisticExtraDataFlags.SessionOrderId;

			mStatistic.PushTimeTracking(EVT_END_INVITE);

			var param = new Dictionary<string, object>();
			mStatistic.SendEvent(EVT_BEGIN_INVITE, param, flags);
		}

		void IFacebookStatistic.EndFriendsInvite(bool status, string extraData, int invitesCount)
		{
			var durationMs = mStatistic.PopTimeTracking(EVT_END_INVITE);
			// A null extraData is sent as an empty string, while email and facebookId in
			// EndConnect are passed as given.
			var param = new Dictionary<string, object>
			                  	{
			                  		{"durationMs", durationMs},
			                  		{"count", invitesCount},
			                  		{"status", status},
                                    {"extraData", extraData ?? string.Empty }
			                  	};

			var flags = StatisticExtraDataFlags.PlayerId |
			            StatisticExtraDataFlags.PlayerName |
						StatisticExtraDataFlags.FBid |
			            StatisticExtraDataFlags.SessionOrderId;
			mStatistic.SendEvent(EVT_END_INVITE, param, flags);
		}


		#endregion
	}
}
