/*
 * Holds the respawn labels and the gesture source that the death widget controller drives.
 */
using Client;
using UISystem;

public class GUIDeathWidgetView : View
{
    public UILabelView LblTimeUntilRespawn;
    public UILabelView LblCountdown;

    public Gesture Gesture;
}
