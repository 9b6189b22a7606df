/*
 * Queues a bot meta command with an optional offset that defaults to default(DeltaTime).
 */
using Shared;
namespace Client.Bot
{
	public interface IBotTaskQueue
	{
		void AddTask(BaseBotMetaCommand cmd, DeltaTime offset = default(DeltaTime));
	}
}
