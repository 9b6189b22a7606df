/*
 * Registers toggles with the required Unity ToggleGroup or removes them from it, and exposes a
 * lazily created command object. Register and unregister use the group cached in Awake, so they
 * must run after Awake.
 */
using UnityEngine;

namespace UISystem
{
    [RequireComponent(typeof(UnityEngine.UI.ToggleGroup))]
    public class UIToggleGroupView : View, IUIToggleGroupCommandReceiver
    {
        UIToggleGroupCommand _command;

        UnityEngine.UI.ToggleGroup _toggleGroup;

        public UIToggleGroupCommand Command
        {
            get
            {
                if(_command == null)
                {
                    _command = new UIToggleGroupCommand();
                }
                return _command;
            }
        }

        void Awake()
        {
            _toggleGroup = GetComponent<UnityEngine.UI.ToggleGroup>();        
        }

        /// <summary>
        /// Passes the toggle's underlying Unity Toggle, not the view itself.
        /// </summary>
        public void RergisterToggle(UIToggleView toggle)
        {
            _toggleGroup.RegisterToggle(toggle.GetToggle());
        }

        public void UnRegisterToggle(UIToggleView toggle)
        {
            _toggleGroup.UnregisterToggle(toggle.GetToggle());
        }
    }
}
