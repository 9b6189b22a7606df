using Shared;

namespace Client.Bot
{
	/// <summary>
	/// The bots' start settings: the delay mode, the enabled test stages and the delay of each
	/// step.
	/// </summary>
	public interface IStartupData
	{
		BotStarter.TEST_MODE_ENUM TimeMode { get; }
		bool EnabledMeta { get; }
		bool EnabledBattle { get; }
		DeltaTime TestOffset(BotStarter.DELAY_TEST test);
	}
}
