/*
 * Base for main-menu screens: it holds the screen type, modal flag and active flag, and drives
 * showing and hiding through the shared windows pool. Subclasses supply the window through
 * screenController and can veto or react to each step through the Will/Did hooks. Show opens the
 * window, then activates the screen. Hide deactivates it, then closes the window. Helper methods
 * log a message and show an error or warning alert at blocker priority.
 */
using System;
using I2.Loc;
using UISystem;
using static UISystem.Constants;

namespace Client.UI
{
	public abstract class MainMenuBaseScreen
	{
		protected ScreenType _type;

		protected bool _isModal;

		protected bool _isActive;

		protected readonly IScreenHolder _screenHolder;

		protected readonly IContextHolder _contextHolder;

		public ScreenType Type
		{
			get
			{
				return _type;
			}
		}

		public bool IsScreenModal
		{
			get
			{
				return _isModal;
			}
		}

		public bool IsScreenActive
		{
			get
			{
				return _isActive;
			}
		}

		/// <summary>
		/// The null default means Show and Hide only toggle the active flag unless a subclass
		/// supplies a window.
		/// </summary>
		protected virtual BaseWindowController screenController
		{
			get
			{
				return null;
			}
		}

		public MainMenuBaseScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
		{
			_screenHolder = screenHolder;
			_contextHolder = contextHolder;
		}

		public virtual void Init()
		{
		}

		public virtual void SetupParameters<TContext>(TContext context)
		{
		}

		public virtual void Show()
		{
			// The window opens only if the hook allows it, a controller exists and it is not
			// already showing. ScreenDidShow and Activate run in every case.
			if (ScreenWillShow() && screenController != null && !screenController.IsActive())
			{
				MonoSingleton<WindowsPool>.Instance.ShowWindow(screenController, UISystem.Constants.WindowsPriority.Default);
			}
			ScreenDidShow();
			Activate();
		}

		public virtual void Hide()
		{
			Deactivate();
			// The pool's existence is checked before use, and the window is hidden only if it is
			// currently active.
			if (ScreenWillHide() && MonoSingleton<WindowsPool>.Exists && screenController != null && screenController.IsActive())
			{
				MonoSingleton<WindowsPool>.Instance.HideWindow(screenController);
			}
			ScreenDidHide();
		}

		public virtual void Activate()
		{
			// A false hook leaves the active flag unchanged, but ScreenDidActivated still runs.
			if (ScreenWillActivated())
			{
				_isActive = true;
			}
			ScreenDidActivated();
		}

		public virtual void Deactivate()
		{
			if (ScreenWillDeactivated())
			{
				_isActive = false;
			}
			ScreenDidDeactivated();
		}

		protected virtual bool ScreenWillShow()
		{
			return true;
		}

		protected virtual void ScreenDidShow()
		{
		}

		protected virtual bool ScreenWillHide()
		{
			return true;
		}

		protected virtual void ScreenDidHide()
		{
		}

		protected virtual bool ScreenWillActivated()
		{
			return true;
		}

		protected virtual void ScreenDidActivated()
		{
		}

		protected virtual bool ScreenWillDeactivated()
		{
			return true;
		}

		protected virtual void ScreenDidDeactivated()
		{
		}

		/// <summary>
		/// Uses the shared "can't complete request" title; the message is also written to the error
		/// log.
		/// </summary>
		protected GUIAlertController ShowErrorAlert(string message, Action callback = null)
		{
			return ShowErrorAlert(ScriptLocalization.errors.cant_complete_request_title, message, callback);
		}

		protected GUIAlertController ShowErrorAlert(string title, string message, Action callback = null)
		{
			Log.e(message);
			GUIAlertController gUIAlertController = GUIAlertController.CreateErrorAlert(title, message, ScriptLocalization.common.ok_button_text, callback);
			MonoSingleton<WindowsPool>.Instance.ShowWindow(gUIAlertController, UISystem.Constants.WindowsPriority.Blocker);
			return gUIAlertController;
		}

		/// <summary>
		/// Logs through the error log like the error alert, but builds a warning alert.
		/// </summary>
		protected GUIAlertController ShowWarningAlert(string message, Action callback = null)
		{
			return ShowWarningAlert(ScriptLocalization.errors.cant_complete_request_title, message, callback);
		}

		protected GUIAlertController ShowWarningAlert(string title, string message, Action callback = null)
		{
			Log.e(message);
			GUIAlertController gUIAlertController = GUIAlertController.CreateWarningAlert(title, message, ScriptLocalization.common.ok_button_text, callback);
			MonoSingleton<WindowsPool>.Instance.ShowWindow(gUIAlertController, UISystem.Constants.WindowsPriority.Blocker);
			return gUIAlertController;
		}
	}
}
