using ExitGames.Client.Photon;

namespace Network.Core
{
	/// <summary>
	/// Why the server closed a connection; travels as one byte in the close event.
	/// </summary>
	public enum CloseReason : byte
	{
		Normal = 0,
		UNSPECIFIED_ERROR = 1,
		SERVER_SHUTDOWN = 2,
		SERVER_ERROR = 3,
		PROTOCOLS_MISMATCH = 4,
		TCP_EXCEPTION = 5,
		TOO_SLOW = 6,
		BATTLE_FINISHED = 7,
	}

	public delegate void OnAcknowledge();

	/// <summary>
	/// The connection a remote call came through.
	/// </summary>
	public interface IEndPoint
	{
	}

	/// <summary>
	/// Takes the remote calls (RCALL payloads) a network receives.
	/// </summary>
	public interface IRCallProcessor
	{
		void ProcessRCall(IEndPoint endPoint, byte[] data);
	}

	/// <summary>
	/// What an end point reports to the network that owns it.
	/// </summary>
	public interface IPeerUser
	{
		bool Connecting { get; }
		void PeerStatusCallback(StatusCode statusCode);
		void ReasonedDisconnect(CloseReason reason, string customData);
		void OnAcknowledeResponse(OnAcknowledge callback);
		void OnRCall(byte[] data);
	}
}

namespace Network.Core.Operations
{
	/// <summary>
	/// Operation and event codes of the front server connection.
	/// </summary>
	public enum OperationCode : byte
	{
		CLIENT_ACKNOWLEDGE = 1,
		GAME_DATA = 2,
		RCALL = 3,
		CLOSE_CONNECTION = 4,
	}

	/// <summary>
	/// Parameter keys of operations and events.
	/// </summary>
	public enum DataContainerKey : byte
	{
		DataBytes = 0,
		CloseReason = 1,
		CustomData = 2,
	}

	/// <summary>
	/// Parameter keys of the CLIENT_ACKNOWLEDGE operation.
	/// </summary>
	public enum CustomOpAuthenticateParameterAcronym : byte
	{
		PlayerId = 10,
		SecretKey = 11,
		ProtocolHash = 12,
	}
}
