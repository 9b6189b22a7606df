using Client;
using Shared.Battle;
using static Shared.Battle.Common;
using UnityEngine;
using Utils;

namespace Visual
{
    /// <summary>
    /// The line move of a lobbed dispatch: a parabola of ParabolaHeight rises over it, 4h·t(1-t)
    /// at progress t, so it peaks half way and lands on the target's anchor.
    /// </summary>
    public class DispatchMoveParabolic : BaseDispatchMoveController
    {
        public DispatchMoveParabolic(IDispatch dispatchData, IDispatchResData resData, TransformLike sourceTransform, TransformLike sourceAnchorTransform, TransformLike targetTransform, TransformLike targetAnchorTransform)
            : base(dispatchData, resData, sourceTransform, sourceAnchorTransform, targetTransform, targetAnchorTransform)
        {
        }

        public override void MoveDispatch(out Vector3 realPosition, out Vector3 realDirection)
        {
            float t = _dispatchData.Progress;
            float height = _resData.ParabolaHeight;
            Vector3 parabola = new Vector3(-4.0f * height, 4.0f * height, 0.0f);
            Vector3 deviantVector = _targetAnchorTransform.Position - _targetTransform.Position;
            var pos = _dispatchData.Interpolation.InterpolatedPosition;
            var dir = _dispatchData.Interpolation.InterpolatedDirection;
            realPosition = new Vector3(pos.x, EvaluateExpr(parabola, t), pos.y) + Vector3.Lerp(_startDeviantVector, deviantVector, t);

            // The rise per unit of ground is the height's slope over the ground length of the flight.
            Vector3 flight = _targetAnchorTransform.Position - _sourceAnchorTransform.Position;
            float length = new Vector2(flight.x, flight.z).magnitude;
            realDirection = (Vector3)dir;
            if (length > 0.0f)
            {
                realDirection.y = EvaluateDerivativeExpr(parabola, t) / length;
            }
        }
    }
}
