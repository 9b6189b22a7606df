/*
 * Quest state stored as a byte: None is 0, followed by Active, Done and Failed.
 */
namespace Shared.Protocol.Quests
{
	public enum QuestStatus : byte
	{
		None = 0,
		Active,
		Done,
		Failed
	}
}
