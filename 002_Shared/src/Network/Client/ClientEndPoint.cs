/*
 * Wraps a Photon peer for the client. Connect builds a fresh peer after tearing down any old one,
 * Service pumps it each frame, and sends go through OpCustom using a reusable parameter map.
 * Incoming events, responses and status changes arrive through the IPhotonPeerListener methods and
 * are forwarded to the IPeerUser given at construction: remote calls go to OnRCall, server kicks
 * to ReasonedDisconnect and status changes to PeerStatusCallback. The acknowledge callback is held
 * from SendAcknowledge until the acknowledge response arrives or the peer is torn down.
 */
using System.Collections.Generic;
using Network.Core;
using Network.Core.Operations;
using ExitGames.Client.Photon;

namespace Network.Client
{
	//Creates connection.
	public class ClientEndPoint : IEndPoint, IPhotonPeerListener
	{
		public PhotonPeer Peer { get { return mPeer; } }
		/// <summary>
		/// Both return 0 when no peer exists, that is before Connect or after a disconnect.
		/// </summary>
		public int RoundTripTime { get { return mPeer == null ? 0 : mPeer.RoundTripTime; } }
		public int RoundTripTimeVariance { get { return mPeer == null ? 0 : mPeer.RoundTripTimeVariance; } }

		private PhotonPeer mPeer;
		private readonly IPeerUser mUser;
		private OnAcknowledge mAcknowledgeCallback;
		/// <summary>
		/// Shared parameter map for byte-array sends. Its DataBytes key is added once in the
		/// constructor, and only the value is swapped for each send.
		/// </summary>
		private readonly Dictionary<byte, object> mData = new Dictionary<byte, object>();
		
		int disconnectTimeout;
		/// <summary>
		/// True only when Connect was asked for UDP, and passed to OpCustom as the reliability flag
		/// of every send.
		/// </summary>
		bool mRealibility;
		
		public ClientEndPoint(IPeerUser stateUser, int disconnectTimeout)
		{
			mUser = stateUser;
			this.disconnectTimeout = disconnectTimeout;
			mData.Add((byte)DataContainerKey.DataBytes, null);
		}
		
		public bool Connect (string serverAddress, string appID, ExitGames.Client.Photon.ConnectionProtocol protocolType)
		{
			// Any previous peer is disconnected and its pending acknowledge callback dropped
			// before a new peer replaces it.
			DisconnectInternal();
            mRealibility = protocolType == ConnectionProtocol.Udp ? true : false;
			
			mPeer = new PhotonPeer(this, ConnectionProtocol.Tcp);
			mPeer.WarningSize = 1000;
		    mPeer.DisconnectTimeout = disconnectTimeout;
         	SetNetworkSimulation(null);
		
			return mPeer.Connect(serverAddress, appID);
		}
		
		public void SendAcknowledge(long playerId, string secretKey, OnAcknowledge callback)
		{
			mAcknowledgeCallback = callback;
			var data = new Dictionary<byte, object>
			{
				{(byte)CustomOpAuthenticateParameterAcronym.PlayerId, playerId},
				{(byte)CustomOpAuthenticateParameterAcronym.SecretKey, secretKey ?? string.Empty},
				{(byte)CustomOpAuthenticateParameterAcronym.ProtocolHash, ProtocolVersion.PROTOCOL_HASH},
			};
			SendOperation(OperationCode.CLIENT_ACKNOWLEDGE, data);
		}
		
		public void SetNetworkSimulation(NetworkQualityParameters par)
		{
			if (mPeer == null) return;
			
			if (par == null)
			{
				mPeer.IsSimulationEnabled = false;
				return;
			}
			
			mPeer.IsSimulationEnabled = par.mSimulateLags;
			NetworkSimulationSet s = mPeer.NetworkSimulationSettings;		
			// The simulated ping is split evenly between the two directions, e.g. Ping 200 gives
			// 100 ms incoming and 100 ms outgoing lag.
			s.IncomingLag = s.OutgoingLag = par.Ping / 2;
		}
		
		public bool Connected { get { return mPeer == null ? false : mPeer.PeerState == PeerStateValue.Connected; } }
		
