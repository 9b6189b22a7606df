/*
 * Contract exposing a read-only UISliderCommand property for a slider receiver.
 */
using UnityEngine;

namespace UISystem
{
		public interface IUISliderCommandReceiver 
		{
				UISliderCommand Command { get; }
		}
}
