/*
 * Contract exposing a read-only UIButtonCommand property for a receiver.
 */
using UISystem;
using Utils;

namespace UISystem
{
		public interface IUIButtonCommandReceiver
		{
				UIButtonCommand Command { get; }
		}
}