		public void Service()
		{
			if (mPeer == null) return;
			
			// A peer that has received something but then heard nothing for longer than
			// DisconnectTimeout ms is torn down here. Later calls return early at the null check
			// until Connect runs again.
			if (mPeer.TimestampOfLastSocketReceive > 0 && SupportClass.GetTickCount() - mPeer.TimestampOfLastSocketReceive > mPeer.DisconnectTimeout)
			{
				DisconnectInternal();
				return;
			}
			
			mPeer.Service();
		}
		
		public void SendData(byte[] data)
		{
			// Connected is false when no peer exists, so this send never reaches a null peer.
			if (Connected)
				SendOperation(OperationCode.GAME_DATA, data);
		}

		public void CloseConnection()
		{
			DisconnectInternal();
		}

		//Send operation to user. In case if we know that data will not be changed anymore
		private bool SendOperation(OperationCode opCode, byte[] data)
		{
			// The array is put in only for the send and cleared afterwards, so the shared map does
			// not keep it between sends.
			mData[(byte)DataContainerKey.DataBytes] = data;
			bool r = SendOperation(opCode, mData);
			mData[(byte)DataContainerKey.DataBytes] = null;
			return r;
		}

		private bool SendOperation(OperationCode code, Dictionary<byte, object> data)
		{
			return mPeer.OpCustom((byte)code, data, mRealibility);
		}
		
		private void DisconnectInternal()
		{
			if (mPeer != null)
			{
				// Errors from disconnecting are swallowed, so the peer reference and the callback
				// are always cleared.
				try
				{
					mPeer.Disconnect();
				}
				catch (System.Exception)
				{
				}
			}
			mPeer = null;
			mAcknowledgeCallback = null;
		}

		#region implement Photon interface IPhotonPeerListener
		void IPhotonPeerListener.DebugReturn(DebugLevel level, string message)
		{
			switch (level)
			{
				case DebugLevel.ERROR:
					Log.e(message);
					break;
				case DebugLevel.WARNING:
					Log.w(message);
					break;
				default:
					Log.d(message);
					break;
			}
		}
		void IPhotonPeerListener.OnEvent(EventData photonEventData)
		{
			switch ((OperationCode)photonEventData.Code)
			{
				case OperationCode.RCALL:
				{
					var pEventDataContainer = photonEventData.Parameters;
					var msg = (byte[])pEventDataContainer[(byte)DataContainerKey.DataBytes];
					mUser.OnRCall(msg);
				}
				break;
				
				case OperationCode.CLOSE_CONNECTION:
				{
					var p = photonEventData.Parameters;
					var reason = (CloseReason)(byte)p[(byte)DataContainerKey.CloseReason];
					var data = (string)p[(byte)DataContainerKey.CustomData];
					HandleKickClient(reason, data);
				}
				break;
				default:
					Log.e("Unknown event code {0}", (OperationCode)photonEventData.Code);
				break;
			}
		}
		void IPhotonPeerListener.OnOperationResponse(OperationResponse operationResponse)
		{
			switch ((OperationCode)operationResponse.OperationCode)
			{
				case OperationCode.CLIENT_ACKNOWLEDGE:
					HandleAcknoledgeResponse(operationResponse.ReturnCode, operationResponse.Parameters);
					break;
				default:
					break;
			}
		}
		void IPhotonPeerListener.OnStatusChanged(StatusCode statusCode)
		{
			mUser.PeerStatusCallback(statusCode);
		}
		#endregion
		
		private void HandleKickClient(CloseReason reason, string data)
		{
			Log.e("Got close reason - {0}", reason);
			mUser.ReasonedDisconnect(reason, data);
		}

		private void HandleAcknoledgeResponse(int returnCode, Dictionary<byte, object> returnValues)
		{
			Log.d("Handle Acknoledge. Ret code {0}", returnCode);
			// The return code is only logged. The stored callback is handed on whatever its value,
			// then cleared so that a second response finds null.
			mUser.OnAcknowledeResponse(mAcknowledgeCallback);
			mAcknowledgeCallback = null;
		}
	}
}
