namespace Shared.Protocol
{
	/// <summary>
	/// Sub-commands named by the method they call: the rename of the player (under COMMON) and the
	/// quest slots (under QUESTS).
	/// </summary>
	public enum MetaMethod : byte
	{
		UPDATE_PLAYER_NAME = 3,
		GET_SLOTS = 4,
		CHECK_SLOTS = 5,
	}
}
