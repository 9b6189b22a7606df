/*
 * Wraps a Unity Dropdown: it fills and clears options, sets or reads the value, and relays changes
 * through onValueChanged to the Selected callback of a lazily created UIDropDownCommand, closing
 * the list afterwards. SetValue remembers the value it replaced so UndoLast can step back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UISystem
{
	[RequireComponent(typeof(Dropdown))]
	public class UIDropDownView : MonoBehaviour, IUIDropDownCommandReceiver
	{
		protected Dropdown _dropDown;

		private UIDropDownCommand _command;

		private int _prevValue;

		protected Dropdown dropDown
		{
			get
			{
				if (_dropDown == null)
				{
					_dropDown = GetComponent<Dropdown>();
				}
				return _dropDown;
			}
		}

		private void Awake()
		{
			dropDown.onValueChanged.AddListener(OnValueChanged);
		}

		public UIDropDownCommand Command()
		{
			if (_command == null)
			{
				_command = new UIDropDownCommand();
			}
			return _command;
		}

		public void SetInteractible(bool isInteractible)
		{
			dropDown.interactable = isInteractible;
		}

		public void ClearOptions()
		{
			dropDown.options.Clear();
		}

		public void AddOption(Dropdown.OptionData newOption)
		{
			dropDown.options.Add(newOption);
		}

		public void Refresh()
		{
			// With any options present the selection resets to the first one; the shown label is
			// then refreshed and the list closed.
			if (dropDown.options.Count > 0)
			{
				dropDown.value = 0;
			}
			dropDown.Select();
			dropDown.RefreshShownValue();
			dropDown.Hide();
		}

		public void SetValue(int value, bool forced = false)
		{
			// Reads through dropDown, which fills the field on first use.
			_prevValue = dropDown.value;
			dropDown.value = value;
			dropDown.Select();
			dropDown.RefreshShownValue();
			// Calling the handler directly lets listeners hear the value even when it did not
			// change.
			if (forced)
			{
				OnValueChanged(value);
			}
		}

		public void UndoLast()
		{
			// Only one step: SetValue stores the current value, then it is overwritten with the
			// restored one. From 2, SetValue(5) then UndoLast leaves value 2 and _prevValue 2, so
			// a second UndoLast changes nothing.
			SetValue(_prevValue);
			_prevValue = dropDown.value;
		}

		public int GetValue()
		{
			return dropDown.value;
		}

		private void OnValueChanged(int newValue)
		{
			if (_command != null && _command.Selected != null)
			{
				_command.Selected(newValue);
			}
			dropDown.Hide();
		}
	}
}
