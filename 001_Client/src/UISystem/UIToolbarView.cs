/*
 * Toolbar item that pairs a label with a toggle and reports the toggle's changes tagged with its
 * Id. Awake subscribes to the toggle's command, which creates that command, so the toggle starts
 * forwarding. Each change then reaches this item's own command as the Id and the new state.
 */
namespace UISystem
{
    using UnityEngine;

    public class UIToolbarView : View, IUIToolbarCommandReciever
    {
        /// <summary>
        /// Lets one handler tell toolbar items apart.
        /// </summary>
        public int Id;

        [SerializeField]
        private UILabelView Text;

        [SerializeField]
        private UIToggleView Toggle;

        private UIToolBarCommand _command;

        private void Awake()
        {
            this.Toggle.Command().Toggled += this.OnToggled;
        }

        void OnToggled(bool isselected)
        {
            this.Command.OnToggled(this.Id, isselected);
        }

        public void SetText(string text)
        {
            this.Text.SetText(text);
        }

        public void SetGroup(UnityEngine.UI.ToggleGroup group)
        {
            this.Toggle.SetToggleGroup(group);
        }

        public UIToolBarCommand Command
        {
            get
            {
                if (_command == null)
                {
                    _command = new UIToolBarCommand();
                }
                return _command;
            }
        }
    }
}
