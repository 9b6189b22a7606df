/*
 * Exposes sub-command codes as byte constants to the handlers derived from
 * BaseNetworkGlobalHandler. Each constant is the byte value of the matching member of a
 * Common.MetaGame sub-command enum. The constants are grouped in nested classes by command group,
 * so a handler registers or sends with a short name such as Player.GROUPINVITEREQ.
 */
using Common.MetaGame;

/// <summary>
/// The sub-commands the global handlers register for and send, by command group, under the short
/// names the handlers use.
/// </summary>
public abstract partial class BaseNetworkGlobalHandler
{
    protected static class Player
    {
        /// <summary>
        /// Each cast is a constant expression, so an enum value outside 0 to 255 stops the build
        /// instead of wrapping.
        /// </summary>
        public const byte GETALLPURCHASEBOXES = (byte)PlayerSubCommand.GETALLPURCHASEBOXES;
        public const byte FRIENDSSTATISTIC = (byte)PlayerSubCommand.FRIENDSSTATISTIC;
        public const byte GROUPINVITEREQ = (byte)PlayerSubCommand.GROUPINVITEREQ;
        public const byte GROUPDISSOLVEREQ = (byte)PlayerSubCommand.GROUPDISSOLVEREQ;
    }

    protected static class PlayerContext
    {
        public const byte COMMON = (byte)PlayerContextSubCommand.COMMON;
        public const byte HEROES = (byte)PlayerContextSubCommand.HEROES;
        public const byte HERORUNE = (byte)PlayerContextSubCommand.HERORUNE;
        public const byte HERORUNESETS = (byte)PlayerContextSubCommand.HERORUNESETS;
        public const byte STARTUPDATA = (byte)PlayerContextSubCommand.STARTUPDATA;
        public const byte HERORUNESDATA = (byte)PlayerContextSubCommand.HERORUNESDATA;
        public const byte PLAYERQUESTS = (byte)PlayerContextSubCommand.PLAYERQUESTS;
        public const byte HEROSPELLS = (byte)PlayerContextSubCommand.HEROSPELLS;
        public const byte PVEMISSIONS = (byte)PlayerContextSubCommand.PVEMISSIONS;
    }

    /// <summary>
    /// Inside this class and its derived classes, the name Common means this nested class, not the
    /// namespace of the same name.
    /// </summary>
    protected static class Common
    {
        public const byte GETTIME = (byte)CommonSubCommand.GETTIME;
    }

    protected static class Battle
    {
        public const byte ACCEPTBATTLEREQ = (byte)BattleSubCommand.ACCEPTBATTLEREQ;
    }
}
