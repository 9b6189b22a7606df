/*
 * Drives the client connection on top of ClientEndPoint. ConnectToFrontServer validates its
 * arguments and connects, the peer's Connect status triggers the acknowledge request, and the
 * acknowledge response is queued as a task that raises OnConnectionAcknowledge. Disconnect
 * statuses and server kicks stop the network and raise OnDisconnect with a PhotonSystemMessage.
 * Service must be called every frame: it pumps the endpoint, the 50-second connect timer and the
 * ping figures, then runs the base service. Timer is polled each frame, and NetworkStatData holds
 * the ping figures and the smoothed incoming traffic.
 */
using System;
using Network.Client;
using Network.Core;
using Network.Core.Shared;
using ExitGames.Client.Photon;

namespace Network.Client
{
	
	internal class Timer
	{
		public delegate void onTimer();
		/// <summary>
		/// Only meaningful while _started is set; any value, including a negative one, is valid.
		/// </summary>
		Int32 _startTimeMs = -1;
		bool _started = false;
		
		public Timer(int periodMs)
		{
			this.periodMs = periodMs;
		}
		
		public int periodMs { get; set; }
		public onTimer elapsed { get; set; }
		public bool autoReset = false;
		
		public void start()
		{
			_startTimeMs = currTimeMs();
			_started = true;
		}
		
		Int32 currTimeMs()
		{
			// Milliseconds since year one do not fit in Int32, so the cast wraps; only differences
			// between two readings are meaningful.
			return (Int32)(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
		}
		
		public void stop() { _startTimeMs = 0; _started = false; }
		
		public bool started { get { return _started; } }
		
		// must be called on each frame
		public void service()
		{
			if (!started) return;
			
			Int32 ct = currTimeMs();
			// The subtraction wraps along with the readings, so the interval stays correct across
			// the Int32 overflow, e.g. a start of 2147483600 and a reading of -2147483596 give
			// 100.
			if (unchecked(ct - _startTimeMs) >= periodMs)
			{
				// A one-shot timer stops before elapsed is invoked, so the handler may restart or
				// replace it.
				if (!autoReset) { stop(); }
				if (elapsed != null)
				{
					elapsed();
				}
			}
		}
	}
	
	public struct PhotonSystemMessage
	{
		public enum Type
		{
			TYPE_NORMAL = 0,
			TYPE_CLOSE_REASON,
			DisconnectReason = TYPE_CLOSE_REASON,
		}
		/// <summary>
		/// The peer's statuses under the names the client's disconnect handling uses.
		/// </summary>
		public static class StatusConnection
		{
			public const StatusCode ConnectionTimedOut = StatusCode.TimeoutDisconnect;
		}
		public StatusCode status;
		public CloseReason reason;
		public Type type;
		public string customData;
		
		public PhotonSystemMessage(StatusCode sc, CloseReason rs, string extraData, Type t)
		{
			status = sc;
			reason = rs;
			customData = extraData;
			type = t;
		}

		public override string ToString()
		{
			return string.Format("Type:{0}:Status:{1}:Reason:{2}:Message{3}", type, status, reason, customData);
		}
	}
	
	public class NetworkStatData
	{
		/// <summary>
		/// int.MaxValue marks that there is no measurement, which is the value set while
		/// disconnected.
		/// </summary>
		public int Ping = int.MaxValue;
		public int PingDelta = int.MaxValue;
		
		public double IncomingKb;

		
		public void Clear()
		{
			Ping = int.MaxValue;
			PingDelta = int.MaxValue;
			IncomingKb = 0.0;
		}
	}

	public class ClientNetwork : NetworkBase, IPeerUser, INetworkStatDataProvider
	{
		public delegate void ConnectionAcknowledge();
		public ConnectionAcknowledge OnConnectionAcknowledge;
		
		public delegate void ConnectionDelegate(PhotonSystemMessage data);
		public ConnectionDelegate OnDisconnect;
		
		NetworkStatData mNetworkData = new NetworkStatData();
		
		ClientEndPoint mClientEndPoint;
		
