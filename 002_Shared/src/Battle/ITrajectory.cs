/*
 * A path between two UniversalTargets; both the position at a progress value and the length need
 * an IWorldView.
 */
using Shared.BinarySerializer;

namespace Shared.Battle
{
    public interface ITrajectory
    {
        Geom2d.Vector Position(IWorldView world, float progress);
        float Length(IWorldView world);
        UniversalTarget From { get; }
        UniversalTarget To { get; }
    }
}
