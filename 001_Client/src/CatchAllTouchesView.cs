/*
 * A view that receives pointer-down events from the event system and republishes each one through
 * its OnPointerDown UnityEvent for controllers to subscribe to.
 */
using UISystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class CatchAllTouchesView : View, IPointerDownHandler
{
	public PointerEvent OnPointerDown = new PointerEvent();

	void IPointerDownHandler.OnPointerDown (PointerEventData eventData)
	{
		OnPointerDown.Invoke (eventData);
	}

	public class PointerEvent : UnityEvent<PointerEventData> {}
}