		/// <summary>
		/// Last peer status seen. A disconnect status equal to it is ignored, so OnDisconnect is
		/// raised only once.
		/// </summary>
		StatusCode mLastNetworkStatus = StatusCode.Disconnect;
		string mSecretKey;
		Timer mConnectTimer;
		public ClientNetwork(long playerId, int disconnectTimeout)
		{
			PlayerId = playerId;
			mClientEndPoint = new ClientEndPoint(this, disconnectTimeout);
		}
	
		void IPeerUser.PeerStatusCallback(StatusCode statusCode)
		{
			// Any status, even an unhandled one, ends the connecting phase and cancels the connect
			// timer.
			Connecting = false;
			FinishConnectTimer();
			
			switch (statusCode)
			{
			case StatusCode.Connect:
				mClientEndPoint.SendAcknowledge(PlayerId, mSecretKey, ()=>{ OnAcknowledged(); });
				break;
			case StatusCode.Disconnect:
			case StatusCode.DisconnectByServer:
			case StatusCode.DisconnectByServerUserLimit:
			case StatusCode.DisconnectByServerLogic:
				if (statusCode != mLastNetworkStatus)
				{
					DisconnectInternal(new PhotonSystemMessage(statusCode, CloseReason.UNSPECIFIED_ERROR, string.Empty, PhotonSystemMessage.Type.TYPE_NORMAL));
				}
				break;
			case StatusCode.ExceptionOnConnect:
				// A failed connect attempt is reported with SERVER_SHUTDOWN as the reason.
				DisconnectInternal(new PhotonSystemMessage(statusCode, CloseReason.SERVER_SHUTDOWN, string.Empty, PhotonSystemMessage.Type.TYPE_NORMAL));
				break;
			default:
				DBG.Diagnostics.Assert(false, "Unhandled PeerStatusCallback");
				break;
			}
			
			mLastNetworkStatus = statusCode;
		}
		
		void IPeerUser.ReasonedDisconnect(CloseReason reason, string custmData)
		{
			Log.e("Client connection closed. Reason - {0}, data = {1}", reason, custmData);
			FinishConnectTimer();
			// Recording Disconnect first makes the peer's following Disconnect status be skipped,
			// so the kick is reported once, together with its reason.
			mLastNetworkStatus = StatusCode.Disconnect;
			DisconnectInternal(new PhotonSystemMessage(StatusCode.Disconnect, reason, custmData, PhotonSystemMessage.Type.TYPE_CLOSE_REASON));
		}
		
		void IPeerUser.OnAcknowledeResponse(OnAcknowledge callback)
		{
			#region ThreadTask version
			// The callback goes through EnqueueTask instead of running inside the peer callback.
			EnqueueTask( new ThreadTask(()=>
				{
					if (callback != null) callback();
				}));
			#endregion
		}
	
		void IPeerUser.OnRCall(byte[] data)
		{
			// Adds the payload size to the smoothed incoming rate; a null payload counts as 0
			// bytes.
			ReceivedDataCount(data != null ? data.Length : 0);
			OnRCall(mClientEndPoint, data);
		}
		
		#region implemet IEndSpoint
		public ClientEndPoint ClientEndPoint { get { return mClientEndPoint; } }
		public bool Connected { get { return mClientEndPoint.Connected; } }
		#endregion
		
		#region implement IPeerUser
		public bool Connecting { get; private set; }
		#endregion
		
		//Login info
		protected long PlayerId { get; private set; }
		
		
		public NetworkStatData NetworkStatData
		{
			get {return mNetworkData; }
		}
		
		public string HostName
		{
			get {
				if (mClientEndPoint != null && mClientEndPoint.Peer != null)
					return mClientEndPoint.Peer.ServerAddress;
				return string.Empty;
			}
			
		}
		
