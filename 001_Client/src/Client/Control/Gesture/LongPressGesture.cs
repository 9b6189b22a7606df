/*
 * Fires OnLongPress once for each touch that stays down for at least PressTime. OnPointerDown adds
 * the touch id to a pending list, and OnPointerUp removes it. On each update the Active gesture
 * scans the base pointer slots and fires for any pending id whose touchTime has reached PressTime,
 * then drops that id so it cannot fire again during the same press.
 */
using System.Collections.Generic;

namespace Client.Control.Gesture
{
    public class LongPressGesture : Gesture
    {
        /// <summary>
        /// Ids of touches that went down and have not yet fired or been lifted.
        /// </summary>
        private List<int> _handledPointers;

        protected ILongPressGestureHandler _handler;
        
        public LongPressGesture(IGestureHandler handler, float pressTime)
        {
            Handler = handler;
            PressTime = pressTime;
            Type = GestureType.LongPress;
            _handledPointers = new List<int>();
        }

        public float PressTime { get; set; }
        
        public override IGestureHandler Handler
        {
            get => _handler;
            // A cast rather than an as-check, so a handler that does not implement
            // ILongPressGestureHandler throws InvalidCastException here, in the constructor.
            protected set => _handler = (ILongPressGestureHandler) value;
        }

        protected override void OnUpdate()
        {
            // Stays INVALID_TOUCH_ID if inactive; otherwise it is overwritten for every slot.
            int targetId = INVALID_TOUCH_ID;
            if (Active)
            {
                //для каждого айдишника начала касания
                for (int i = 0; i < _maxTouchCount; i++)
                {
                    // A slot holding INVALID_TOUCH_ID is empty and is skipped by the first
                    // condition.
                    targetId = _pointers[i].id;
                    
                    //если тут valid id, есть в обработанных и время события наступило
                    if (targetId != INVALID_TOUCH_ID 
                        && _handledPointers.Contains(targetId) 
                        && _pointers[i].touchTime >= PressTime)
                    {
                        _handler.OnLongPress(_pointers[i].currentPosition, _pointers[i].camera);
                        // Removing the id is what limits it to one event. With PressTime 0.5, a
                        // touch held for 2 seconds fires once, on the first update where touchTime
                        // is at least 0.5.
                        _handledPointers.Remove(targetId);
                    }
                }
            }
        }

        protected override void OnPointerDown(PointerData data)
        {
            _handledPointers.Add(data.id);
        }

        protected override void OnPointerUp(PointerData data)
        {
            // Lifting before PressTime drops the id, so a short press never fires.
            if (_handledPointers.Contains(data.id))
            {
                _handledPointers.Remove(data.id);
            }
        }
    }
}
