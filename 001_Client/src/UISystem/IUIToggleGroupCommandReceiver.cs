
/*
 * Contract exposing a read-only UIToggleGroupCommand property for a toggle group receiver.
 */
namespace UISystem
{
		public interface IUIToggleGroupCommandReceiver
		{
				UIToggleGroupCommand Command { get; }
		}
}
