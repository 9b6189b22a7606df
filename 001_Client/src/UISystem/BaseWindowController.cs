/*
 * Base for window controllers. Each controller creates its View lazily through WindowFactory under
 * the root UI panel and listens for that view's destruction. ShowWindow sets the sibling index,
 * runs OnWindowWillShow and shows the view. HideWindow hides the view, runs OnWindowWillHide and
 * raises OnWindowHide, which WindowsPool uses to drop the controller from its lists. HideView and
 * ShowView hide a view while a full-screen window covers it and later restore it at its remembered
 * index.
 */
using UnityEngine;

namespace UISystem
{
	[System.Serializable]
	public abstract class BaseWindowController
	{
		protected Constants.WindowType _type;
		public bool IsFullScreen;
		protected UIData _data;

		private int _priority;
		protected View _view;
		/// <summary>
		/// Starts as an empty delegate so it can be invoked with no null check.
		/// </summary>
		public ValueChangedDelegate<BaseWindowController> OnWindowHide = (controller) => { };

		private bool _inputEnabled = true;

		public Constants.WindowType Type
		{
			get { return _type; }
		}
		
		protected BaseWindowController( UIData data, Constants.WindowType type)
		{
			this._data = data;
			this._type = type;
		}
		
		public virtual string GetPathToView()
		{
			return string.Empty;
		}
		
		protected virtual View View
		{
			get
			{
				if (_view == null)
				{
					_view = WindowFactory.CreateWindowView(this, WindowsPool.Instance.RootUIPanel, _type);
					if (_view != null)
					{
						_view.OnObjectDestroy += OnDestroyView;
					}
				}

				return _view;
			}
			set
			{
				_view = value;
				_view.OnObjectDestroy += OnDestroyView;
			}
		}

		public bool InputEnabled
		{
			get { return _inputEnabled; }
			set { _inputEnabled = value; }
		}

		public bool IsActive()
		{
			return View.gameObject.activeSelf;
		}
		
		public Rect GetViewRect()
		{
			Vector3 newScale = View.ViewBounds.lossyScale;
			// Adding (1 - scale) / 2 of the size to the center offsets the fact that setting
			// Rect.size keeps xMin and yMin. For example, take a 100x50 rect centred at 0 with
			// position (10,20) and scale 0.5. The center first moves to (35,32.5), and shrinking
			// the rect to 50x25 brings it back to (10,20).
			Vector3 sizeDelta = (Vector3.one - newScale) / 2.0f;

			Rect rect = View.ViewBounds.rect;
			rect.center += new Vector2(View.ViewBounds.position.x, View.ViewBounds.position.y) +
						   Vector2.Scale(rect.size, sizeDelta);
			rect.size = Vector2.Scale(rect.size, newScale);

			return rect;
		}
		
		
		
		public virtual void ShowWindow(int priority)
		{
			if (View == null)
			{
				Log.e("BaseWindowController.ShowWindow: _presenter with type " + _type + " is null ");
				return;
			}
			View.SetPriority(priority);
			_priority = priority;
			OnWindowWillShow();
			View.Show(priority);
		}

		public virtual void HideWindow()
		{
			if (View != null)
			{
				View.Hide();
				OnWindowWillHide();
				OnWindowHide(this);
			}
		}
		
		public virtual void OnWindowWillShow()
		{

		}

		public virtual void OnWindowWillHide()
		{

		}

		public virtual void HideView()
		{
			if (_view != null)
			{
				_priority = GetPriority();
				_view.Hide();
			}
		}

		public virtual void ShowView()
		{
			if (_view != null)
			{
				_view.Show(_priority);
			}
		}

		public void SetPriority(int priority)
		{
			_priority = priority;
			View.SetPriority(priority);
		}

		public int GetPriority()
		{
			if (View != null)
			{
				return View.transform.GetSiblingIndex();
			}

			return 0;
		}
		
		public void Destroy()
		{
			View.DestroyView();
		}

		protected void OnDestroyView()
		{
			// Unsubscribing first stops a second destroy notification for the same view from
			// hiding the window again.
			_view.OnObjectDestroy -= OnDestroyView;
			HideWindow();
		}
	}
}
