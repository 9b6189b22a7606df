/*
 * Root canvas object of the UI. On Awake it records every direct child that carries a View,
 * deactivates each one, and registers itself as WindowsPool's root panel. On destruction it calls
 * DestroyView on each recorded view that Unity has not already destroyed.
 */
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;

namespace UISystem
{
	public class UIRootPanel : MonoBehaviour
	{
		private List<View> _childrenViews;
		private void Awake()
		{
			_childrenViews = new List<View>();
			foreach (Transform childrenTransform in transform)
			{
				View view = childrenTransform.GetComponent<View>();
				if (view != null)
				{
					_childrenViews.Add(view);
					view.gameObject.SetActive(false);
				}
			}
			WindowsPool.Instance.RootUIPanel = gameObject;
		}

		private void OnDestroy()
		{
			for (int i = 0; i < _childrenViews.Count; i++)
			{
				if (_childrenViews[i] != null)
				{
					_childrenViews[i].DestroyView();
				}
			}
		}
	}
}
