/*
 * Relays the Unity event system's pointer-down, pointer-up and drag callbacks to public delegate
 * fields, so other code can react to drags on this area without implementing the handler
 * interfaces itself. Each callback invokes its delegate only when one is assigned. The
 * RectTransform is cached in Awake, and Size and SetSize go through it, logging an error instead
 * of reading or writing when it is null.
 */
using UnityEngine;
using UnityEngine.EventSystems;

using UISystem;

public class UIDragAreaView : View, IPointerDownHandler, IEventSystemHandler, IDragHandler, IEndDragHandler, IPointerUpHandler, IBeginDragHandler
{
	public ValueChangedDelegate<PointerEventData> BeginDragEvent;

	public ValueChangedDelegate<PointerEventData> DragEvent;

	public ValueChangedDelegate<PointerEventData> EndDragEvent;

	public ValueChangedDelegate<PointerEventData> PointerDownEvent;

	/// <summary>
	/// Despite its name this holds the pointer-up delegate, invoked from OnPointerUp.
	/// </summary>
	public ValueChangedDelegate<PointerEventData> PointerUpHandler;

	private RectTransform _rectTransform;

	public Vector2 Size
	{
		get
		{
			if (_rectTransform == null)
			{
				Log.e("UIDragAreaView.Get Size: _rectTransforn is null");
				return Vector2.zero;
			}
			return _rectTransform.sizeDelta;
		}
	}

	private void Awake()
	{
		// The cast gives null when the object has a plain Transform, the case Size and SetSize
		// guard against.
		_rectTransform = (base.transform as RectTransform);
	}

	public void OnBeginDrag(PointerEventData eventData)
	{
		if (BeginDragEvent != null)
		{
			BeginDragEvent(eventData);
		}
	}

	public void OnDrag(PointerEventData eventData)
	{
		if (DragEvent != null)
		{
			DragEvent(eventData);
		}
	}

	public void OnEndDrag(PointerEventData eventData)
	{
		if (EndDragEvent != null)
		{
			EndDragEvent(eventData);
		}
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		if (PointerDownEvent != null)
		{
			PointerDownEvent(eventData);
		}
	}

	public void OnPointerUp(PointerEventData eventData)
	{
		if (PointerUpHandler != null)
		{
			PointerUpHandler(eventData);
		}
	}

	public void SetSize(Vector2 newSize)
	{
		if (_rectTransform != null)
		{
			_rectTransform.sizeDelta = newSize;
		}
		else
		{
			Log.e("UIDragAreaView.SetSize: _rectTransforn is null");
		}
	}
}
