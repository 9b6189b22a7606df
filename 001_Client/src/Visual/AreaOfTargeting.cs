using UnityEngine;
using static Shared.Battle.Common;

namespace Visual
{
    /// <summary>
    /// The circle around the caster that a target may be picked in: shown AreaOfTargetRadius wide.
    /// </summary>
    public class AreaOfTargeting : BaseDecal
    {
        public ITargetSelectorGeomData TargetSelectorGeomResData;

        public override void Show()
        {
            base.Show();
            var diameter = TargetSelectorGeomResData.AreaOfTargetRadius * 2f;
            transform.localScale = new Vector3(diameter, 1f, diameter);
        }
    }
}
