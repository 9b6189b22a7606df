/*
 * Holds the button template and layout used by SelectUnitController.
 */
using UISystem;
using UnityEngine.UI;

namespace Client
{
    public class SelectUnitView : View
    {
        public UISelectUnitButtonView TemplateButtonView;
        public VerticalLayoutGroup VerticalLayout;
    }
}
