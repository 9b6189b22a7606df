using System;
using System.Collections.Generic;
using Shared;
using UnityEngine;

namespace Services.Statistic
{
	public sealed class Statistic : IStatisticProvider, ICommonStatistic
	{
		private readonly MRGS.MRGS mMrgs;
		private readonly DDNAAnalytics mDdna;
		private readonly bool mIsPreInited;
		private readonly IUIStatistic mUiStatistic;
		private readonly IPlayerInfoProvider mPlayerInfoProvider;
		private readonly IPromoCodeActivation mPromoCodeActivation;
		private readonly ISpStatistic mSpStatistic;
		private readonly IBattleStatistic mBattleStatistic;
		private readonly IFacebookStatistic mFacebookStatistic;
		private readonly IAssetStatistic mAssetStatistic;
		private readonly IMetaStatistic mMetaStatistic;
		private readonly IMatchMakerStatistic mMatchMakerStatistic;
		private readonly Dictionary<string, long> mTimeTracker = new Dictionary<string, long>();
		private long mPrevPlayerId;
		private string mPrevUserId;


		public Statistic(IPlayerInfoProvider playerInfo)
		{
			if (Application.isEditor)
			{
				Log.w("Editor mode detected. Statistics will not initialized.");
				
				var dummyStatStub = new DummyStatisticStub();
				mUiStatistic = dummyStatStub;
				mBattleStatistic = dummyStatStub;
				mPromoCodeActivation = dummyStatStub;
				mSpStatistic = dummyStatStub;
				mFacebookStatistic = dummyStatStub;
				mAssetStatistic = dummyStatStub;
				mMetaStatistic = dummyStatStub;
				mMatchMakerStatistic = dummyStatStub;
				mIsPreInited = false;
			}
			else
			{
				mPlayerInfoProvider = playerInfo;
				mUiStatistic = new UIStatisticCollector(this);
				mBattleStatistic = new BattleStatistic(this);
				mPromoCodeActivation = new PromoCodeActivation(this);
				mSpStatistic = new SummonersPowerStat(this);
				mFacebookStatistic = new FacebookStatistic(this);
				mAssetStatistic = new AssetStatistic(this);
				mMetaStatistic = new MetaStatistic(this);
				mMatchMakerStatistic = new MatchMakerStatistic(this);

				mMrgs = new MRGS.MRGS();
				mDdna = new DDNAAnalytics();

				mIsPreInited = true;
				Start();
			}
		}

		#region IStatisticProvider Members

		IUIStatistic IStatisticProvider.UiStatistic
		{
			get { return mUiStatistic; }
		}

		IPromoCodeActivation IStatisticProvider.PromoCodeActivation
		{
			get { return mPromoCodeActivation; }
		}

		ICommonStatistic IStatisticProvider.CommonStatistic
		{
			get { return this; }
		}

		ISpStatistic IStatisticProvider.SummonersPower
		{
			get { return mSpStatistic; }
		}

		IBattleStatistic IStatisticProvider.BattleStatistic
		{
			get { return mBattleStatistic; }
		}

		IFacebookStatistic IStatisticProvider.Facebook
		{
			get { return mFacebookStatistic; }
		}

		IAssetStatistic IStatisticProvider.Assets
		{
			get { return mAssetStatistic; }
		}

		IMetaStatistic IStatisticProvider.Meta
		{
			get { return mMetaStatistic; }
		}

		IMatchMakerStatistic IStatisticProvider.MatchMaker
		{
			get { return mMatchMakerStatistic; }
		}

		#endregion

		#region ICommonStatistic

		string ICommonStatistic.UserID
		{
			get
			{
				if (mIsPreInited == false || mDdna == null || mDdna.Ddna == null)
					return null;

				return !string.IsNullOrEmpty(mDdna.Ddna.UserID) ? mDdna.Ddna.UserID : null;
			}
		}

		string ICommonStatistic.SessionID
		{
			get
			{
				if (mIsPreInited == false || mDdna == null || mDdna.Ddna == null)
					return null;

				return !string.IsNullOrEmpty(mDdna.Ddna.SessionID) ? mDdna.Ddna.SessionID : null;
			}
		}

		void ICommonStatistic.Destroy()
		{
			if (mIsPreInited == false)
				return;

			mMrgs.Destroy();
			mDdna.Destroy();
		}

