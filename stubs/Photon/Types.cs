// Stand-in for the Photon client library (ExitGames.Client.Photon): the listener interface, messages and enums the callers use.
using System;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
	public enum ConnectionProtocol : byte
	{
		Udp = 0,
		Tcp = 1,
	}

	public enum DebugLevel : byte
	{
		ERROR = 1,
		WARNING = 2,
	}

	public enum PeerStateValue : byte
	{
		Disconnected = 0,
		Connecting = 1,
		Connected = 3,
	}

	public enum StatusCode
	{
		Connect = 1024,
		Disconnect = 1025,
		ExceptionOnConnect = 1023,
		DisconnectByServer = 2041,
		DisconnectByServerUserLimit = 2042,
		DisconnectByServerLogic = 2043,
		TimeoutDisconnect = 1040,
	}

	public interface IPhotonPeerListener
	{
		void DebugReturn(DebugLevel level, string message);
		void OnOperationResponse(OperationResponse operationResponse);
		void OnStatusChanged(StatusCode statusCode);
		void OnEvent(EventData eventData);
	}

	public class OperationResponse
	{
		public byte OperationCode;
		public short ReturnCode;
		public Dictionary<byte, object> Parameters;
	}

	public class EventData
	{
		public byte Code;
		public Dictionary<byte, object> Parameters;
	}

	/// <summary>
	/// Lag added to each direction while the peer's simulation is enabled, in milliseconds.
	/// </summary>
	public class NetworkSimulationSet
	{
		public int IncomingLag;
		public int OutgoingLag;
	}

	public static class SupportClass
	{
		public static int GetTickCount()
		{
			return Environment.TickCount;
		}
	}
}
