/*
 * Shows a text message in a widget and hides it after a delay using the Director's scheduler.
 * HideWindow cancels any pending hide before the window closes.
 */
using UISystem;

namespace MobaUI
{
    public class MessageWidgetController : BaseWindowController {
        public MessageWidgetController(UIData data, Constants.WindowType type)
            : base(data, type) { }

        public override void HideWindow() {
            // The Director may no longer exist during shutdown, so the pending hide is cancelled
            // only when it does.
            if(Director.Exists) {
                Director.Instance.Scheduler.Unschedule(HideText);
            }
            base.HideWindow();
        }

        /// <summary>
        /// The label stays visible until HideText when showTime is 0; otherwise HideText runs after
        /// showTime seconds, 3 by default.
        /// </summary>
        public void ShowMessage(string text, float showTime = 3.0f) {
            var messageView = View as MessageWidgetView;
            // Logs an error and does nothing when the view has no label assigned.
            if(messageView.TextLabel == null) {
                Log.e("MessageWidget: _text is null");
                return;
            }
            messageView.TextLabel.gameObject.SetActive(true);
            messageView.TextLabel.text = text;
            if(showTime != 0) {
                Director.Instance.Scheduler.Schedule(HideText, showTime);
            }
        }

        public void HideText() {
            var messageView = View as MessageWidgetView;
            if(messageView.TextLabel == null) {
                Log.e("MessageWidget: _text is null");
                return;
            }
            messageView.TextLabel.gameObject.SetActive(false);
        }
    }
}
