/*
 * Swallows every statistic call without effect, standing in for the real collectors when the
 * Statistic service runs in the Unity editor; its constructor then assigns this one object to all
 * of its collector fields. Every interface member is implemented explicitly with an empty body, so
 * callers can use it through any of these interfaces without null checks.
 */
using Shared;
using static Shared.Battle.Common;
using Shared.Meta;
using static UISystem.Constants;

namespace Services.Statistic
{
	/// <summary>
	/// Unlike the real collectors it takes no ICommonStatistic, so it keeps no time tracking and
	/// holds no state, and its Begin and End calls need no pairing or order.
	/// </summary>
	internal class DummyStatisticStub : IUIStatistic, IPromoCodeActivation,
		IBattleQualityStatistic, ISpStatistic, IBattleStatistic, IFacebookStatistic,
		IAssetStatistic, IMetaStatistic, IMatchMakerStatistic
	{
		#region IUIStatistic

		void IUIStatistic.ShowWindow(WindowType windowType, string extraData)
		{
		}

		void IUIStatistic.HideWindow(WindowType windowType)
		{
		}

		void IUIStatistic.BeginDailyEvent(string tag)
		{
		}

		void IUIStatistic.EndDailyEvent(string url, bool status)
		{
		}

		#endregion

		#region IBattleQualityStatistic

		/// <summary>
		/// Drops the battle dashboard without reading it, so no quality event is produced.
		/// </summary>
		void IBattleQualityStatistic.SendQualityStatistic(Shared.Battle.IDashboard dashboard, long battleId, BattleType type)
		{
		}

		#endregion
		#region IBattleStatistic

		/// <summary>
		/// Unlike BattleStatistic, it stores no host name, so statData is never read.
		/// </summary>
		void IBattleStatistic.BeginBattle(Shared.Battle.PlayerData player, BattleType type, long battleId, int teamId,
			Shared.Battle.Common.Descriptions AllDescriptions, Shared.Battle.Common.SummonersPowerDescriptions summonersPower,
			global::Network.Client.INetworkStatDataProvider statData)
		{
		}

		void IBattleStatistic.EndSyncBattle(Shared.Battle.PlayerData player, long playerId, BattleResult result,
			BattleType type, Shared.Battle.Common.Descriptions AllDescriptions,
			Shared.Battle.Common.SummonersPowerDescriptions summonersPower)
		{
		}

		void IBattleStatistic.EndAsyncBattle(Shared.Battle.PlayerData player, long playerId, BattleResult result,
			BattleType type, Shared.Battle.Common.Descriptions AllDescriptions,
			Shared.Battle.Common.SummonersPowerDescriptions summonersPower)
		{
		}
		#endregion

		#region IPromoCodeActivation

		/// <summary>
		/// The promo code flow keeps no in-progress flag here, so Begin, End and Cancel all do
		/// nothing.
		/// </summary>
		void IPromoCodeActivation.BeginEnterPromocodeActivation()
		{
		}

		void IPromoCodeActivation.EndPromocodeActivation(string promoCode, bool status)
		{
		}

		void IPromoCodeActivation.CancelPromocodeActivation()
		{
		}

		#endregion
		#region ISpStatistic

		void ISpStatistic.BeginSpChange(BattleType type, long battleId, short heroId)
		{
		}

		void ISpStatistic.EndSpChange(BattleType type, long battleId, short heroId, bool status, ISummonersPower sp)
		{
		}

		#endregion
		#region IFacebookStatistic

		void IFacebookStatistic.BeginConnect(int countNumber)
		{
		}

		void IFacebookStatistic.EndConnect(bool status, string email, string fbId)
		{
		}

		void IFacebookStatistic.BeginFriendsInvite()
		{
		}

		void IFacebookStatistic.EndFriendsInvite(bool status, string extraData, int invitesCount)
		{
		}

		#endregion
		

		#region IAssetStatistic

		/// <summary>
		/// Bundle loads are neither timed nor reported, so download size and progress are ignored.
		/// </summary>
		void IAssetStatistic.BeginBundleLoad(bool fromInet, string name, bool isWiFi)
		{
		}

		void IAssetStatistic.EndBundleLoad(bool status, bool fromInet, string name, bool isWiFi, ulong downloadSize, float progress)
		{
		}

		#endregion



		#region IMetaStatistic

		void IMetaStatistic.BeginConnectMeta(string host)
		{
		}

		void IMetaStatistic.EndConnectMeta(string host, bool status)
		{
		}

		#endregion

		#region IMatchMakerStatistic

		/// <summary>
		/// Matchmaking begin, end and accept are all ignored, including the duplicate-begin guard
		/// that the real collector keeps.
		/// </summary>
		void IMatchMakerStatistic.BeginMatchmaking(BattleType battleType, Shared.Protocol.MatchMakerBasketType basketType, long avgTime)
		{
		}

		void IMatchMakerStatistic.EndMatchmaking(BattleType battleType)
		{
		}

		void IMatchMakerStatistic.AcceptMatch(BattleType battleType, bool status, long battleId)
		{
		}

		#endregion
	}
}
