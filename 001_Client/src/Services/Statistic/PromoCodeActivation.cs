/*
 * Reports promo code entry as a timed begin/end pair. A flag keeps a second begin from restarting
 * the timer and lets a cancel report only an open activation. Ending and cancelling both go
 * through _EndPromocodeActivation, which clears the flag, reads the elapsed time and sends the end
 * event.
 */
using System.Collections.Generic;

namespace Services.Statistic
{
	internal class PromoCodeActivation : BaseStatisticImpl, IPromoCodeActivation
	{
		private const string BEGIN_TAG = "beginPromocodeActivation";
		private const string END_TAG = "endPromocodeActivation";
		private bool mInActivationProcess;

		public PromoCodeActivation(ICommonStatistic statistic)
			: base(statistic)
		{
			mInActivationProcess = false;
		}

		#region IPromoCodeActivation

		void IPromoCodeActivation.BeginEnterPromocodeActivation()
		{
			if (mInActivationProcess)
				return;

			mStatistic.PushTimeTracking(BEGIN_TAG);
			var parameters = new Dictionary<string, object>();
			mStatistic.SendEvent(BEGIN_TAG, parameters, StatisticExtraDataFlags.PlayerId |
			                                            StatisticExtraDataFlags.PlayerName |
			                                            StatisticExtraDataFlags.SessionOrderId);
			mInActivationProcess = true;
		}

		void IPromoCodeActivation.EndPromocodeActivation(string promoCode, bool status)
		{
			// Unlike a cancel, this sends even when no activation is open; the duration then comes
			// from the last timer started for this tag, or is -1 if there was none.
			_EndPromocodeActivation(promoCode, status);
		}

		void IPromoCodeActivation.CancelPromocodeActivation()
		{
			if (mInActivationProcess)
			{
				// A cancel is reported as a failed activation with an empty promo code.
				_EndPromocodeActivation(string.Empty, false);
			}
		}
		#endregion

		private void _EndPromocodeActivation(string promoCode, bool status)
		{
			mInActivationProcess = false;
			var durationMs = mStatistic.PopTimeTracking(BEGIN_TAG);

			var param = new Dictionary<string, object>
			                  	{
			                  		{"status", status},
			                  		{"durationMs", durationMs},
			                  		{"promoCode", promoCode}
			                  	};

			mStatistic.SendEvent(END_TAG, param, StatisticExtraDataFlags.PlayerId |
			                                     StatisticExtraDataFlags.PlayerName |
			                                     StatisticExtraDataFlags.SessionOrderId);
		}
	}
}
