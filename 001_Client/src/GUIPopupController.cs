/*
 * Front end for the general popup window. Each method passes its arguments to the lazily cast
 * GUIPopupView, which owns the labels, buttons and layout. SetupAction resets and rebuilds the
 * whole button set at once. The single-button setters instead add to the current set.
 */
using UnityEngine;
using UISystem;
using System;
using Client;

public class GUIPopupController : BaseWindowController
{
        GUIPopupView _localView = null;

        /// <summary>
        /// The cast result is cached, and stays null if View is not a GUIPopupView.
        /// </summary>
        GUIPopupView localView
        {
                get
                {
                        if(_localView == null)
                        {
                                _localView = View as GUIPopupView;
                        }
                        return _localView;
                }
        }

        public GUIPopupController(UIData data, UISystem.Constants.WindowType type) : base(data, type)
        {
        }

        public void Setup(string title, string message, Sprite icon = null)
        {
                localView.Setup(title, message, icon);
        }

        public void SetTitleHighlightColor(Color c)
        {
                localView.SetTitleHighlightColor(c);
        }

        public void SetupAcceptButton(string acceptLabel = "", Action acceptCallback = null)
        {
                localView.SetupAcceptButton(acceptLabel, acceptCallback);
        }

        public void SetupDiscardButton(string discardLabel = "", Action discardCallback = null)
        {
                localView.SetupDiscardButton(discardLabel, discardCallback);
        }

        public void SetupCancelButton(string cancelLabel = "", Action cancelCallback = null)
        {
                localView.SetupCancelButton(cancelLabel, cancelCallback);
        }

        /// <summary>
        /// Accept, cancel and discard labels and callbacks are all passed to the view.
        /// </summary>
        public void SetupAction(string acceptLabel = "", Action acceptCallback = null, string cancelLabel = "", Action cancelCallback = null, string discardLabel = "", Action discardCallback = null)
        {
                localView.SetupButtons(acceptLabel, acceptCallback, cancelLabel, cancelCallback, discardLabel, discardCallback);
        }

        /// <summary>
        /// The view ignores a null title but hides the icon, so this replaces the message and also
        /// removes any icon.
        /// </summary>
        public void SetMessage(string message)
        {
                localView.Setup(null, message);
        }

        /// <summary>
        /// Switches between the border with a button slot and the full border, and recalculates the
        /// slot width from the current button count.
        /// </summary>
        public void ChangeButtonSlotVisibility(bool show)
        {
                localView.ShowButtonSlot = show;
        }

        public void ChangeTitlePosition(bool isCompact)

        {
                localView.ChangeTitlePosition(isCompact);
        }

        public override string GetPathToView()
        {
                return "Assets/_DATA/GUI/windows/Popup/GUI_BasePopup.prefab";
        }

        /// <summary>
        /// Falls back to the base description when no popup view is available; otherwise it returns
        /// the view's title and message.
        /// </summary>
        public override string ToString()
        {
                if(localView == null)
                        return base.ToString();
                return localView.ToString();
        }
}
