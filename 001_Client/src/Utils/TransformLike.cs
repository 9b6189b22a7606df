/*
 * A value type giving one Position and Rotation view over three sources: a live Unity Transform, a
 * live IVisualObjectTransformProvider, or a fixed position and rotation. The chosen constructor
 * sets mType and each getter switches on it, so live sources are read again on every access. The
 * offset from SetOffset shifts Position only, along world axes, and never touches Rotation.
 */
using UnityEngine;
using Visual;

namespace Utils
{
  public struct TransformLike
  {
    private enum SourceType
    {
      UnityTransform,
      TransformProvider,
      FixedTransform
    }

    /// <summary>
    /// Selects which of the following fields holds data; the others stay null or default.
    /// </summary>
    private readonly SourceType mType;
    private readonly Transform mTransform;
    private readonly IVisualObjectTransformProvider mTransformProvider;
    private readonly Vector3 mPosition;
    private readonly Quaternion mRotation;

    /// <summary>
    /// The only writable field; since this is a struct, SetOffset on a copy leaves the original
    /// unchanged.
    /// </summary>
    private Vector3 mOffset;

    public TransformLike(Transform t)
    {
       mType = SourceType.UnityTransform;
       mTransform = t;
       mTransformProvider = null;
       mPosition = default(Vector3);
       mRotation = default(Quaternion);
       mOffset = Vector3.zero;
    }

    public TransformLike(IVisualObjectTransformProvider t)
    {
       mType = SourceType.TransformProvider;
       mTransform = null;
       mTransformProvider = t;
       mPosition = default(Vector3);
       mRotation = default(Quaternion);
       mOffset = Vector3.zero;
    }

    public TransformLike(Vector3 p, Quaternion r)
    {
       mType = SourceType.FixedTransform;
       mTransform = null;
       mTransformProvider = null;
       mPosition = p;
       mRotation = r;
       mOffset = Vector3.zero;
    }

    /// <summary>
    /// Position-only form with identity rotation.
    /// </summary>
    public TransformLike(Vector3 p) : this(p, Quaternion.identity) {}

    public Vector3 Position
    {
      get
      {
        Vector3 pos;
        switch (mType)
        {
          case SourceType.UnityTransform:
            pos = mTransform.position;
            break;
          case SourceType.TransformProvider:
            pos = mTransformProvider.Position;
            break;
          case SourceType.FixedTransform:
            pos = mPosition;
            break;
          default:
            Log.e("Invalid TransformLikeType {0}", mType);
            pos = Vector3.zero;
            break;
        }

        // The offset is added after reading the source: a transform at (1,0,2) with offset (0,1,0)
        // gives (1,1,2).
        return pos + mOffset;
      }
    }

    public Quaternion Rotation
    {
      get
      {
        switch (mType)
        {
          case SourceType.UnityTransform:
            return mTransform.rotation;

         case SourceType.TransformProvider:
            return mTransformProvider.Rotation;

         case SourceType.FixedTransform:
            return mRotation;

           // Reached only when mType holds a value outside the three enum members; it logs and
           // falls back to identity.
           default:
            Log.e("Invalid TransformLikeType {0}", mType);
           return Quaternion.identity;
        }
      }
    }

    public void SetOffset(Vector3 offset)
    {
      mOffset = offset;
    }
  }
}