		public virtual bool ConnectToFrontServer (string serverAddr, string appName, string secretKey, out string error)
		{
			if (string.IsNullOrEmpty(secretKey))
			{
				error = "Connection secretKey isn't set";
				Log.e(error);
				return false;
			}
			
			if (string.IsNullOrEmpty(serverAddr))
			{
				error = "Connection server addres isn't set";
				Log.e(error);
				return false;
			}
			
			if (string.IsNullOrEmpty(appName))
			{
				error = "Connection server name isn't set";
				Log.e(error);
				return false;
			}
			
			// An open connection is stopped before a new one is attempted.
			if (Connected)
			{
				Stop();
			}
			
			return TryConnect(serverAddr, appName, secretKey, ConnectionProtocol.Tcp, out error);
		}

		//Using in connect routines
		protected bool TryConnect(string serverAddress, string appID, string secretKey, ConnectionProtocol protocolType, out string error)
		{
			error = string.Empty;
			Log.d("Connecting to server {0} {1}", serverAddress, appID);
			bool r = false;
			
			try
			{
				mSecretKey = secretKey;
				Connecting = true;
				
				// Start and the connect timer run only if the endpoint accepted the connect
				// request. An exception clears Connecting and returns false with the message in
				// error.
				r = mClientEndPoint.Connect(serverAddress, appID, protocolType);
				if (r)
				{
					Start();
					InitConnectTimer();
				}
			}
			catch (Exception ex)
			{
				error = string.Format("Connecting error {0}", ex.Message);
				Log.e(error);
				r = false;
				Connecting = false;
			}
			
			if (!r) Log.d("Can not connect");
			
			return r;
		}
		
		private void InitConnectTimer()
		{
			FinishConnectTimer();
			
			// Fires after 50000 ms unless a peer status callback or a server kick cancels it
			// first. When it fires, it stops a connection that is still open.
			mConnectTimer = new Timer(50000);
			mConnectTimer.elapsed += ()=>
			{
				if (Connected) Stop();
				FinishConnectTimer();
			};
			mConnectTimer.start();
		}

		private void FinishConnectTimer()
		{
			if (mConnectTimer != null)
			{
				mConnectTimer.stop();
				mConnectTimer = null;
			}
		}


		protected override void CloseConnection()
		{
			mClientEndPoint.CloseConnection();
			OnCloseConnection();
		}
		
		public override void Stop()
		{
			base.Stop();
			mNetworkData.Clear();
			CloseConnection();
		}
		
		public override void Service()
		{
			mClientEndPoint.Service();
			
			if (mConnectTimer != null) mConnectTimer.service();
			
			PingService();
			
			base.Service();
		}
		
		public void Send(byte[] data)
		{
			mClientEndPoint.SendData(data);
		}
		
		protected virtual void OnCloseConnection()
		{
			Log.i("Client connection closed");
		}
		
		protected virtual void OnAcknowledged()
		{
			Log.i("Client acknowledged.");
			if (OnConnectionAcknowledge != null) OnConnectionAcknowledge();
		}
		
		void DisconnectInternal(PhotonSystemMessage message)
		{
			// OnDisconnect is raised after Stop, so its handlers see the connection already
			// closed.
			Stop();
			if (OnDisconnect != null) OnDisconnect(message);
		}
		
		void PingService()
		{
			int dataPing = int.MaxValue;
			int dataPingDelta = int.MaxValue;
			
			if (mClientEndPoint.Connected)
			{
				// The ping figures are half of the round trip, e.g. a 120 ms round trip with 30 ms
				// variance gives Ping 60 and PingDelta 15.
				dataPing = mClientEndPoint.RoundTripTime/2;
				dataPingDelta = mClientEndPoint.RoundTripTimeVariance/2;
			}
			
			mNetworkData.Ping = dataPing;
			mNetworkData.PingDelta = dataPingDelta;
		}
		
		protected void ReceivedDataCount(int count)
		{
			// Exponential moving average that gives the new sample a weight of 0.1, e.g. starting
			// from 0, one 2048-byte message gives 0.2 and a second gives 0.38.
			mNetworkData.IncomingKb = mNetworkData.IncomingKb * 0.9 + (count / 1024d) * 0.1;
		}
		
		public virtual void ClearRecipients()
		{
			OnConnectionAcknowledge = null;
			OnDisconnect = null;
		}
	}
}
