/*
 * Exposes a single Geom2d Vector as a target position.
 */
using Geom2d;
namespace Client.Battle
{
    public interface ITarget
    {
        Vector TargetPosition { get; }
    }
}
