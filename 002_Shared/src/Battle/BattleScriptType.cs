namespace Shared.Battle
{
	/// <summary>
	/// The battle locations a player asks the matchmaker for; it travels as one byte. A join
	/// request is valid only for the locations before ColiseumOneShop.
	/// </summary>
	public enum BattleScriptType : byte
	{
		pvp,
		Duel,
		CTF,
		ColiseumOneShop
	}
}
