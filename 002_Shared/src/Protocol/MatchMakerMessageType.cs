/*
 * Matchmaker message kinds as bytes 0 to 4, with max 5 one past them; basket kinds start at
 * Unknown -1, with Max 3 one past Beginner.
 */
namespace Shared.Protocol
{
    public enum MatchMakerMessageType : byte
    {
        JoinRequest = 0x00,
        JoinAnswer,
        GroupJoinRequest,
        StartWithBots,
        LeaveNotify,
        max = 0x05               
    };

    public enum MatchMakerBasketType
    {
        Unknown = -1,
        Common = 0,
        FirstBattle = 1,
        Beginner = 2,
        Max = 3
    };
}
