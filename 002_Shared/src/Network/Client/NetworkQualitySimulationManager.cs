/*
 * Randomly switches a connected endpoint between normal lag and bad-channel lag. Update, called
 * with the elapsed time, either counts down an active bad-channel period or draws whether to start
 * a new one.
 */
using ExitGames.Client.Photon;
using System;
using Shared;

namespace Network.Client
{
	public class NetworkQualitySimulationManager
	{
		private NetworkQualityParameters mNetworkQuality = null;
		private ClientEndPoint mCEP = null;
		private System.Random mRrndGen = new System.Random();
		private DeltaTime mBadChannelTime = DeltaTime.Zero;
			
		public NetworkQualitySimulationManager(ClientEndPoint cep)
		{
			mCEP = cep;
		}
	
		public int Ping
		{
			get { return mNetworkQuality == null ? 0 : mNetworkQuality.Ping; }
		}
		public int Jitter
		{
			get { return mNetworkQuality == null ? 0 : mNetworkQuality.Jitter;;
			}
		}
		
		public void SetNetworkQualityParam(NetworkQualityParameters param)
		{			
			// Settings change only while connected; otherwise the call is ignored and the old
			// settings stay.
			if (!mCEP.Connected) return;
			
			if (mNetworkQuality != null) mNetworkQuality.SetBadChannelLag(false, mCEP);
			
			mNetworkQuality = param;
			
			if (param != null) param.SetBadChannelLag(false, mCEP);
		}
		
		public void Update(DeltaTime deltaTime)
		{
			if (mNetworkQuality == null || !mCEP.Connected)
				return;
			
			if (mBadChannelTime.MilliSeconds > 0)
			{
				// Going below zero ends the period and restores normal lag.
				mBadChannelTime -= deltaTime;
				if (mBadChannelTime.MilliSeconds < 0)
				{
					mBadChannelTime = DeltaTime.Zero;
						
					if (mNetworkQuality.UseBadChannelLag)
					{
						mNetworkQuality.SetBadChannelLag(false, mCEP);
					}
				}
				else
					return;
			}
			
			if (mNetworkQuality.BadChannelPercent > 0)
			{
				int val = mRrndGen.Next(0, 100);
				// A draw matches when it is a multiple of BadChannelPercent, e.g. 25 matches 0,
				// 25, 50 and 75, so 4 of 100 draws start a period lasting BadChannelLag ms.
				bool usebcl = (val % mNetworkQuality.BadChannelPercent) == 0;
				
				if (usebcl)
                {
                	mBadChannelTime = DeltaTime.FromMiliseconds(mNetworkQuality.BadChannelLag);
                }
				
				if (mNetworkQuality.UseBadChannelLag != usebcl)
				{
					mNetworkQuality.SetBadChannelLag(usebcl, mCEP);
				}
			}
		}
	}
}
