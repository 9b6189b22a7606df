/*
 * Battle protocol message ids with explicit numbers 0 to 11, so each keeps its value whatever the
 * member order; MessageMaxID is 1000.
 */
namespace Shared.Protocol
{
    public enum MessageType
    {
        Error = 0,

        PrepareForBattle = 1,

        InformServerAboutClientPreparingProgress = 2,
        InformClientAboutClientPreparingProgress = 3,

        ReadyForBattle = 4,

        EnterToBattle = 5,

        ClientLogicData = 6,
        ServerLogicData = 7,

        MessageData = 8,

        StartBattle = 9,

        FinishBattle = 10,
        FinishBattleReceived = 11,

        MessageMaxID = 1000,
    };
}
