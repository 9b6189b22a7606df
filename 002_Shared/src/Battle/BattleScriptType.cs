namespace Shared.Battle
{
	/// <summary>
	/// The battle location a player asks to join; sent as one byte. Values before ColiseumOneShop
	/// can be asked for.
	/// </summary>
	public enum BattleScriptType : byte
	{
		pvp,
		Duel,
		CTF,
		ColiseumOneShop,
	}
}
