/*
 * A ScrollRect with a ResetScroll flag that code outside can set. When the flag is set, the next
 * drag event ends the current drag and begins a new one before moving the content.
 */
using UISystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ResetableScrollRect : ScrollRect
{
    private bool _resetScroll = false;

    public bool ResetScroll
    {
        get { return _resetScroll; }
        set { _resetScroll = value; }
    }

    public override void OnBeginDrag(PointerEventData eventData)
    {
        _resetScroll = false;
        base.OnBeginDrag(eventData);
    }

    public override void OnDrag(PointerEventData eventData)
    {
        if (_resetScroll)
        {
            // Ending and then beginning the drag makes the base ScrollRect measure the drag afresh
            // from the current pointer and content position.
            OnEndDrag(eventData);
            OnBeginDrag(eventData);
            _resetScroll = false;
        }
        
        base.OnDrag(eventData);
    }
}
