/*
 * Callback that closes a PVE dialog by its string identifier.
 */
namespace Client.Battle
{
	public interface IPVEUserInputHandler
	{
		void CloseDialog(string dialogId);
	}
}
