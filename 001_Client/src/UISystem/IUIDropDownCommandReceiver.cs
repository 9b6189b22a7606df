/*
 * Supplies, through Command, the UIDropDownCommand a drop-down receiver carries.
 */
namespace UISystem
{
		public interface IUIDropDownCommandReceiver
		{
				UIDropDownCommand Command();
		}
}
