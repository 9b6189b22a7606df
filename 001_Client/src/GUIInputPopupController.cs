/*
 * Wraps the input popup window. The lazily cast view receives the title, message and starting
 * input text through Setup, and button labels and callbacks through SetupAction; the accept
 * callback later receives the field's text. SetMessage passes a null title and input, which the
 * view treats as "leave unchanged", so only the message changes.
 */
using UnityEngine;
using UISystem;
using System;
using Client;

public class GUIInputPopupController : BaseWindowController
{
    GUIInputPoputView _localView = null;

    GUIInputPoputView localView
    {
        get
        {
            if (_localView == null)
            {
                _localView = View as GUIInputPoputView;
            }
            return _localView;
        }
    }

    public GUIInputPopupController(UIData data, UISystem.Constants.WindowType type) : base(data, type)
    {
    }

    public override string GetPathToView()
    {
        return "Assets/_DATA/GUI/windows/InputPopup/GUI_InputPopup.prefab";
    }

    public void Setup(string title, string message, string inputText)
    {
        localView.Setup(title, message, inputText);
    }

    public void SetupAction(string acceptLabel = "", Action<string> acceptCallback = null, string cancelLabel = "", Action cancelCallback = null)
    {
        localView.SetupButtons(acceptLabel, acceptCallback, cancelLabel, cancelCallback);
    }

    public void SetMessage(string message)
    {
        localView.Setup(null, message, null);
    }
}
