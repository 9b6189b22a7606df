/*
 * Controls the message box with a text field. Setup and SetMessage pass the title, message and
 * starting text to the view. The view's confirm event carries the entered text and is forwarded to
 * this controller's OnConfirmClicked. The forwarding is subscribed when the window is about to
 * show and removed when it is about to hide.
 */
using UnityEngine;
using Client;

namespace UISystem
{
    public class GUIMsgBoxInputController : BaseWindowController
    {
        MsgBoxInputView _msgBoxInputView = null;
        /// <summary>
        /// Starts as an empty delegate, so forwarding works without subscribers.
        /// </summary>
        public System.Action<string> OnConfirmClicked = delegate { };
        MsgBoxInputView MsgBoxInputView
        {
            get
            {
                if (_msgBoxInputView == null)
                {
                    _msgBoxInputView = View as MsgBoxInputView;
                }
                return _msgBoxInputView;
            }
        }

        public GUIMsgBoxInputController(UIData data, Constants.WindowType type) : base(data, type)
        {
        }

        public override string GetPathToView()
        {
            return "Assets/_DATA/GUI/controls/MsgboxInput/MsgboxInput.prefab";
        }

        public override void OnWindowWillShow()
        {
            MsgBoxInputView.OnConfirmClicked += ClickConfirm;
        }

        public override void OnWindowWillHide()
        {
            MsgBoxInputView.OnConfirmClicked -= ClickConfirm;
        }

        void ClickConfirm(string result)
        {
            OnConfirmClicked(result);
        }

        public void Setup(string title, string message, string inputText)
        {
            MsgBoxInputView.SetTitle(title);
            MsgBoxInputView.SetMessage(message);
            // A null inputText clears the field.
            MsgBoxInputView.SetInputText(inputText);
        }

        public void SetMessage(string title, string message)
        {
            MsgBoxInputView.SetTitle(title);
            MsgBoxInputView.SetMessage(message);
        }
    }
}
