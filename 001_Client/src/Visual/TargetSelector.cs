using Shared.Battle;
using UnityEngine;
using static Shared.Battle.Common;

namespace Visual
{
    /// <summary>
    /// The marker of where an ability is aimed: each frame it stands at the logic selector's
    /// offset from the caster, turned along its direction and sized by the area's axes.
    /// </summary>
    public class TargetSelector : BaseDecal
    {
        public ITargetSelector LogicTargetSelector;
        public ITargetSelectorData TargetSelectorResData;

        public override void Show()
        {
            base.Show();
            var geom = TargetSelectorResData.GeomData;
            transform.localScale = new Vector3(geom.SecondaryAxisSize, 1f, geom.MainAxisSize);
            Follow();
        }

        protected override void Update()
        {
            base.Update();
            Follow();
        }

        private void Follow()
        {
            if (LogicTargetSelector == null)
                return;
            var parent = transform.parent;
            var offset = LogicTargetSelector.LocalPosition;
            var origin = parent != null ? parent.position : Vector3.zero;
            transform.position = origin + new Vector3(offset.x, 0f, offset.y);
            var direction = LogicTargetSelector.Direction;
            if (direction.x != 0f || direction.y != 0f)
                transform.rotation = Quaternion.LookRotation(new Vector3(direction.x, 0f, direction.y));
        }
    }
}
