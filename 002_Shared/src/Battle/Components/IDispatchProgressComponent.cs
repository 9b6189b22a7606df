/*
 * Exposes a single float progress value for a dispatch entity.
 */
namespace Shared.Battle.Components
{
    public interface IDispatchProgressComponent
    {
		float Progress { get; }
	}
}
