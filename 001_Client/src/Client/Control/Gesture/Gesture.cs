/*
 * Base gesture that tracks up to MaxTouchCount pointers in a fixed array of PointerData slots; a
 * slot is free when its id is INVALID_TOUCH_ID. Pointer down claims a slot and records the start
 * data, drag updates the positions, and pointer up reports and then frees the slot. Each step
 * calls a virtual hook that subclasses override. Update adds elapsed time to every live slot
 * before calling OnUpdate, and setting Active to false cancels live pointers and ignores new ones.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Client.Control.Gesture {
    public class Gesture : IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// Sentinel id marking a free slot.
        /// </summary>
        protected const int INVALID_TOUCH_ID = -100;
        
        protected int _maxTouchCount = 1;
        protected int _touchCount;
        /// <summary>
        /// PointerData is a value type: the constructor writes fields of new array elements
        /// directly, so slots are changed in place through _pointers[i], and a local copy would not
        /// update a slot.
        /// </summary>
        protected PointerData[] _pointers;
        private bool _active = true;

        public Gesture() {
            Type = GestureType.None;
            _pointers = new PointerData[_maxTouchCount];
            for (var i = 0; i < _maxTouchCount; i++)
            {
                _pointers[i].id = INVALID_TOUCH_ID;
            }
        }
        
        public virtual IGestureHandler Handler { get; protected set; }

        /// <summary>
        /// Turning off reports each live pointer through OnPointerCanceled and then clears the
        /// slots; turning on only lets new pointers in.
        /// </summary>
        public bool Active {
            get { return _active; }
            set {
                _active = value;
                if (!_active) {
                    OnCancel();
                }
            }
        }
        
        public GestureType Type { get; set; }

        /// <summary>
        /// Resizing keeps the slots that still fit and marks new ones free. Example: going from 1
        /// to 3 copies slot 0 and frees slots 1 and 2; going from 3 to 1 keeps only slot 0.
        /// </summary>
        public int MaxTouchCount {
            get { return _maxTouchCount; }
            set {
                if (_maxTouchCount != value) {
                    var newPointers = new PointerData[value];
                    var min = value <= _maxTouchCount ? value : _maxTouchCount;
                    for (var i = 0; i < min; i++) {
                        newPointers[i].Copy(_pointers[i]);
                    }
                    for (var i = min; i < value; i++) {
                        newPointers[i].id = INVALID_TOUCH_ID;
                    }
                    _pointers = newPointers;
                }
                _maxTouchCount = value;
            }
        }

        /// <summary>
        /// Only occupied slots gain time, so touchTime is the sum of deltaTime values since that
        /// pointer went down.
        /// </summary>
        public void Update(float deltaTime) {
            for (var i = 0; i < _maxTouchCount; i++) {
                if (_pointers[i].id != INVALID_TOUCH_ID) {
                    _pointers[i].touchTime += deltaTime;
                    _pointers[i].Tick();
                }
            }
            OnUpdate();
        }

        public void Reset() {
            RemoveAllPointerData();
        }

        public void Refresh() {}

        public void OnCancel() {
            for (int i = 0; i < _maxTouchCount; i++) {
                if (_pointers[i].id != INVALID_TOUCH_ID) {
                    OnPointerCanceled(_pointers[i]);
                }
            }
            RemoveAllPointerData();
        }

        protected virtual void OnPointerDown(PointerData data) {}
        protected virtual void OnPointerMoved(PointerData data) {}
        protected virtual void OnPointerUp(PointerData data) {}
        protected virtual void OnPointerCanceled(PointerData data) {}
        protected virtual void OnUpdate() {}

        /// <summary>
        /// Returns false once the count reaches the limit; otherwise writes id into the first free
        /// slot.
        /// </summary>
        protected virtual bool TryAddPointer(int id) {
            if (_touchCount >= _maxTouchCount) {
                _touchCount = _maxTouchCount;
                return false;
            }
            for (int i = 0; i < _maxTouchCount; i++) {
                if (_pointers[i].id == INVALID_TOUCH_ID) {
                    _pointers[i].id = id;
                    _touchCount++;
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Frees the slot holding id. Returns false and leaves the count alone when nothing is held
        /// or the id is not found.
        /// </summary>
        protected virtual bool TryRemovePointer(int id) {
            if (_touchCount <= 0) {
                _touchCount = 0;
                return false;
            }
            var isPointerRemoved = false;
            for (int i = 0; i < _maxTouchCount; i++) {
                if (_pointers[i].id == id) {
                    _pointers[i].id = INVALID_TOUCH_ID;
                    _touchCount--;
                    isPointerRemoved = true;
                    break;
                }
            }
            return isPointerRemoved;
        }

        protected bool ContainPointerID(int id) {
            for (int i = 0; i < _maxTouchCount; i++) {
                if (_pointers[i].id == id) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns -1 when no slot holds id; the handlers use that to ignore pointers that never
        /// got a slot.
        /// </summary>
        protected int GetPointerIndex(int id) {
            for (int i = 0; i < _maxTouchCount; i++) {
                if (_pointers[i].id == id) {
                    return i;
                }
            }
            return -1;
        }

        protected void RemoveAllPointerData() {
            for (int i = 0; i < _maxTouchCount; i++) {
                _pointers[i].id = INVALID_TOUCH_ID;
            }
            _touchCount = 0;
        }

        /// <summary>
        /// An inactive or full gesture drops the pointer, and that pointer's later drag and up
        /// events then find no slot and are ignored. The start, previous and current positions all
        /// begin at the press point.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (!_active || !TryAddPointer(eventData.pointerId)) {
                return;
            }
            var index = GetPointerIndex(eventData.pointerId);
            _pointers[index].touchTime = 0f;
            _pointers[index].startTime = Time.time;
            _pointers[index].startPosition = eventData.position;
            _pointers[index].prevPosition = eventData.position;
            _pointers[index].currentPosition = eventData.position;
            _pointers[index].camera = eventData.enterEventCamera;
            _pointers[index].Tick();
            OnPointerDown(_pointers[index]);
        }

        /// <summary>
        /// prevPosition takes the old current position before the new one is stored, so the hook
        /// sees exactly one move step; MoveTick runs after the hook.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            var index = GetPointerIndex(eventData.pointerId);
            if (index < 0) {
                return;
            }
            _pointers[index].prevPosition = _pointers[index].currentPosition;
            _pointers[index].currentPosition = eventData.position;
            OnPointerMoved(_pointers[index]);
            _pointers[index].MoveTick();
        }

        /// <summary>
        /// The hook runs while the pointer still holds its slot; the slot is freed afterwards.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            var index = GetPointerIndex(eventData.pointerId);
            if (index < 0) {
                return;
            }
            _pointers[index].prevPosition = _pointers[index].currentPosition;
            _pointers[index].currentPosition = eventData.position;
            OnPointerUp(_pointers[index]);
            TryRemovePointer(eventData.pointerId);
        }
    }

}
