/*
 * Binds the inventory screen window type to its prefab path, adding no behaviour beyond
 * BaseWindowController.
 */
using UISystem;
using static UISystem.Constants;

namespace Client.UI
{
    public class GUIMenuInventoryScreenController : BaseWindowController
    {
        public GUIMenuInventoryScreenController()
            : base(null, WindowType.GUI_inventory_screen)
        {
        }

        public override string GetPathToView()
        {
            return "Assets/Prefabs/Screens/Inventory/GUI_inventory_screen.prefab";
        }     
    }
}
