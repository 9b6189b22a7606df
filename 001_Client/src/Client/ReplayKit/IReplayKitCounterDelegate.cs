/*
 * Single callback invoked when a ReplayKit counter fires.
 */
namespace Client.ReplayKit
{
	public interface IReplayKitCounterDelegate
	{
		void CounterFired();
	}
}
