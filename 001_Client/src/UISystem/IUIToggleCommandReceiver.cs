/*
 * Contract returning a UIToggleCommand from a method rather than from a property.
 */
using UnityEngine;

namespace UISystem
{
		public interface IUIToggleCommandReceiver
		{
				UIToggleCommand Command();
		}
}
