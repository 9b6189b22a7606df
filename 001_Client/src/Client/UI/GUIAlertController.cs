/*
 * Drives the shared alert popup window by forwarding title, message, icon, color and button setup
 * to its GUIAlertView. The view is obtained lazily from View through the localView property, so
 * the setup methods only work once that view instance exists. The two static factories build
 * ready-made warning and error alerts: each loads an icon sprite, wraps the title in a colored
 * rich-text tag, colors the title highlight, compacts the title and adds a single cancel button
 * that hides the window and then runs the optional callback.
 */
using System;

using UnityEngine;

using UISystem;

using Object = UnityEngine.Object;

namespace Client.UI
{
    public class GUIAlertController : BaseWindowController
    {
        private static readonly Color WARNING_COLOR = new Color(0.86f, 97.0f / 255.0f, 6.0f / 255.0f);
        private static readonly Color ERROR_COLOR = new Color(248.0f / 255.0f, 57.0f / 255.0f, 69.0f / 255.0f);
        
        private GUIAlertView _localView;

        private const string WARNING_IMAGE_PATH = "Assets/_DATA/GUI/icons/alert/gui_warning_icon.png";
        private const string WARNING_TITLE_FORMAT = "<color=#ffd1b0>{0}</color>";

        private const string ERROR_IMAGE_PATH = "Assets/_DATA/GUI/icons/alert/gui_error_icon.png";
        private const string ERROR_TITLE_FORMAT = "<color=#ffa5ac>{0}</color>";

        public GUIAlertController(UIData data, UISystem.Constants.WindowType type)
            : base(data, type)
        {
        }

        /// <summary>
        /// The cast result is kept once it is non-null; while View is missing or of another type
        /// the cast is retried on each access and null is returned.
        /// </summary>
        private GUIAlertView localView
        {
            get
            {
                if (_localView == null)
                {
                    _localView = View as GUIAlertView;
                }
                return _localView;
            }
        }


		public static GUIAlertController CreateWarningAlert(string title, string message, string buttonText = "OK", Action callback = null)
		{
			GUIAlertController ctrl = new GUIAlertController(null, UISystem.Constants.WindowType.GUI_Alert);
			
			var image = ResourceSystem.Instance.LoadAsset<Sprite>(WARNING_IMAGE_PATH);
			// For example, title "Careful" becomes "<color=#ffd1b0>Careful</color>", so the tag
			// colors the title text while SetTitleHighlightColor colors the highlight image.
			ctrl.Setup(string.Format(WARNING_TITLE_FORMAT, title), message, image);
			ctrl.SetTitleHighlightColor(WARNING_COLOR);
			ctrl.ChangeTitlePosition(true);
			ctrl.SetupCancelButton(buttonText, delegate()
			{
				// The lambda captures ctrl, so the button hides this same window, and the callback
				// runs only after that.
				ctrl.HideWindow();
				if (callback != null)
				{
					callback();
				}
			});

			return ctrl;
		}

		public static GUIAlertController CreateErrorAlert(string title, string message, string buttonText = "OK", 
			Action callback = null)
		{
            GUIAlertController ctrl = new GUIAlertController(null, UISystem.Constants.WindowType.GUI_Alert);
			
			var image = ResourceSystem.Instance.LoadAsset<Sprite>(ERROR_IMAGE_PATH);
			ctrl.Setup(string.Format(ERROR_TITLE_FORMAT, title), message, image);
			ctrl.SetTitleHighlightColor(ERROR_COLOR);
			ctrl.ChangeTitlePosition(true);
            ctrl.SetupCancelButton(buttonText, delegate()
            {
                ctrl.HideWindow();
                if (callback != null)
                {
                    callback();
                }
            });

		    return ctrl;
		}

        public void Setup(string title, string message = null, Sprite icon = null)
        {
	        localView.Setup(title, message, icon);
        }

	    public void SetIconColor(Color c)
	    {
		    localView.SetIconColor(c);
	    }

        public void SetTitleHighlightColor(Color c)
        {
	        localView.SetTitleHighlightColor(c);
        }

	    /// <summary>
	    /// The single-button methods leave the other buttons as they are, while SetupAction
	    /// replaces all three at once.
	    /// </summary>
	    public virtual void SetupAcceptButton(string acceptLabel = "", Action acceptCallback = null)
        {
	        localView.SetupAcceptButton(acceptLabel, acceptCallback);
        }

        public virtual void SetupDiscardButton(string discardLabel = "", Action discardCallback = null)
        {
	        localView.SetupDiscardButton(discardLabel, discardCallback);
        }

        public virtual void SetupCancelButton(string cancelLabel = "", Action cancelCallback = null)
        {
	        localView.SetupCancelButton(cancelLabel, cancelCallback);
        }

        /// <summary>
        /// Accept, cancel and discard labels and callbacks are all passed to the view.
        /// </summary>
        public virtual void SetupAction(string acceptLabel = "", Action acceptCallback = null,
			string cancelLabel = "", Action cancelCallback = null,
			string discardLabel = "", Action discardCallback = null)
        {
	        localView.SetupButtons(acceptLabel, acceptCallback, cancelLabel, cancelCallback, discardLabel, discardCallback);
        }

        public void SetMessage(string message)
        {
	        // Passing a null title keeps the current title, but the view's Setup also hides the
	        // icon, since no sprite is given.
	        localView.Setup(null, message);
        }

        public void ChangeButtonSlotVisibility(bool show)
        {
            // The setter rebuilds the border and button slot layout at once.
            localView.ShowButtonSlot = show;
        }

        public void ChangeTitlePosition(bool isCompact)
        {
            localView.ChangeTitlePosition(isCompact);
        }

        public override string GetPathToView()
        {
	        return "Assets/_DATA/GUI/windows/Popup/GUI_Alert.prefab";
        }

        public override string ToString()
        {
	        // Falls back to the default object text when no view is attached; otherwise returns
	        // the view's "title:message" text.
	        if (localView == null)
		        return base.ToString();
            return localView.ToString();
        }
    }
}
