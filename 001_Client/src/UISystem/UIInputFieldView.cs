/*
 * Wraps a Unity InputField and can mirror its typed text into a TextMeshPro label. While the view
 * is enabled, every value change in the input field is copied into _customText. Whenever that
 * label is assigned, the Text property reads and writes it instead of the input field.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UISystem
{
    [RequireComponent(typeof(InputField))]
    public class UIInputFieldView : View
    {
        private InputField _inputField;

        [SerializeField]
        private TMPro.TextMeshProUGUI _customText;

        public string Text
        {
            get
            {
                if (_customText != null)
                {
                    return _customText.text;
                }
                else
                {
                    return _inputField.text;
                }
            }
            // With _customText assigned, only the label is written, and the InputField's own text
            // stays as it was.
            set
            {
                if (_customText != null)
                {
                    _customText.text = value;
                }
                else
                {
                    _inputField.text = value;
                }
            }
        }

        /// <summary>
        /// Cached in Awake, which Unity runs before OnEnable adds the listener.
        /// </summary>
        void Awake()
        {
            _inputField = GetComponent<InputField>();
        }

        void OnEnable()
        {
            _inputField.onValueChanged.AddListener(OnValueChanged);
        }

        void OnDisable()
        {
            _inputField.onValueChanged.RemoveListener(OnValueChanged);
        }

        void OnValueChanged(string value)
        {
            if (_customText != null)
            {
                _customText.text = value;
            }
        }
    }
}
