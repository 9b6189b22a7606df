/*
 * Main menu view holding the header and bottom buttons; any bottom button click is forwarded to
 * OnButtonClicked with that button's type.
 */
using UISystem;
using UnityEngine;

namespace Client.UI
{
	public class GUIMainMenuScreenView : View
	{
		public GUIHeaderView header;

		[Header("Bottom controls")]
		public GameObject objBottomPanel;
		public GUIMainMenuStateButtonView[] buttons;

		public System.Action<MainMenuButtonType> OnButtonClicked = (MainMenuButtonType a) => {	};

		public override void Show(int priority)
		{
			base.Show(priority);

			header.Show(header.transform.GetSiblingIndex());

			// Show subscribes to every button and Hide unsubscribes, so the two calls must
			// alternate.
			for (int i = 0; i < buttons.Length; i++) 
			{
				buttons[i].Command.Clicked += HandleButtonClick;
			}
		}

		public override void Hide()
		{
			header.Hide();

			for (int i = 0; i < buttons.Length; i++) 
			{
				buttons[i].Command.Clicked -= HandleButtonClick;
			}

			base.Hide();
		}

		public void SwitchToButton(MainMenuButtonType type)
		{
			GUIMainMenuStateButtonView button = GetButtonForType(type);

			// A modal button leaves the current selection untouched.
			if(button != null && button.IsModal)
				return;
			
			for (int i = 0; i < buttons.Length; i++) 
			{
				// The chosen button is disabled so it can't be clicked again; all others become
				// clickable and unselected.
				if (buttons[i].Type == type) 
				{
					buttons[i].Enable = false;
					buttons[i].State = ButtonState.Selected;
				} 
				else 
				{
					buttons[i].Enable = true;
					buttons[i].State = ButtonState.Unselected;
				}
			}
		}

		public GUIMainMenuStateButtonView GetButtonForType(MainMenuButtonType type)
		{
			// Returns the first button of that type, or null if none matches.
			GUIMainMenuStateButtonView button = null;

			for (int i = 0; i < buttons.Length; i++) 
			{
				if (buttons[i].Type == type) 
				{
					button = buttons[i];
					break;
				}
			}

			return button;
		}

		private void HandleButtonClick(View button)
		{
			GUIMainMenuStateButtonView btn = button as GUIMainMenuStateButtonView;

			OnButtonClicked(btn.Type);
		}
	}
}
