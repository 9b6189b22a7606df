/*
 * A scroll-list cell that acts as a button. It requires a Unity Button, sends clicks (via onClick,
 * hooked in Awake) and pointer-downs to a lazily created UIButtonCommand, and mirrors a Selected
 * or Unselected state onto its UIButtonObject children. Enable maps straight onto the Button's
 * interactable flag.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace UISystem
{
	[RequireComponent(typeof(Button))]
	public class UIButtonScrollViewCell : UIScrollViewCell, IUIButtonCommandReceiver, IPointerDownHandler, IEventSystemHandler
	{
		[SerializeField]
		protected UIButtonObject[] _actveObjects;

		private UIButtonCommand _command;

		protected Button _button;

		protected ButtonState _currentState;

		void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
		{
			// Selection is reported only while the button is interactable, so a disabled cell
			// ignores pointer-downs.
			if (button.interactable)
			{
				OnSelected();
			}
		}

		protected Button button
		{
			get
			{
				if (_button == null)
				{
					_button = GetComponent<Button>();
				}
				return _button;
			}
		}

		public ButtonState State
		{
			get
			{
				return _currentState;
			}
			set
			{
				// Setting the current state again does nothing; states other than Selected and
				// Unselected are stored but leave the child objects as they are.
				if (_currentState != value)
				{
					_currentState = value;
					if (_currentState == ButtonState.Selected)
					{
						int i = 0;
						int count = _actveObjects.Length;
						while (i < count)
						{
							_actveObjects[i].SetSelectedState();
							i++;
						}
					}
					else if (_currentState == ButtonState.Unselected)
					{
						int j = 0;
						int count = _actveObjects.Length;
						while (j < count)
						{
							_actveObjects[j].SetUnselectedState();
							j++;
						}
					}
				}
			}
		}

		public virtual bool Enable
		{
			get
			{
				return button.interactable;
			}
			set
			{
				if (button.interactable != value)
				{
					button.interactable = value;
				}
			}
		}

		public UIButtonCommand Command
		{
			get
			{
				if (_command == null)
				{
					_command = new UIButtonCommand();
				}
				return _command;
			}
		}

		protected virtual void Awake()
		{
			button.onClick.AddListener(OnClicked);
		}

		protected virtual void OnClicked()
		{
			// Until some caller reads Command, which creates the command, clicks and selections
			// are dropped.
			if (_command != null)
			{
				_command.OnClicked(this);
			}
		}

		protected virtual void OnSelected()
		{
			if (_command != null)
			{
				_command.OnSelected(this);
			}
		}
	}
}
