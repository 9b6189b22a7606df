/*
 * Buffers position, rotation and scale writes so that each reaches the Transform at most once per
 * frame. A subclass sets Position, Rotation or Scale in OnUpdate, and the getters return those
 * pending values until they are written. Then either Update or LateUpdate, chosen by mLateUpdate,
 * calls ApplyPosition, which writes only the values that were set and clears their flags.
 * SetParent writes the pending values first.
 */
using UnityEngine;

namespace Visual
{
	/// <summary>
	/// Keeps the transform, its animator and the position, rotation and scale set on it: subclasses
	/// set them in OnUpdate and they are written to the transform once, after it (in LateUpdate when
	/// mLateUpdate is set), or at once by ApplyPosition.
	/// </summary>
	public abstract class CachedMonoBehavior : MonoBehaviour
	{
		/// <summary>
		/// Exactly one of Update and LateUpdate runs OnUpdate and ApplyPosition each frame,
		/// depending on this flag.
		/// </summary>
		protected bool mLateUpdate;

		private Transform mTransform;
		private Animator mAnimator;
		private Vector3 mPosition;
		private Quaternion mRotation;
		private Vector3 mScale;
		/// <summary>
		/// Set by the property setters and cleared by ApplyPosition; while clear, the getters read
		/// the live transform.
		/// </summary>
		private bool mPositionSet;
		private bool mRotationSet;
		private bool mScaleSet;

		private Transform CachedTransform
		{
			get
			{
				if (mTransform == null)
				{
					mTransform = transform;
				}
				return mTransform;
			}
		}

		public Vector3 Position
		{
			get { return mPositionSet ? mPosition : CachedTransform.position; }
			set { mPosition = value; mPositionSet = true; }
		}

		public Quaternion Rotation
		{
			get { return mRotationSet ? mRotation : CachedTransform.rotation; }
			set { mRotation = value; mRotationSet = true; }
		}

		public Vector3 Scale
		{
			get { return mScaleSet ? mScale : CachedTransform.localScale; }
			set { mScale = value; mScaleSet = true; }
		}

		public Animator CachedAnimator
		{
			get
			{
				if (mAnimator == null)
				{
					// If no child has an Animator, the field stays null, so each access searches
					// again.
					mAnimator = GetComponentInChildren<Animator>();
				}
				return mAnimator;
			}
		}

		public Transform FindChild(string childName)
		{
			return CachedTransform.Find(childName);
		}

		public void AddChild(Transform child)
		{
			child.SetParent(CachedTransform, false);
		}

		public int ChildCount
		{
			get { return CachedTransform.childCount; }
		}

		public Transform GetChild(int index)
		{
			return CachedTransform.GetChild(index);
		}

		public Transform ShowTransform()
		{
			return CachedTransform;
		}

		public void SetParent(Transform parent)
		{
			// Writing the pending pose first makes the world-space reparent keep the buffered
			// position rather than the old one.
			ApplyPosition();
			CachedTransform.SetParent(parent, true);
		}

		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			// Reads Position, so a position set earlier this frame counts; a zero forward leaves
			// the rotation unchanged.
			var forward = worldPosition - Position;
			if (forward != Vector3.zero)
			{
				Rotation = Quaternion.LookRotation(forward, worldUp);
			}
		}

		/// <summary>
		/// Turns about the world up axis to the angle in degrees.
		/// </summary>
		public void SetDirection(float angle)
		{
			Rotation = Quaternion.Euler(0f, angle, 0f);
		}

		public void ApplyPosition()
		{
			var t = CachedTransform;
			if (mPositionSet)
			{
				t.position = mPosition;
				mPositionSet = false;
			}
			if (mRotationSet)
			{
				t.rotation = mRotation;
				mRotationSet = false;
			}
			if (mScaleSet)
			{
				t.localScale = mScale;
				mScaleSet = false;
			}
		}

		protected virtual void OnAwake()
		{
		}

		protected virtual void OnUpdate()
		{
		}

		private void Awake()
		{
			mTransform = transform;
			OnAwake();
		}

		private void Update()
		{
			if (!mLateUpdate)
			{
				OnUpdate();
				ApplyPosition();
			}
		}

		private void LateUpdate()
		{
			if (mLateUpdate)
			{
				OnUpdate();
				ApplyPosition();
			}
		}
	}
}