		void ICommonStatistic.SendEvent(string evt, Dictionary<string, object> param, StatisticExtraDataFlags flags)
		{
			if (mIsPreInited == false)
				return;

			if (Match(flags, StatisticExtraDataFlags.PlayerId))
				param.Add("playerId", mPlayerInfoProvider.PlayerId);

			if (Match(flags, StatisticExtraDataFlags.PlayerName))
				param.Add("playerName", mPlayerInfoProvider.PlayerName);

			if (Match(flags, StatisticExtraDataFlags.FBid))
				param.Add("facebookId", mPlayerInfoProvider.FacebookId);

			if (Match(flags, StatisticExtraDataFlags.SyncPvPBattles))
				param.Add("battlesCount", mPlayerInfoProvider.SyncPvPBattles);

			if (Match(flags, StatisticExtraDataFlags.ASyncPvPBattles))
				param.Add("battlesCount", mPlayerInfoProvider.AsyncPvPBattles);

			if (Match(flags, StatisticExtraDataFlags.PlayerLevel))
				param.Add("userLevel", mPlayerInfoProvider.PlayerLevel);

			if (Match(flags, StatisticExtraDataFlags.SessionOrderId))
				param.Add("sessionOrderId", mPlayerInfoProvider.SessionOrderId);

			mDdna.SendEvent(evt, param);
		}

		void ICommonStatistic.PushTimeTracking(string evt)
		{
			if (mIsPreInited == false)
				return;

			mTimeTracker[evt] = UnixTime.UnixTimeMsNow();
		}

		long ICommonStatistic.PopTimeTracking(string evt)
		{
			if (mIsPreInited == false)
				return -1L;

			long time;
			if(mTimeTracker.TryGetValue(evt, out time))
				return UnixTime.UnixTimeMsNow() - time;

			return -1L;
		}

		void ICommonStatistic.RegisterAccountCompleted(long playerId)
		{
			if (mIsPreInited == false)
				return;

			mMrgs.RegisterAndAuthorizeUser(playerId.ToString());
			SendRegAccount(true);
			if(mPrevPlayerId != 0L || !string.IsNullOrEmpty(mPrevUserId)){
				SendMigrateAccount();
				mPrevPlayerId = 0L;
				mPrevUserId = string.Empty;
			}
		}

		void ICommonStatistic.RegisterAccountFailed()
		{
			if (mIsPreInited == false)
				return;

			SendRegAccount(false);
		}

		void ICommonStatistic.AccountDeleted(long playerId)
		{
			if (mIsPreInited == false)
				return;

			var self = (ICommonStatistic) this;

			mPrevUserId = self.UserID;
			mPrevPlayerId = playerId;

			self.SendEvent("accountDeleted", new Dictionary<string, object>(), StatisticExtraDataFlags.PlayerId);

		}

		void ICommonStatistic.RestartForNewAccount()
		{
			var self = (ICommonStatistic) this;

			Flush();
			self.Destroy();

			Start();
		}

		#endregion
		private bool Match(StatisticExtraDataFlags flags1, StatisticExtraDataFlags flags2)
		{
			return (flags1 & flags2) != 0;
		}

		private void SendRegAccount(bool status)
		{
			ICommonStatistic self = this;
			self.SendEvent("regAccount", new Dictionary<string, object>
			{
				{"status", status}
			}, StatisticExtraDataFlags.PlayerId);
		}

		private void SendGameStarted()
		{
			ICommonStatistic self = this;
			self.SendEvent("gameStarted", new Dictionary<string, object>
			{
				{"clientVersion", Director.Instance.GameConfig.BuildVersion.Get()}
			}, StatisticExtraDataFlags.None);
		}

		private void Start()
		{
			if (mIsPreInited == false)
				return;

#if UNITY_WEBPLAYER
			mMrgs.SetChanel(MrgsDefinesGame.MRGS_WEBPLAYER); 
#else
			mMrgs.Init();
#endif
			var config = Director.Instance.GameConfig;
			mDdna.Init(config.BuildVersion.Get(), config.DDNAEnvKey.Get(), config.DDNACollectUrl.Get(), config.DDNAEngageUrl.Get(),
				GetCorrectedTime);

			SendGameStarted();
		}

		private DateTime? GetCorrectedTime()
		{
			return DateTime.UtcNow;
		}

		private void Flush()
		{
			if (mDdna != null)
				mDdna.Flush();
		}

		private void SendMigrateAccount()
		{
			if (mIsPreInited == false)
				return;
			
			var self = (ICommonStatistic) this;
			self.SendEvent("migrateAccount", new Dictionary<string, object>
			{
				{"prevUserID", mPrevUserId},
				{"prevPlayerId", mPrevPlayerId}
			}, StatisticExtraDataFlags.PlayerId);
		}
	}
}
