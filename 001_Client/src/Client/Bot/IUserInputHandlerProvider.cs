/*
 * Supplies a battle input handler and an active unit as read-only properties.
 */
using Shared.Battle;
namespace Client.Bot
{
	public interface IUserInputHandlerProvider
	{
		Client.Battle.IUserInputHandler UserInputHandler
		{
			get;
		}
		IUnit ActiveUnit
		{
			get;
		}
	}
}
