/*
 * Private node message kinds as bytes 0 to 5; the implicit max becomes 6.
 */
namespace Shared.Protocol
{
    public enum PrivateNodeMessageType : byte
    {
        MatchMakerCreateTeam = 0x00,

        AliveBattleCheck,
        AliveBattleSuccess,
        AliveBattleError,

        NewClientMessage,
        NewInboxMessage,

        max                         
    };
}
