/*
 * Animation state: a byte id plus its name, the playback speed and the Time a strong animation
 * started.
 */
namespace Shared.Battle.Components
{
    public interface IUnitAnimationStateComponent
    {
        byte Animation { get; }
        string AnimationName { get; }

        float Speed { get; }

        Time StrongAnimationStartTime { get; }
    }
}
