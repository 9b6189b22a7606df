/*
 * Authorization settings: which core loop state follows, and whether the UI is blocked.
 */
namespace Client.CoreLoop
{
	public struct AuthorizationParameters
	{
		public CoreLoopState NextState;
		public bool BlockUI;
	}
}
