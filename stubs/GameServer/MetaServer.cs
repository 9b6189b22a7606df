// Stand-in for the game's meta (front) server: Photon-replacement connections on 127.0.0.1 that acknowledge
// with the player id and the key of the last login, then exchange meta messages as GAME_DATA / RCALL.
using System;
using System.Collections.Generic;
using System.Net;
using Common.MetaGame;
using Network.Core;
using Network.Core.Operations;
using Photon.Server;
using Shared.BinarySerializer;
using Shared.Protocol;

namespace GameServer
{
	/// <summary>
	/// One acknowledged meta connection of a player.
	/// </summary>
	public class MetaSession
	{
		public ServerPeer Peer;
		public Player Player;

		/// <summary>
		/// A meta message to the client: the answer to its request, or a push.
		/// </summary>
		public void Send(MetaCommand command, byte subCommand, Error state, IDataStruct data)
		{
			var message = new MetaMessageResponse(data, command, subCommand, state);
			byte[] bytes = ProtocolSerializer.toArray(ref message);
			Peer.SendEvent((byte)OperationCode.RCALL, new Dictionary<byte, object> { { (byte)DataContainerKey.DataBytes, bytes } });
		}

		public void Push(MetaCommand command, byte subCommand, IDataStruct data)
		{
			Send(command, subCommand, Error.OK, data);
		}

		/// <summary>
		/// Tells the client why, then closes the connection.
		/// </summary>
		public static void Close(ServerPeer peer, CloseReason reason, string data)
		{
			peer.SendEvent((byte)OperationCode.CLOSE_CONNECTION, new Dictionary<byte, object>
			{
				{ (byte)DataContainerKey.CloseReason, (byte)reason }, { (byte)DataContainerKey.CustomData, data ?? string.Empty },
			});
			peer.Disconnect();
		}
	}

	public class MetaServer : IServerPeerHandler
	{
		readonly Server mServer;
		readonly PeerListener mListener;

		public MetaServer(Server server, int port)
		{
			mServer = server;
			mListener = new PeerListener(IPAddress.Parse(Server.Host), port, this);
		}

		public int Port
		{
			get { return mListener.Port; }
		}

		public void Start()
		{
			mListener.Start();
		}

		public void Stop()
		{
			mListener.Stop();
		}

		void IServerPeerHandler.OnConnect(ServerPeer peer)
		{
		}

		void IServerPeerHandler.OnOperationRequest(ServerPeer peer, byte operationCode, Dictionary<byte, object> parameters)
		{
			switch ((OperationCode)operationCode)
			{
				case OperationCode.CLIENT_ACKNOWLEDGE:
					Acknowledge(peer, parameters);
					break;
				case OperationCode.GAME_DATA:
					var session = peer.UserData as MetaSession;
					if (session == null)
					{
						MetaSession.Close(peer, CloseReason.UNSPECIFIED_ERROR, "Not acknowledged");
						return;
					}
					mServer.Meta.Handle(session, parameters[(byte)DataContainerKey.DataBytes] as byte[]);
					break;
			}
		}

		void IServerPeerHandler.OnDisconnect(ServerPeer peer)
		{
			var session = peer.UserData as MetaSession;
			if (session == null)
				return;
			lock (mServer.Players.Sync)
			{
				if (session.Player.Session == session)
				{
					session.Player.Session = null;
					mServer.Meta.Disconnected(session.Player);
				}
			}
		}

		void Acknowledge(ServerPeer peer, Dictionary<byte, object> parameters)
		{
			object id, key, hash;
			parameters.TryGetValue((byte)CustomOpAuthenticateParameterAcronym.PlayerId, out id);
			parameters.TryGetValue((byte)CustomOpAuthenticateParameterAcronym.SecretKey, out key);
			parameters.TryGetValue((byte)CustomOpAuthenticateParameterAcronym.ProtocolHash, out hash);

			if (hash as string != ProtocolVersion.PROTOCOL_HASH)
			{
				MetaSession.Close(peer, CloseReason.PROTOCOLS_MISMATCH, "Protocol mismatch");
				return;
			}
			Player player = id is long ? mServer.Players.ById((long)id) : null;
			MetaSession old = null;
			var session = new MetaSession { Peer = peer, Player = player };
			lock (mServer.Players.Sync)
			{
				if (player == null || player.Key == null || player.Key != key as string)
					player = null;
				else
				{
					old = player.Session;
					player.Session = session;
				}
			}
			if (player == null)
			{
				MetaSession.Close(peer, CloseReason.UNSPECIFIED_ERROR, "Unknown player or key");
				return;
			}
			// A second connection of the same player takes over; the first is closed.
			if (old != null)
				MetaSession.Close(old.Peer, CloseReason.Normal, "Connected from elsewhere");
			peer.UserData = session;
			peer.SendOperationResponse((byte)OperationCode.CLIENT_ACKNOWLEDGE, 0, new Dictionary<byte, object>());
			lock (mServer.Players.Sync)
			{
				if (player.Session == session)
					mServer.Meta.PushContext(player);
			}
		}
	}
}
