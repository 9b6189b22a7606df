/*
 * Exposes the unit, HUD, debug and camera visual modules as read-only properties.
 */
using Client.Visual.Modules;

namespace Client.Visual
{
    public interface IBlueprintViewer
    {
        UnitsModule Units { get; }
        HUDModule HUD { get; }
        XDebugModule XDebug { get; }
        DebugModule Debug { get; }
        CameraModule2 Camera { get; }
    }
}
