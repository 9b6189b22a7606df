/*
 * Singleton that owns the shown window controllers and their draw order. ShowWindow moves a
 * controller to the end of _windows, makes it current and shows it. It also files the controller
 * in one of four priority lists and in _activeWindows, then lifts every High and then every
 * Blocker window to the top. Each hide returns through the controller's OnWindowHide event to the
 * pool's OnWindowHide, which removes the controller from every list. The pool persists across
 * scene loads and finds the root UI panel by name when it lacks one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using UnityEngine;
using Services;
using Services.Statistic;

namespace UISystem
{
	public class WindowsPool : MonoSingleton<WindowsPool>
	{
		/// <summary>
		/// Holds only windows that are shown and not yet hidden, in show order with the latest
		/// last; Init replaces any serialized content.
		/// </summary>
		[SerializeField] private List<BaseWindowController> _windows;
		private List<BaseWindowController> _lowPriorityWondows;
		private List<BaseWindowController> _middlePriorityWondows;
		private List<BaseWindowController> _highPriorityWindows;
		private List<BaseWindowController> _blockerPriorityWindows;
		private List<BaseWindowController> _activeWindows = new List<BaseWindowController>();
		private UILoadingIndicatorController _loadingIndicator = new UILoadingIndicatorController(Constants.WindowType.Spinner);
		private IUIStatistic _uiStatistic;
		private GameObject _rootUIPanel;
		private BaseWindowController _currentWindow;
		private int _lastShownWindowPriority;

		public GameObject RootUIPanel
		{
			get
			{
				if (_rootUIPanel == null)
					TryFindRootPanel();
				return _rootUIPanel;
			}
			set
			{
				if (_rootUIPanel != value)
				{
					// The previous root panel drops to sorting order 100 and the new one gets 101,
					// so the latest root draws above the older one.
					if (_rootUIPanel != null)
						_rootUIPanel.GetComponent<Canvas>().sortingOrder = 100;
					_rootUIPanel = value;
					var canvas = _rootUIPanel.GetComponent<Canvas>();
					if (canvas == null)
						Log.e("New root panel might have Canvas component!");
					else
						_rootUIPanel.GetComponent<Canvas>().sortingOrder = 101;
				}
			}
		}

		public BaseWindowController CurrentWindow
		{
			get { return _currentWindow; }
		}

		public int LastShownWindowPriority
		{
			get { return _lastShownWindowPriority; }
		}

		public override void Init()
		{
			DontDestroyOnLoad(gameObject);
			TryFindRootPanel();
			_windows = new List<BaseWindowController>();
			_lowPriorityWondows = new List<BaseWindowController>();
			_middlePriorityWondows = new List<BaseWindowController>();
			_highPriorityWindows = new List<BaseWindowController>();
			_blockerPriorityWindows = new List<BaseWindowController>();
		}

		public void SetInputEnabled(bool value)
		{
			for (int i = 0; i < _windows.Count; i++)
			{
				_windows[i].InputEnabled = value;
			}
		}

		public void ShowLoadingIndicator(string title)
		{
			_loadingIndicator.ChangeText(title);
			// Blocker priority keeps the spinner above all other windows, because blockers are
			// lifted last after every show.
			ShowWindow(_loadingIndicator, Constants.WindowsPriority.Blocker);
		}

		public void HideLoadingIndicator()
		{
			HideWindow(_loadingIndicator);
		}

		public void ShowWindow(Constants.WindowType type, Constants.WindowsPriority priority = Constants.WindowsPriority.Default)
		{
			// Only windows currently in _windows are found, so a type that is not showing yields
			// null and ShowWindow logs an error.
			var windowController = GetWindowControllerByType(type);
			ShowWindow(windowController, priority);
		}

		public void ShowWindow(BaseWindowController windowToShow, Constants.WindowsPriority priority)
		{
			if (windowToShow != null)
			{
				if (windowToShow.IsFullScreen)
				{
					for (int i = 0; i < _activeWindows.Count; i++)
					{
						_activeWindows[i].HideView();
					}
				}

				// Removing and then adding moves an already listed window to the end instead of
				// listing it twice.
				if (_windows.Contains(windowToShow))
				{
					_windows.Remove(windowToShow);
				}
				_windows.Add(windowToShow);

				_currentWindow = windowToShow;
				// When priority's underlying value is 0, the window goes to sibling index 0,
				// beneath its siblings. Otherwise it keeps the sibling index its view already has,
				// and reading that index creates the view if needed.
				int lastShownWindowPriority = priority != 0 ? _currentWindow.GetPriority() : 0;
				_currentWindow.ShowWindow(lastShownWindowPriority);

				_lastShownWindowPriority = lastShownWindowPriority;
				AddWidnowToPriorityList(windowToShow, priority);
				_activeWindows.Add(windowToShow);
				// After every show, High and Blocker windows are moved to the end of the root
				// panel's children, blockers last, so they stay above any window shown later.
				ReorderHighPriority();
				// Through this event the pool learns of every hide, including one started by the
				// controller itself or by its view being destroyed.
				windowToShow.OnWindowHide += OnWindowHide;

				if (_uiStatistic != null)
				{
					_uiStatistic.ShowWindow(_currentWindow.Type, windowToShow.ToString());
				}

				return;
			}

			Log.e("Can't find window!");
		}

		public void ShowWindow(BaseWindowController windowToShow)
		{
			ShowWindow(windowToShow, Constants.WindowsPriority.Default);
		}

		private void ReorderHighPriority()
		{
			foreach (var window in _highPriorityWindows)
			{
				window.SetPriority(RootUIPanel.transform.childCount);
			}

			foreach (var window in _blockerPriorityWindows)
			{
				window.SetPriority(RootUIPanel.transform.childCount);
			}
		}

		public List<BaseWindowController> GetAllActiveWindows()
		{
			// Returns the pool's own list, so changes made by a caller affect the pool.
			return _activeWindows;
		}

		public void HideCurrentWindow()
		{
			HideWindow(_currentWindow);
		}

		public void HideAllWindowsExceptCurrent()
		{
			// These loops run backwards because each hide removes the window from _windows through
			// OnWindowHide, which would shift the indices of a forward loop.
			for (int i = _windows.Count - 1; i >= 0; i--)
			{
				if (CurrentWindow != _windows[i])
				{
					HideWindow(_windows[i]);
				}
			}
		}

		public void HideAllWindowsExceptCurrentAndTypes(params Constants.WindowType[] types)
		{
			for (int i = _windows.Count - 1; i >= 0; i--)
			{
				if (CurrentWindow != _windows[i] && !System.Array.Exists(types, type => type == _windows[i].Type))
				{
					HideWindow(_windows[i]);
				}
			}
		}

		public void HideWindowsWithTypes(params Constants.WindowType[] types)
		{
			for (int i = _windows.Count - 1; i >= 0; i--)
			{
				if (System.Array.Exists(types, type => type == _windows[i].Type))
				{
					HideWindow(_windows[i]);
				}
			}
		}

		public void HideWindow(Constants.WindowType type)
		{
			for (int i = _windows.Count - 1; i >= 0; i--)
			{
				if (type == _windows[i].Type)
				{
					HideWindow(_windows[i]);
				}
			}
		}

		public void HideAllWindows()
		{
			for (int i = _windows.Count - 1; i >= 0; i--)
			{
				HideWindow(_windows[i]);
			}
		}

		public void HideAllWindowsExceptTypes(params Constants.WindowType[] types)
		{
			for (int i = _windows.Count - 1; i >= 0; i--)
			{
				if (!System.Array.Exists(types, type => type == _windows[i].Type))
				{
					HideWindow(_windows[i]);
				}
			}
		}

		public void HideWindow(BaseWindowController windowController)
		{
			if (windowController != null)
			{
				windowController.HideWindow();
			}
		}

		protected void OnWindowHide(BaseWindowController windowController)
		{
			windowController.OnWindowHide -= OnWindowHide;
			_activeWindows.Remove(windowController);
			_windows.Remove(windowController);
			RemoveWidnowFromPriorityList(windowController);

			if (_uiStatistic != null)
			{
				_uiStatistic.HideWindow(windowController.Type);
			}

			// Only when a full-screen window closes are the other active views shown again, each
			// at the sibling index it had when hidden.
			if (windowController.IsFullScreen)
			{
				for (int i = 0; i < _activeWindows.Count; i++)
				{
					_activeWindows[i].ShowView();
				}
			}
		}

		public BaseWindowController GetWindowControllerByType(Constants.WindowType type)
		{
			for (int i = 0; i < _windows.Count; i++)
			{
				if(_windows[i].Type == type)
				{
					return _windows[i];
				}
			}

			Log.w("Cannot find window of type: " + type);
			return null;
		}

		private void TryFindRootPanel()
		{
			// Assigning through the setter also updates the canvas sorting orders.
			RootUIPanel = GameObject.Find(Constants.RootPanelName);

			if (_rootUIPanel == null)
			{
				Log.e("Can't find root UI object with name=" + Constants.RootPanelName + " !!!!");
			}
		}

		private void ClearWindowsList()
		{
			// Hiding first removes hidden controllers from _windows through OnWindowHide, so the
			// destroy loop only reaches controllers whose hide did not remove them.
			HideAllWindows();
			if (_windows != null)
			{
				for (int i = 0; i < _windows.Count; i++)
				{
					_windows[i].Destroy();
				}

				_windows.Clear();
				_middlePriorityWondows.Clear();
				_lowPriorityWondows.Clear();
				_highPriorityWindows.Clear();
				_blockerPriorityWindows.Clear();
			}
		}

		private void AddWidnowToPriorityList(BaseWindowController window, Constants.WindowsPriority priority)
		{
			// A priority outside these four cases leaves the window in no priority list.
			switch (priority)
			{
					case Constants.WindowsPriority.Default:
					{
						_middlePriorityWondows.Add(window);
						break;
					}
					case Constants.WindowsPriority.Low:
					{
						_lowPriorityWondows.Add(window);
						break;
					}
					case Constants.WindowsPriority.High:
					{
						_highPriorityWindows.Add(window);
						break;
					}
					case Constants.WindowsPriority.Blocker:
					{
						_blockerPriorityWindows.Add(window);
						break;
					}
			}
		}

		private void RemoveWidnowFromPriorityList(BaseWindowController window)
		{
			// Removing the window from all four lists means the pool needs no record of the
			// priority it was shown with.
			_middlePriorityWondows.Remove(window);
			_lowPriorityWondows.Remove(window);
			_highPriorityWindows.Remove(window);
			_blockerPriorityWindows.Remove(window);
		}

		public void BindUiStatisticCollector(IUIStatistic collector)
		{
			// Until a collector is bound, show and hide events are not reported.
			_uiStatistic = collector;
		}

		public IUIStatistic UiStatistic
		{
			get { return _uiStatistic; }
		}
	}
}
