/*
 * Passes touch begin, move, end and cancel straight through to an IMetaGestureHandler while
 * Active, skipping events with an invalid id. Its update loop also re-sends OnTouchMoved for every
 * occupied pointer slot that has not moved recently. A held, still finger therefore keeps
 * reporting its position on each update.
 */
namespace Client.Control.Gesture
{
    public class MetaGesture : Gesture
    {
        protected IMetaGestureHandler _handler;

        public MetaGesture(IGestureHandler handler)
        {
            Handler = handler;
            Type = GestureType.Meta;
        }
        public override IGestureHandler Handler 
        {
            get => _handler;
            // The cast throws InvalidCastException if the handler does not implement
            // IMetaGestureHandler.
            protected set => _handler = (IMetaGestureHandler) value;
        }

        protected override void OnUpdate()
        {
            // Unlike the pointer callbacks, this loop does not check Active. Moved() stays true
            // for two Ticks after a MoveTick (see PointerData). During that window OnPointerMoved
            // has already reported the position, so this loop only covers pointers that have gone
            // still.
            for (int i = 0; i < _maxTouchCount; i++)
            {
                //если тут id cвалид, то и pointer тут есть
                if (_pointers[i].id != INVALID_TOUCH_ID 
                    && !_pointers[i].Moved())
                {
                    _handler.OnTouchMoved(_pointers[i].currentPosition, _pointers[i].camera);
                }
            }
        }

        protected override void OnPointerDown(PointerData data)
        {
            // The id check keeps events from empty slots from reaching the handler.
            if (Active && data.id != INVALID_TOUCH_ID)
            {
                _handler.OnTouchBegan(data.startPosition, data.camera);
            }
        }

        protected override void OnPointerMoved(PointerData data)
        {
            if (Active && data.id != INVALID_TOUCH_ID)
            {
                _handler.OnTouchMoved(data.currentPosition, data.camera);
            }
        }

        protected override void OnPointerUp(PointerData data)
        {
            if (Active && data.id != INVALID_TOUCH_ID)
            {
                _handler.OnTouchEnded(data.currentPosition, data.camera);
            }
        }

        protected override void OnPointerCanceled(PointerData data)
        {
            if (Active && data.id != INVALID_TOUCH_ID)
            {
                _handler.OnTouchCanceled(data.currentPosition, data.camera);
            }
        }
    }
}
