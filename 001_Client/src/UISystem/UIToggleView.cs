/*
 * View over a Unity Toggle that keeps a cached selection flag and forwards changes to an optional
 * command. Awake hooks the toggle's onValueChanged, so both user clicks and writes to IsSelected
 * end in OnToggled. OnToggled updates the flag and notifies the command if one exists.
 */
namespace UISystem
{
    [UnityEngine.RequireComponent(typeof(UnityEngine.UI.Toggle))]
    public class UIToggleView : View, IUIToggleCommandReceiver
    {
        UIToggleCommand _command;

        private bool _isSelected = true;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Also writes when the flag matches but isOn differs, which brings them back in
                // sync: with _isSelected true and isOn false, setting true still turns isOn on.
                if (value != _isSelected || value != GetComponent<UnityEngine.UI.Toggle>().isOn)
                {
                    _isSelected = value;
                    GetComponent<UnityEngine.UI.Toggle>().isOn = _isSelected;
                }
            }
        }

        public UIToggleCommand Command()
        {
            if (_command == null)
            {
                _command = new UIToggleCommand();
            }
            return _command;
        }

        public UnityEngine.UI.Toggle GetToggle()
        {
            return GetComponent<UnityEngine.UI.Toggle>();
        }

        private void Awake()
        {
            GetComponent<UnityEngine.UI.Toggle>().onValueChanged.AddListener(OnToggled);
        }

        void OnToggled(bool isSelected)
        {
            _isSelected = isSelected;

            // Changes that happen before Command() is first called are not forwarded.
            if(_command != null)
            {
                _command.OnToggled(_isSelected);
            }           
        }

        public void SetToggleGroup(UnityEngine.UI.ToggleGroup group)
        {
            GetComponent<UnityEngine.UI.Toggle>().group = group;
        }
    }
}
