/*
 * Slot update kinds stored as a byte, numbered 0 to 4 in order.
 */
namespace Shared.Protocol.Quests
{
	public enum SlotUpdateType : byte
	{
		Enabled,
		Disabled,
		QuestTaken,
		QuestFinished,
		QuestUpdated
	}
}
