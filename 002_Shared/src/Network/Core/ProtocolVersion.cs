/*
 * Holds the protocol hash that is sent in the client acknowledge request.
 */
namespace Network.Core
{
	public class ProtocolVersion
	{
		public const string PROTOCOL_HASH = "a41f5977c2be5ec835d4a7cdff9371de";
	}
}
