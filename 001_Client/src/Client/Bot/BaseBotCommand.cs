/*
 * Empty common base for bot meta and battle commands.
 */
namespace Client.Bot
{
	public abstract class BaseBotCommand
	{
	}
}
