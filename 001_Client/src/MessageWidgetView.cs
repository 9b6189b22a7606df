/*
 * View holding the single text label the message widget shows.
 */
using UISystem;
using UnityEngine.UI;

public class MessageWidgetView : View {
    public Text TextLabel;
}
