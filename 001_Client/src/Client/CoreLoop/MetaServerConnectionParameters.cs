/*
 * Carries the next core loop state for a meta server connection step.
 */
namespace Client.CoreLoop
{
	public struct MetaServerConnectionParameters
	{
		public CoreLoopState NextState;
	}
}
