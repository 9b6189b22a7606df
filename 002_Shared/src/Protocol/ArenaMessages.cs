namespace Common.MetaGame
{
	/// <summary>
	/// Sub-commands of the arena (GAME_OPERATION) group that carry a finished local battle.
	/// </summary>
	public enum ArenaMessages : byte
	{
		SAVE_ASYNC_BATTLE_RESULT = 18,
	}
}
