/*
 * Base component for window views, where priority is the transform's sibling index, so higher
 * values draw later among siblings. DestroyView returns the object to the pool and raises
 * OnObjectDestroy itself. Because OnDestroy is also Unity's destruction message, subscribers may
 * be notified twice for one view.
 */
using System;
using I2.Loc;
using UnityEngine;

namespace UISystem
{
    public class View : MonoBehaviour
    {
	    [Header("Window size")]
	    [Tooltip("Not required parameter, use it if you need to work with window size")]
	    public RectTransform ViewBounds;
	    private Action _onDestroy = () => { };

	    public event Action OnObjectDestroy
	    {
		    add { _onDestroy += value; }
		    remove { _onDestroy -= value; }
	    }

	    public virtual void Show(int priority)
	    {
		    SetPriority(priority);
		    gameObject.SetActive(true);
	    }

	    public virtual void Hide()
	    {
		    gameObject.SetActive(false);
	    }

	    public void SetPriority(int priority)
	    {
		    transform.SetSiblingIndex(priority);
	    }

	    public void DestroyView()
	    {
		    Client.GameObjectsPool.SafeDespawn(gameObject);
		    OnDestroy();
	    }

	    protected virtual void OnDestroy()
	    {
		    _onDestroy();
	    }
    }
}
