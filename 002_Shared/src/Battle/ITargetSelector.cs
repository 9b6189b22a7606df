/*
 * Target selection: yields one UniversalTarget or the selected units, together with world and
 * local positions, a direction and its ITargetSelectorData.
 */
using System.Collections.Generic;
using Geom2d;
using Shared.BinarySerializer;
using static Shared.Battle.Common;

namespace Shared.Battle
{
    public interface ITargetSelector
    {
        UniversalTarget GetTarget();
        IEnumerable<IUnit> SelectedUnits();
        Vector Position { get; }
        Vector LocalPosition { get; }
        Vector Direction { get; }

        ITargetSelectorData Data { get; }
    }
}
