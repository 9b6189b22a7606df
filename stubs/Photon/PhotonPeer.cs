// Stand-in for the Photon client library (ExitGames.Client.Photon): PhotonPeer over a real TCP socket with the framing of Framing.cs.
// Everything is driven from Service(): connecting, sending keep-alive pings, reading and dispatching to the listener.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ExitGames.Client.Photon
{
	public class PhotonPeer
	{
		/// <summary>
		/// Milliseconds between keep-alive pings; each answer moves TimestampOfLastSocketReceive and measures RoundTripTime.
		/// </summary>
		const int PingInterval = 1000;

		readonly IPhotonPeerListener mListener;
		Socket mSocket;
		Task mConnectTask;
		string mAppId;
		bool mLost;
		bool mDisconnectPending;
		int mLastPing;
		byte[] mReceiveBuffer = new byte[64 * 1024];
		int mReceived;
		readonly List<Frame> mIncoming = new List<Frame>();
		readonly List<Frame> mOutgoing = new List<Frame>();
		readonly NetworkSimulationSet mSimulation = new NetworkSimulationSet();

		public PhotonPeer(IPhotonPeerListener listener, ConnectionProtocol protocolType)
		{
			mListener = listener;
			DisconnectTimeout = 10000;
			WarningSize = 100;
		}

		public PeerStateValue PeerState { get; private set; }
		public string ServerAddress { get; private set; }
		public int RoundTripTime { get; private set; }
		public int RoundTripTimeVariance { get; private set; }
		public int TimestampOfLastSocketReceive { get; private set; }
		public int DisconnectTimeout { get; set; }
		public int WarningSize { get; set; }
		public bool IsSimulationEnabled { get; set; }

		public NetworkSimulationSet NetworkSimulationSettings
		{
			get { return mSimulation; }
		}

		/// <summary>
		/// Starts connecting to "host:port"; the outcome arrives through OnStatusChanged from Service().
		/// </summary>
		public bool Connect(string serverAddress, string applicationName)
		{
			if (PeerState != PeerStateValue.Disconnected || string.IsNullOrEmpty(serverAddress))
				return false;
			int colon = serverAddress.LastIndexOf(':');
			int port;
			if (colon <= 0 || !int.TryParse(serverAddress.Substring(colon + 1), out port))
				return false;

			ServerAddress = serverAddress;
			mAppId = applicationName ?? string.Empty;
			mLost = false;
			mDisconnectPending = false;
			mReceived = 0;
			mIncoming.Clear();
			mOutgoing.Clear();
			TimestampOfLastSocketReceive = 0;
			RoundTripTime = 0;
			RoundTripTimeVariance = 0;
			mSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
			mSocket.NoDelay = true;
			mConnectTask = mSocket.ConnectAsync(serverAddress.Substring(0, colon), port);
			PeerState = PeerStateValue.Connecting;
			return true;
		}

		public void Disconnect()
		{
			if (PeerState == PeerStateValue.Disconnected)
				return;
			Close();
			mDisconnectPending = true;
		}

		public bool OpCustom(byte customOpCode, Dictionary<byte, object> customOpParameters, bool sendReliable)
		{
			if (PeerState != PeerStateValue.Connected)
				return false;
			Send(FrameKind.Operation, customOpCode, customOpParameters);
			return true;
		}

		public void Service()
		{
			// As Photon does, a Disconnect() is reported by the next Service().
			if (mDisconnectPending)
			{
				mDisconnectPending = false;
				mListener.OnStatusChanged(StatusCode.Disconnect);
			}
			if (PeerState == PeerStateValue.Disconnected)
				return;

			if (mConnectTask != null)
			{
				if (!mConnectTask.IsCompleted)
					return;
				bool failed = mConnectTask.IsFaulted || mConnectTask.IsCanceled;
				mConnectTask = null;
				if (failed)
				{
					Close();
					mListener.OnStatusChanged(StatusCode.ExceptionOnConnect);
					return;
				}
				Send(FrameKind.Init, 0, new Dictionary<byte, object> { { 0, mAppId } });
			}

			int now = SupportClass.GetTickCount();
			for (int i = 0; i < mOutgoing.Count && !mLost; i++)
			{
				if (now - mOutgoing[i].Due < 0)
					break;
				Write(mOutgoing[i].Bytes);
				mOutgoing.RemoveAt(i--);
			}

			Receive();

			Socket socket = mSocket;
			now = SupportClass.GetTickCount();
			while (mIncoming.Count > 0 && mSocket == socket && now - mIncoming[0].Due >= 0)
			{
				Frame f = mIncoming[0];
				mIncoming.RemoveAt(0);
				Dispatch(f);
			}
			// What arrived before the connection was lost is dispatched first.
			if (mLost && mSocket == socket && mIncoming.Count == 0)
			{
				Close();
				mListener.OnStatusChanged(StatusCode.DisconnectByServer);
				return;
			}

			if (PeerState == PeerStateValue.Connected && mSocket == socket && now - mLastPing >= PingInterval)
			{
				mLastPing = now;
				Send(FrameKind.Ping, 0, new Dictionary<byte, object> { { 0, now } });
			}
		}

		void Dispatch(Frame f)
		{
			switch (f.Kind)
			{
				case FrameKind.InitResponse:
					PeerState = PeerStateValue.Connected;
					mLastPing = SupportClass.GetTickCount() - PingInterval;
					mListener.OnStatusChanged(StatusCode.Connect);
					break;
				case FrameKind.OperationResponse:
					mListener.OnOperationResponse(new OperationResponse { OperationCode = f.Code, ReturnCode = f.ReturnCode, Parameters = f.Parameters });
					break;
				case FrameKind.Event:
					mListener.OnEvent(new EventData { Code = f.Code, Parameters = f.Parameters });
					break;
				case FrameKind.Pong:
					int rtt = SupportClass.GetTickCount() - (int)f.Parameters[0];
					if (RoundTripTime == 0)
						RoundTripTime = rtt;
					RoundTripTimeVariance = (RoundTripTimeVariance * 3 + Math.Abs(rtt - RoundTripTime)) / 4;
					RoundTripTime = (RoundTripTime * 3 + rtt) / 4;
					break;
			}
		}

		void Receive()
		{
			try
			{
				while (!mLost && mSocket.Available > 0)
				{
					if (mReceived == mReceiveBuffer.Length)
						Array.Resize(ref mReceiveBuffer, mReceiveBuffer.Length * 2);
					mReceived += mSocket.Receive(mReceiveBuffer, mReceived, mReceiveBuffer.Length - mReceived, SocketFlags.None);
					TimestampOfLastSocketReceive = SupportClass.GetTickCount();
				}
				// Readable with nothing to read: the server closed the connection.
				if (mSocket.Poll(0, SelectMode.SelectRead) && mSocket.Available == 0)
					mLost = true;
			}
			catch (SocketException)
			{
				mLost = true;
			}

			var frames = new List<Frame>();
			int used;
			try
			{
				used = Framing.Read(mReceiveBuffer, mReceived, frames);
			}
			catch (System.IO.InvalidDataException)
			{
				mLost = true;
				return;
			}
			Buffer.BlockCopy(mReceiveBuffer, used, mReceiveBuffer, 0, mReceived - used);
			mReceived -= used;
			int due = SupportClass.GetTickCount() + (IsSimulationEnabled ? mSimulation.IncomingLag : 0);
			foreach (Frame f in frames)
			{
				f.Due = due;
				mIncoming.Add(f);
			}
		}

		void Send(FrameKind kind, byte code, Dictionary<byte, object> parameters)
		{
			byte[] bytes = Framing.Write(kind, code, 0, parameters);
			if (bytes.Length > WarningSize && kind == FrameKind.Operation)
				mListener.DebugReturn(DebugLevel.WARNING, string.Format("Operation {0} is {1} bytes, more than WarningSize {2}", code, bytes.Length, WarningSize));
			if (IsSimulationEnabled && mSimulation.OutgoingLag > 0)
				mOutgoing.Add(new Frame { Bytes = bytes, Due = SupportClass.GetTickCount() + mSimulation.OutgoingLag });
			else
				Write(bytes);
		}

		void Write(byte[] bytes)
		{
			try
			{
				mSocket.Send(bytes);
			}
			catch (SocketException)
			{
				// Reported as a lost connection by the next Service().
				mLost = true;
			}
		}

		void Close()
		{
			PeerState = PeerStateValue.Disconnected;
			mConnectTask = null;
			mIncoming.Clear();
			mOutgoing.Clear();
			try
			{
				mSocket.Close();
			}
			catch (Exception)
			{
			}
			mSocket = null;
		}
	}
}
