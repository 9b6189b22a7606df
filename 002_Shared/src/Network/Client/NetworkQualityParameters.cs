/*
 * Holds the simulated network settings that ClientEndPoint.SetNetworkSimulation applies. While the
 * bad-channel flag is set, Ping reports BadChannelLag instead of the configured ping.
 */
using ExitGames.Client.Photon;

namespace Network.Client
{
	public class NetworkQualityParameters
	{
		public NetworkQualityParameters() { }
		
		public NetworkQualityParameters(int ping, int jitter, int badChannelLag, int badChannelPercent)
		{
			Ping = ping;
			Jitter = jitter;
			BadChannelLag = badChannelLag;
			BadChannelPercent = badChannelPercent;
			
			// Lag simulation is switched on only when both ping and jitter are positive.
			mSimulateLags = ping > 0 && jitter > 0;
		}
		
		public int Ping
		{
			get { return UseBadChannelLag ? BadChannelLag : mPing; }
			private set { mPing = value; }
		}
		
		public int Jitter
		{
			get;
			private set;
		}
		
		public int BadChannelLag
		{
			get;
			private set;
		}
		
		public int BadChannelPercent
		{
			get;
			private set;
		}
		
		public bool UseBadChannelLag
		{
			get;
			private set;
		}
		
		public void SetBadChannelLag(bool bFlag, ClientEndPoint cep)
		{
			bool bChanged = UseBadChannelLag != bFlag;
			
			UseBadChannelLag = bFlag;
			
			// The endpoint is updated only when the flag actually changes, so repeated calls with
			// the same value have no effect.
			if (bChanged && cep != null)
			{
				cep.SetNetworkSimulation(this);
			}
		}
		
		private int mPing = 0;	// do not use direct. Ping property returns value taking into account the state of bad channel
		
		public bool mSimulateLags = false;
	}
}
