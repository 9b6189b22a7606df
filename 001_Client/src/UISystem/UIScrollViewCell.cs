/*
 * Base type for scroll-list cells, adding nothing to View but an explicit empty constructor.
 */
using UnityEngine;

namespace UISystem
{
	public class UIScrollViewCell : View
	{
		public UIScrollViewCell()
		{
		}
	}
}
