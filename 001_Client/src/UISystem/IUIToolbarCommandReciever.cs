
/*
 * Contract exposing a read-only UIToolBarCommand property for a toolbar receiver.
 */
namespace UISystem
{
	public interface IUIToolbarCommandReciever
	{
		UIToolBarCommand Command { get; }
	}
}
