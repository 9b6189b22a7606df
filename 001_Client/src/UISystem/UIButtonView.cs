/*
 * Wraps a Unity Button. Clicks and interactable pointer-downs are passed to a UIButtonCommand, and
 * State switches every linked UIButtonObject between its selected and unselected looks. The
 * command is only created when Command is read, and the handlers skip a null command.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace UISystem
{
	[RequireComponent(typeof(Button))]
	public class UIButtonView :  View, IUIButtonCommandReceiver, IPointerDownHandler
    {
		[SerializeField]
		protected UIButtonObject[] _actveObjects;

		private UIButtonCommand _command;

        /// <summary>
        /// A pointer-down counts as a selection only while the button is interactable.
        /// </summary>
        void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
        {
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
        protected Button _button;

		/// <summary>
		/// Only a real change of state touches the linked objects. Any value other than Selected or
		/// Unselected is stored without updating them.
		/// </summary>
		public ButtonState State
		{
			get { return _currentState; }
			set
			{
				if (_currentState != value)
				{
					_currentState = value;

					if (_currentState == ButtonState.Selected)
					{
						for (int i = 0; i < _actveObjects.Length; ++i)
						{
							_actveObjects[i].SetSelectedState();
						}
					}
					else if (_currentState == ButtonState.Unselected)
					{
						for (int i = 0; i < _actveObjects.Length; ++i)
						{
							_actveObjects[i].SetUnselectedState();
						}
					}
				}
			}
		}

        protected ButtonState _currentState;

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

		/// <summary>
		/// A subclass that overrides Awake must call this base method, or clicks are not forwarded.
		/// </summary>
		protected virtual void Awake()
		{
			button.onClick.AddListener(OnClicked);
		}

		protected virtual void OnClicked()
		{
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
