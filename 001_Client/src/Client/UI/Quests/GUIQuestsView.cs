/*
 * View holding the scroll view and the status label that the quests controller switches between;
 * Show and Hide only call the base View.
 */
using UISystem;
using TMPro;

namespace Client.UI.Quests
{
    public class GUIQuestsView : View
    {
        public UIDynamicScrollView ScrollView;
        public TextMeshProUGUI StatusLabel;

        public override void Show(int priority)
        {
            base.Show(priority);
        }

        public override void Hide()
        {
            base.Hide();
        }
    }
}
