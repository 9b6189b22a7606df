namespace Shared.Battle
{
	/// <summary>
	/// Target kinds of the cast-ability action; the stored scenario data holds them as integers.
	/// </summary>
	public static class PVEActionCastAbilityConstants
	{
		public enum TargetType
		{
			Tag = 0,
			Position = 1,
			PositionDirection = 2
		}
	}
}
