/*
 * Kinds of debug blueprint data; SendGUIParameter is an alias that shares GUIDebug's value of 3.
 */
namespace Shared.Battle.DebugBlueprints
{
    public enum DebugBlueprintType
    {
        UnitSpawned,
        UnitKilled,
        HeroDps,
        GUIDebug,
        SendGUIParameter = GUIDebug
    }
}
