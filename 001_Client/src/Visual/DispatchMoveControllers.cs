/*
 * Computes where a dispatch visual is drawn. The simulated position is taken on the ground plane
 * and an offset is added that blends from the source anchor's offset to the target anchor's offset
 * as the dispatch progresses. The abstract base stores the anchors and precomputes the start
 * offset, including the resource's local position. It also offers helpers for quadratics packed in
 * a Vector3 as x = a, y = b, z = c. DispatchMoveController is a standalone variant that takes the
 * dispatch data on each call, and DispatchMoveLine only forwards its constructor arguments to the
 * base.
 */
using Client;
using Shared.Battle;
using static Shared.Battle.Common;
using UnityEngine;
using Utils;
using Conversions;

namespace Visual
{
    public abstract class BaseDispatchMoveController
    {
        protected TransformLike _sourceAnchorTransform;
        protected TransformLike _targetTransform;
        protected TransformLike _targetAnchorTransform;
        protected Vector3 _startDeviantVector;
        protected IDispatch _dispatchData;
        protected IDispatchResData _resData;


        public abstract void MoveDispatch(out Vector3 realPosition, out Vector3 realDirection);

        public BaseDispatchMoveController(IDispatch dispatchData, IDispatchResData resData, TransformLike sourceTransform, TransformLike sourceAnchorTransform, TransformLike targetTransform, TransformLike targetAnchorTransform)
        {
            _dispatchData = dispatchData;
            _sourceAnchorTransform = sourceAnchorTransform;
            _targetTransform = targetTransform;
            _targetAnchorTransform = targetAnchorTransform;
            _resData = resData;
            // Start offset is the source anchor's offset from the source plus the resource's local
            // position rotated by the source's rotation. For example, an anchor 1.5 above the
            // source with local (0,0,1) and no rotation gives (0,1.5,1).
            _startDeviantVector = _sourceAnchorTransform.Position - sourceTransform.Position + sourceTransform.Rotation * _resData.FromLocalPosition.ToUnity();
        }

        /// <summary>
        /// Packs the line value0 + (value1 - value0)t with a zero quadratic term. For example,
        /// (2,5) gives (0,3,2), which evaluates to 2 at t=0, 3.5 at t=0.5 and 5 at t=1.
        /// </summary>
        protected static Vector3 LinearFunctionExpr01(float value0, float value1)
        {
            return new Vector3(0.0f, value1 - value0, value0);
        }


        protected static float EvaluateExpr(Vector3 abc, float t)
        {
            // Horner form of a*t*t + b*t + c, using z as c, y as b and x as a.
            return abc.z + t * (abc.y + t * abc.x);
        }

        protected static float EvaluateDerivativeExpr(Vector3 abc, float t)
        {
            // Derivative 2a*t + b of the same packed quadratic.
            return t * 2.0f * abc.x + abc.y;
        }
    }
    // траектория движения диспатча-линия

    public class DispatchMoveController
    {
        private TransformLike _sourceAnchorTransform;
        private TransformLike _targetTransform;
        private TransformLike _targetAnchorTransform;
        private Vector3 _startDeviantVector;

        public DispatchMoveController(TransformLike sourceTransform, TransformLike sourceAnchorTransform, TransformLike targeTransform, TransformLike targetAnchorTransform)
        {
            _sourceAnchorTransform = sourceAnchorTransform;
            _targetTransform = targeTransform;
            _targetAnchorTransform = targetAnchorTransform;

            // The start offset is fixed at construction, while the target offset is re-read on
            // every call so it follows a moving target.
            _startDeviantVector = _sourceAnchorTransform.Position - sourceTransform.Position;
        }

        public void MoveDispatch(IDispatch DispatchData, out Vector3 realPosition, out Vector3 realDirection)
        {
            Vector3 deviantVector = _targetAnchorTransform.Position - _targetTransform.Position;
            var pos = DispatchData.Interpolation.InterpolatedPosition;
            var dir = DispatchData.Interpolation.InterpolatedDirection;
            // The simulation's 2D x and y map to world x and z. Vector3.Lerp clamps Progress to
            // [0,1]. For example, start offset height 1, target offset height 2 and progress 0.5
            // give a height of 1.5.
            realPosition = new Vector3(pos.x, 0, pos.y) + Vector3.Lerp(_startDeviantVector, deviantVector, DispatchData.Progress);
            realDirection = (Vector3)dir;
        }
    }

    public partial class DispatchMoveLine : BaseDispatchMoveController
    {
        public DispatchMoveLine(IDispatch dispatchData, IDispatchResData resData, TransformLike sourceTransform, TransformLike sourceAnchorTransform, TransformLike targetTransform, TransformLike targetAnchorTransform)
            : base(dispatchData, resData, sourceTransform, sourceAnchorTransform, targetTransform, targetAnchorTransform)
        {
        }
    }
}
