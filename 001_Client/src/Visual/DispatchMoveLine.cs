using Client;
using Shared.Battle;
using static Shared.Battle.Common;
using UnityEngine;
using Utils;

namespace Visual
{
    public partial class DispatchMoveLine
    {
        /// <summary>
        /// Follows the logic position; the anchor offset turns from the source's to the target's
        /// as the dispatch progresses.
        /// </summary>
        public override void MoveDispatch(out Vector3 realPosition, out Vector3 realDirection)
        {
            Vector3 deviantVector = _targetAnchorTransform.Position - _targetTransform.Position;
            var pos = _dispatchData.Interpolation.InterpolatedPosition;
            var dir = _dispatchData.Interpolation.InterpolatedDirection;
            realPosition = new Vector3(pos.x, 0, pos.y) + Vector3.Lerp(_startDeviantVector, deviantVector, _dispatchData.Progress);
            realDirection = (Vector3)dir;
        }
    }
}
