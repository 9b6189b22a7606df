/*
 * Empty View subclass that gives the inventory screen prefab its view type.
 */
using UISystem;

namespace Client.UI
{
    public class GUIMenuInventoryScreenView : View
    {
    }
}
