/*
 * Turns the events of one pointer into a single gesture: a tap, a hold or a pan. A press starts
 * AwaitingForGesture. A release before MaxTapTime becomes a tap. Staying past MaxTapTime becomes a
 * hold. Dragging beyond the dead zone becomes a pan, even out of a hold. Every transition goes
 * through the private state methods, which call the optional Handler. Leaving a hold or a pan
 * always passes through idle, which sends the matching ended callback.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Client.Control
{
	public class SingleFingerGestureRecognizer : IPointerDownHandler, IEventSystemHandler, IDragHandler, IPointerUpHandler
	{
		public enum StateT
		{
			Idle,
			AwaitingForGesture,
			Tap,
			Hold,
			Pan
		}

		/// <summary>
		/// When PointerID is set to this value, events from any pointer id are accepted.
		/// </summary>
		public const int ALL_FINGERS_ID = -100;

		public float MaxTapTime = 0.2f;

		public bool IgnorePanOnHold;

		/// <summary>
		/// This is a squared distance, 32 squared by default, so it can be compared with
		/// sqrMagnitude without taking a square root. DeadZoneRange squares whatever value is
		/// assigned to it.
		/// </summary>
		private float deadZoneRangeSqr = 1024f;

		private StateT _state;

		private float awaitingForGestureStartTime;

		private Vector2 startPosition;

		private Vector2 currentPosition;

		private Camera camera;

		public int PointerID { get; set; }

		public float DeadZoneRange
		{
			set
			{
				deadZoneRangeSqr = value * value;
			}
		}

		public ISingleFingerGestureRecognizerHandler Handler { get; set; }

		public Vector2 CurrentPosition
		{
			get
			{
				return currentPosition;
			}
		}

		public Vector2 StartPosition
		{
			get
			{
				return startPosition;
			}
		}

		public Camera Camera
		{
			get
			{
				return camera;
			}
		}

		public StateT State
		{
			get
			{
				return _state;
			}
			private set
			{
				_state = value;
			}
		}

		/// <summary>
		/// With -1, only events carrying pointerId -1 pass the filters until the owner assigns
		/// another id or ALL_FINGERS_ID.
		/// </summary>
		public SingleFingerGestureRecognizer()
		{
			PointerID = -1;
		}

		/// <summary>
		/// Lets the owner cancel a gesture in progress. A hold or a pan still gets its ended
		/// callback.
		/// </summary>
		public void Idle()
		{
			idle();
		}

		/// <summary>
		/// The class is not a MonoBehaviour, so its owner must call this every frame for a hold to
		/// begin while the finger is still down.
		/// </summary>
		public void Update()
		{
			if (State == StateT.AwaitingForGesture && Time.time - awaitingForGestureStartTime > MaxTapTime)
			{
				hold(currentPosition);
			}
		}

		private void idle()
		{
			switch (State)
			{
			case StateT.Hold:
				if (Handler != null)
				{
					Handler.OnHoldEnded(this, currentPosition);
				}
				break;
			case StateT.Pan:
				if (Handler != null)
				{
					Handler.OnPanEnded(this, currentPosition);
				}
				break;
			}
			State = StateT.Idle;
			// Camera reads null whenever no gesture is active.
			camera = null;
		}

		private void awaitingForGesture(Vector2 pos)
		{
			if (State == StateT.Idle)
			{
				awaitingForGestureStartTime = Time.time;
				startPosition = pos;
				State = StateT.AwaitingForGesture;
			}
			else
			{
				Log.e("SingleFingerGestureRecognizer ({0}): Wrong transition to awaitingForGesture from {0}", State);
			}
		}

		private void hold(Vector2 pos)
		{
			if (State == StateT.AwaitingForGesture)
			{
				State = StateT.Hold;
				if (Handler != null)
				{
					Handler.OnHoldBegan(this, pos);
				}
			}
			else
			{
				Log.e("SingleFingerGestureRecognizer ({0}): Wrong transition to hold from {0}", State);
			}
		}

		private void holdUpdate(Vector2 pos)
		{
			if (Handler != null)
			{
				Handler.OnHoldUpdate(this, pos);
			}
		}

		private void tap(Vector2 pos)
		{
			if (State == StateT.AwaitingForGesture)
			{
				State = StateT.Tap;
				if (Handler != null)
				{
					Handler.OnTap(this, pos);
				}
				// A tap has no ended callback: from the Tap state, idle only resets.
				idle();
			}
			else
			{
				Log.e("SingleFingerGestureRecognizer ({0}): Wrong transition to tap from {0}", State);
			}
		}

		private void pan(Vector2 pos)
		{
			switch (State)
			{
			case StateT.AwaitingForGesture:
				State = StateT.Pan;
				if (Handler != null)
				{
					Handler.OnPanBegan(this, pos);
				}
				break;
			// Leaving a hold for a pan closes the hold first, so the handler never sees both
			// gestures open at once.
			case StateT.Hold:
				if (Handler != null)
				{
					Handler.OnHoldEnded(this, pos);
				}
				State = StateT.Pan;
				if (Handler != null)
				{
					Handler.OnPanBegan(this, pos);
				}
				break;
			default:
				Log.e("SingleFingerGestureRecognizer ({0}): Wrong transition to pan from {0}", State);
				break;
			}
		}

		private void panUpdate(Vector2 pos)
		{
			if (Handler != null)
			{
				Handler.OnPanUpdate(this, pos);
			}
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.pointerId == PointerID || PointerID == ALL_FINGERS_ID)
			{
				currentPosition = eventData.position;
				camera = eventData.pressEventCamera;
				// A second press during a gesture only refreshes the position and camera. It does
				// not restart timing.
				if (State == StateT.Idle)
				{
					awaitingForGesture(eventData.position);
				}
			}
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (eventData.pointerId == PointerID || PointerID == ALL_FINGERS_ID)
			{
				currentPosition = eventData.position;
				camera = eventData.pressEventCamera;
				switch (State)
				{
				case StateT.AwaitingForGesture:
					// Example with MaxTapTime 0.2: a press at 1.00 and a release at 1.15 gives
					// 0.15, so it is a tap. A gap of exactly 0.2 falls through to a hold.
					if (Time.time - awaitingForGestureStartTime < MaxTapTime)
					{
						tap(currentPosition);
					}
					else
					{
						// This case occurs if Update did not run after the time ran out. The
						// handler gets OnHoldBegan and then OnHoldEnded together.
						hold(currentPosition);
						idle();
					}
					break;
				case StateT.Hold:
				case StateT.Pan:
					idle();
					break;
				}
			}
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (eventData.pointerId == PointerID || PointerID == ALL_FINGERS_ID)
			{
				currentPosition = eventData.position;
				camera = eventData.pressEventCamera;
				switch (State)
				{
				case StateT.AwaitingForGesture:
					// Distance is measured from the press point, not from the last drag position,
					// so slow drift still adds up to a pan.
					if ((currentPosition - startPosition).sqrMagnitude > deadZoneRangeSqr)
					{
						pan(currentPosition);
					}
					break;
				case StateT.Hold:
					holdUpdate(currentPosition);
					// A hold keeps receiving updates, and unless IgnorePanOnHold is set, leaving
					// the dead zone turns it into a pan.
					if (!IgnorePanOnHold && (currentPosition - startPosition).sqrMagnitude > deadZoneRangeSqr)
					{
						pan(currentPosition);
					}
					break;
				case StateT.Pan:
					panUpdate(currentPosition);
					break;
				}
			}
		}
	}
}
