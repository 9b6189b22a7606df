/*
 * Three-state button enum; None comes first, so a default ButtonState is None.
 */
namespace UISystem
{
		public enum ButtonState
		{
				None,
				Selected,
				Unselected
		}
}
