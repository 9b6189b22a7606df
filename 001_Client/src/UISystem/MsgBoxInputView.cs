/*
 * Message box view with a title, a message, a text field and a confirm button. Clicking confirm
 * raises OnConfirmClicked with the field's current text.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UISystem
{
    public class MsgBoxInputView : View
    {
        public System.Action<string> OnConfirmClicked;

        [SerializeField] TextMeshProUGUI _title;
        [SerializeField] TextMeshProUGUI _message;
        [SerializeField] InputField _inputField;
        [SerializeField] Button _confirmButton;

        public override void Show(int priority)
        {
            base.Show(priority);
            // Paired with the removal in Hide, so listeners don't pile up across showings.
            _confirmButton.onClick.AddListener(ClickConfirm);
        }
        public override void Hide()
        {
            base.Hide();
            _confirmButton.onClick.RemoveListener(ClickConfirm);
        }

        void ClickConfirm()
        {
            // Passes the raw field text, which may be empty.
            OnConfirmClicked(_inputField.text);
        }

        public void SetMessage(string message)
        {
            _message.text = message;
        }

        public void SetTitle(string title)
        {
            _title.text = title;
        }

        public void SetInputText(string inputText)
        {
            // Null is turned into an empty field, so Setup can pass null to clear leftover text.
            if(inputText == null)
            {
                _inputField.text = string.Empty;
            }
            else
            {
                _inputField.text = inputText;
            }
        }
    }
}
