// Stand-in for a Photon server: the server side of the framing in Framing.cs, for the game server stand-in.
// Accepts TCP connections, answers the peer's init and keep-alive pings, and hands operations to a handler,
// one thread per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;

namespace Photon.Server
{
	public interface IServerPeerHandler
	{
		void OnConnect(ServerPeer peer);
		void OnOperationRequest(ServerPeer peer, byte operationCode, Dictionary<byte, object> parameters);
		void OnDisconnect(ServerPeer peer);
	}

	public class PeerListener
	{
		readonly TcpListener mListener;
		readonly IServerPeerHandler mHandler;
		readonly List<ServerPeer> mPeers = new List<ServerPeer>();
		volatile bool mStopped;

		public PeerListener(IPAddress address, int port, IServerPeerHandler handler)
		{
			mListener = new TcpListener(address, port);
			mHandler = handler;
		}

		/// <summary>
		/// The bound port (the one chosen by the system when 0 was asked).
		/// </summary>
		public int Port
		{
			get { return ((IPEndPoint)mListener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			mListener.Start();
			new Thread(AcceptLoop) { IsBackground = true, Name = "PeerListener" }.Start();
		}

		public void Stop()
		{
			mStopped = true;
			mListener.Stop();
			lock (mPeers)
			{
				foreach (var p in mPeers.ToArray())
					p.Disconnect();
			}
		}

		void AcceptLoop()
		{
			while (!mStopped)
			{
				TcpClient client;
				try
				{
					client = mListener.AcceptTcpClient();
				}
				catch (Exception)
				{
					return;
				}
				client.NoDelay = true;
				var peer = new ServerPeer(client);
				lock (mPeers)
					mPeers.Add(peer);
				new Thread(() => Run(peer)) { IsBackground = true, Name = "ServerPeer" }.Start();
			}
		}

		void Run(ServerPeer peer)
		{
			bool initialized = false;
			try
			{
				while (true)
				{
					Frame f = Framing.ReadOne(peer.Stream);
					if (f == null)
						break;
					switch (f.Kind)
					{
						case FrameKind.Init:
							peer.ApplicationId = f.Parameters[0] as string;
							peer.Send(FrameKind.InitResponse, 0, 0, null);
							initialized = true;
							mHandler.OnConnect(peer);
							break;
						case FrameKind.Ping:
							peer.Send(FrameKind.Pong, 0, 0, f.Parameters);
							break;
						case FrameKind.Operation:
							if (initialized)
								mHandler.OnOperationRequest(peer, f.Code, f.Parameters);
							break;
					}
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException)
			{
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Peer {0} dropped: {1}", peer.RemoteEndPoint, e);
			}
			peer.Disconnect();
			lock (mPeers)
				mPeers.Remove(peer);
			if (initialized)
				mHandler.OnDisconnect(peer);
		}
	}

	public class ServerPeer
	{
		readonly TcpClient mClient;
		readonly object mSendLock = new object();

		internal ServerPeer(TcpClient client)
		{
			mClient = client;
			Stream = client.GetStream();
			RemoteEndPoint = client.Client.RemoteEndPoint;
		}

		internal readonly NetworkStream Stream;

		public EndPoint RemoteEndPoint { get; private set; }
		public string ApplicationId { get; internal set; }

		/// <summary>
		/// Free for the handler: whatever it keeps per connection.
		/// </summary>
		public object UserData;

		public bool Connected
		{
			get { return mClient.Connected; }
		}

		public void SendOperationResponse(byte operationCode, short returnCode, Dictionary<byte, object> parameters)
		{
			Send(FrameKind.OperationResponse, operationCode, returnCode, parameters);
		}

		public void SendEvent(byte eventCode, Dictionary<byte, object> parameters)
		{
			Send(FrameKind.Event, eventCode, 0, parameters);
		}

		public void Disconnect()
		{
			mClient.Close();
		}

		internal void Send(FrameKind kind, byte code, short returnCode, Dictionary<byte, object> parameters)
		{
			byte[] bytes = Framing.Write(kind, code, returnCode, parameters);
			lock (mSendLock)
			{
				try
				{
					Stream.Write(bytes, 0, bytes.Length);
				}
				catch (Exception)
				{
					// A closed connection ends its read loop, which reports it.
				}
			}
		}
	}
}
