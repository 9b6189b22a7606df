/*
 * System message kinds as bytes 0 to 2; the implicit max becomes 3.
 */
namespace Shared.Protocol
{
    public enum SystemMessageType : byte
    {
        ChangeOnlineStatus = 0x00,
        Ban = 0x01,
        Unban = 0x02,

        max                         
    };
}
